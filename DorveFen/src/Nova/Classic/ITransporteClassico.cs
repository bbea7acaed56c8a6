namespace DorveFen.Nova.Classic;

/// <summary>Por onde a conversa 55 AA sai: rede (TCP 5200) ou USB. Um pedido, uma resposta.</summary>
public interface ITransporteClassico : IAsyncDisposable
{
    /// <summary>"tcp" ou "usb".</summary>
    string Tipo { get; }
    string Endereco { get; }

    /// <summary>Manda um quadro 55 AA e devolve a resposta a ele; falha com <see cref="ErroClassico"/>.</summary>
    Task<Quadro55AA> Trocar(byte[] quadro, int timeoutMs, CancellationToken ct);
}
