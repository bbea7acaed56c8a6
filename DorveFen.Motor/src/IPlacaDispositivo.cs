namespace DorveFen.Motor;

/// <summary>Uma placa de saída aberta pelo abridor: nome, se está ligada, e o cliente de áudio novo a cada Ativar.</summary>
public interface IPlacaDispositivo : IDisposable
{
    string? Nome { get; }
    bool Ativa { get; }
    Wasapi.IAudioClient Ativar();
}
