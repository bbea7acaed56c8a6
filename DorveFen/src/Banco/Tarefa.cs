namespace DorveFen.Banco;

/// <summary>
/// Um item da fila de downloads. Nasce em "fila"; o <see cref="Baixador"/> o leva por baixando, conferindo e
/// trancando até "pronto" (ou "aguardando", "pausado", "erro").
/// </summary>
public sealed class Tarefa
{
    public string Id { get; init; } = "";
    public string Nome { get; init; } = "";
    public string Sha256 { get; init; } = "";
    public long Tamanho { get; init; }
    public long Baixado { get; set; }
    public string Estado { get; set; } = "fila";
    /// <summary>bytes por segundo</summary>
    public double Velocidade { get; set; }
    public string? Erro { get; set; }
    public int Tentativas { get; set; }
    public int FalhasSha { get; set; }
    /// <summary>Sinais pro laço do download, lidos entre um buffer e outro.</summary>
    public volatile bool Pausar;
    public volatile bool Cancelar;
    public CancellationTokenSource? Cts { get; set; }
}
