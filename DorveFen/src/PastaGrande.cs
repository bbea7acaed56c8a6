namespace DorveFen;

/// <summary>Aviso para LoadFolder: avisa quando uma pasta passa de um limite generoso de arquivos ou de tamanho.</summary>
public static class PastaGrande
{
    public const int MaxArquivos = 5000;
    /// <summary>
    /// 200L &lt;&lt; 20 is 209,715,200 bytes.
    /// </summary>
    public const long MaxBytes = 200L << 20; // 200 MB
    /// <summary>
    /// Both limits are exclusive. The MB figure truncates, so 300,000,000 bytes shows as 286.
    /// </summary>
    public static string? Aviso(int arquivos, long bytes) =>
        (arquivos > MaxArquivos || bytes > MaxBytes)
            ? $"LoadFolder: {arquivos} arquivos, {bytes / (1L << 20)} MB — a pasta é grande para um conteúdo de app"
            : null;
}
