namespace DorveFen.Nova;

/// <summary>Uma processadora aberta, de qualquer linha: o que ela é, o que a tela deixa mexer
/// e os comandos comuns que o painel manda (cada um devolve o JSON da resposta).</summary>
public interface IProcessador : IAsyncDisposable
{
    Aparelho Info { get; }
    Capacidades Cap { get; }

    Task<object> Brilho(double pct);
    Task<object> PadraoTeste(string tipo);
    Task<object> Preto(bool on);
    Task<object> Congelar(bool on);
    Task<object> Entrada(string id);
    Task<object> Edid(int w, int h, double hz);
    Task<object> Presets();
    Task<object> CarregarPreset(string id);
    Task<object> SalvarPreset(string nome);
    Task<object> EnviarTela(byte[] scr, bool salvarNoReceiver);
}
