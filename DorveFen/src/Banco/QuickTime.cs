using System.Text;

namespace DorveFen.Banco;

/// <summary>
/// O mapa de átomos de um .mov (o formato QuickTime/MP4: 4 bytes de tamanho + 4 de nome, um atrás do outro).
/// Daqui sai onde está o átomo moov, que o cofre cifra junto com a cabeça do arquivo.
/// </summary>
public static class QuickTime
{
    public readonly record struct Atomo(string Tipo, long Pos, long Tam);

    /// <summary>
    /// Os átomos entre <paramref name="pos"/> e <paramref name="fim"/> (-1 = fim do fluxo): o arquivo todo, ou o
    /// conteúdo de um átomo contêiner.
    /// </summary>
    public static List<Atomo>? Atomos(Stream s, long pos = 0, long fim = -1)
    {
        if (fim < 0) fim = s.Length;
        var r = new List<Atomo>();
        var h = new byte[16];
        while (pos < fim)
        {
            // Each atom header needs 8 bytes, and the 100,000 cap bounds the loop.
            if (fim - pos < 8 || r.Count > 100_000) return null;   // sobra curta ou átomos demais: não é um .mov de verdade
            s.Position = pos;
            if (!Ler(s, h, 8)) return null;
            // The size is unsigned 32-bit big-endian and covers the header.
            long tam = (uint)((h[0] << 24) | (h[1] << 16) | (h[2] << 8) | h[3]);
            for (int i = 4; i < 8; i++) if (h[i] < 32 || h[i] > 126) return null;
            string tipo = Encoding.ASCII.GetString(h, 4, 4);
            long cab = 8;
            // A size of 1 means a 64-bit size follows, which makes the header 16 bytes.
            if (tam == 1)
            {
                if (fim - pos < 16 || !Ler(s, h.AsSpan(8))) return null;
                tam = 0;
                for (int i = 8; i < 16; i++) tam = (tam << 8) | h[i];
                cab = 16;
            }
            else if (tam == 0) tam = fim - pos;   // até o fim do arquivo
            // A size below the header would stop pos from advancing; a size past the end cannot
            // fit in the file.
            if (tam < cab || tam > fim - pos) return null;
            r.Add(new Atomo(tipo, pos, tam));
            pos += tam;
        }
        // Only the atoms of this level are listed (not their children). An empty range gives null.
        return r.Count > 0 ? r : null;
    }

    /// <summary>O moov, o índice do vídeo.</summary>
    public static Atomo? Moov(Stream s) => Atomos(s)?.FirstOrDefault(a => a.Tipo == "moov");

    /// <summary>Confere se o arquivo tem cara de .mov: átomos válidos, com moov e mdat.</summary>
    public static bool PareceMov(string caminho)
    {
        try
        {
            using var fs = new FileStream(caminho, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var atomos = Atomos(fs);
            return atomos is not null
                && atomos.Any(a => a.Tipo == "moov")
                && atomos.Any(a => a.Tipo == "mdat");
        }
        catch { return false; }
    }

    private static bool Ler(Stream s, byte[] b, int n) => Ler(s, b.AsSpan(0, n));

    private static bool Ler(Stream s, Span<byte> b)
    {
        int off = 0;
        while (off < b.Length)
        {
            int n = s.Read(b[off..]);
            if (n <= 0) return false;
            off += n;
        }
        return true;
    }
}
