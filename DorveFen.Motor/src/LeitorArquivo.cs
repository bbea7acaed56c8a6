using Microsoft.Win32.SafeHandles;

namespace DorveFen.Motor;

/// <summary>Um arquivo comum como fonte: leituras por posição, sem estado
/// compartilhado, então várias threads leem ao mesmo tempo.</summary>
internal sealed class LeitorArquivo : IFonteMov, IDisposable
{
    readonly SafeFileHandle h;
    public long Tamanho { get; }

    public LeitorArquivo(string caminho)
    {
        h = File.OpenHandle(caminho, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, FileOptions.RandomAccess);
        Tamanho = RandomAccess.GetLength(h);
    }

    public void Ler(long pos, Span<byte> dst) => LerTudo(h, pos, dst);

    /// <summary>Enche <paramref name="dst"/> inteiro; o arquivo acabar antes é erro.</summary>
    internal static void LerTudo(SafeFileHandle h, long pos, Span<byte> dst)
    {
        while (dst.Length > 0)
        {
            int n = RandomAccess.Read(h, dst, pos);
            if (n <= 0) throw new EndOfStreamException();
            dst = dst[n..];
            pos += n;
        }
    }

    public void Dispose() => h.Dispose();
}
