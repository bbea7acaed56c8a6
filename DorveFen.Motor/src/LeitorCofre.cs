using System.Security.Cryptography;
using DorveFen.Banco;
using Microsoft.Win32.SafeHandles;

namespace DorveFen.Motor;

/// <summary>Um vídeo do Banco como fonte, lido com a chave que o app entregou. Cada bloco
/// das regiões do cofre é conferido pelo selo e aberto na memória (a conta do CofreArquivo);
/// o arquivo no disco não muda. Fora das regiões, leitura direta.</summary>
internal sealed class LeitorCofre : IFonteMov, IDisposable
{
    readonly SafeFileHandle h;
    readonly CofreArquivo.Mat m;
    readonly (long Pos, int Tam)[] blocos;
    readonly long[] inicios;
    readonly byte[] macs;
    /// <summary>O último bloco aberto; só vive em memória travada.</summary>
    readonly BlocoTravado claro;
    int atual = -1;
    readonly object lk = new();

    /// <summary>Blocos lidos que estavam abertos no disco / trancados (abertos aqui).</summary>
    public long BlocosAbertos, BlocosTrancados;
    /// <summary>Blocos lidos de novo porque o selo não bateu na primeira leitura (o app trancando ou abrindo o arquivo ao mesmo tempo).</summary>
    public long Releituras;
    /// <summary>Bytes deste leitor em memória travada.</summary>
    public long Travado => claro.Dados.Length;
    public long Tamanho { get; }

    public LeitorCofre(string caminho, byte[] chave, CofreInfo info)
    {
        blocos = CofreArquivo.Blocos(info).ToArray();
        inicios = Array.ConvertAll(blocos, b => b.Pos);
        macs = Convert.FromBase64String(info.Macs);
        if (macs.Length != blocos.Length * 16) throw new CofreException("os selos do cofre não conferem com as regiões");
        // Writers are allowed: the app may lock or unlock this file while it plays, so a block can
        // change between two reads (that is what the re-read covers).
        h = File.OpenHandle(caminho, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, FileOptions.RandomAccess);
        Tamanho = RandomAccess.GetLength(h);
        if (Tamanho != info.Tamanho) { h.Dispose(); throw new CofreException("o arquivo não confere com o cofre (tamanho)"); }
        m = new CofreArquivo.Mat(chave);
        claro = new BlocoTravado(info.Bloco);
    }

    public void Ler(long pos, Span<byte> dst)
    {
        lock (lk)
        {
            while (dst.Length > 0)
            {
                int k = Array.BinarySearch(inicios, pos);
                if (k < 0) k = ~k - 1;             // o bloco que começa antes de pos
                int n;
                if (k >= 0 && pos < blocos[k].Pos + blocos[k].Tam)
                {
                    Abrir(k);
                    int off = (int)(pos - blocos[k].Pos);
                    n = Math.Min(dst.Length, blocos[k].Tam - off);
                    claro.Dados.AsSpan(off, n).CopyTo(dst);
                }
                else
                {
                    // Fora das regiões: direto do disco até o próximo bloco.
                    long prox = k + 1 < blocos.Length ? blocos[k + 1].Pos : long.MaxValue;
                    n = (int)Math.Min(dst.Length, prox - pos);
                    LeitorArquivo.LerTudo(h, pos, dst[..n]);
                }
                dst = dst[n..];
                pos += n;
            }
        }
    }

    /// <summary>Põe o bloco k aberto em <see cref="claro"/>: o selo bate com o bloco como está
    /// (aberto no disco) ou depois da máscara (trancado); senão lê de novo uma vez e desiste.</summary>
    void Abrir(int k)
    {
        if (atual == k) return;
        atual = -1;
        var (p, t) = blocos[k];
        var sp = claro.Dados.AsSpan(0, t);
        var selo = macs.AsSpan(k * 16, 16);
        for (int vez = 0; ; vez++)
        {
            LeitorArquivo.LerTudo(h, p, sp);
            if (CryptographicOperations.FixedTimeEquals(CofreArquivo.Selo(m, p, sp), selo)) { BlocosAbertos++; break; }
            CofreArquivo.Xor(m, p, sp);
            if (CryptographicOperations.FixedTimeEquals(CofreArquivo.Selo(m, p, sp), selo)) { BlocosTrancados++; break; }
            if (vez == 1) throw new CofreException($"o bloco {p} do vídeo não confere com o cofre (arquivo alterado ou chave errada)");
            Releituras++;
        }
        atual = k;
    }

    public void Dispose()
    {
        lock (lk)
        {
            h.Dispose();
            m.Dispose();
            claro.Dispose();
        }
    }
}
