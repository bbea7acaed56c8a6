using System;
using System.Threading;

namespace DorveFen.Motor;

/// <summary>O cabeçalho da imagem e a escrita dela. Compilado nos dois executáveis,
/// para que o app e o motor leiam o mesmo leiaute.</summary>
public sealed unsafe partial class MemoriaImagem
{
    // Leiaute do cabeçalho (Cabecalho bytes): Magica@0, Formato@4, depois estes.
    private const int PosVersao = 8, PosLargura = 16, PosAltura = 20, PosStride = 24, PosPixel = 28, PosSlot = 32;

    /// <summary>Trava de sequência: ímpar = escrevendo, 0 = nunca escrita, par = imagem inteira.</summary>
    public long Versao => Volatile.Read(ref *(long*)(p + PosVersao));
    public int Largura => *(int*)(p + PosLargura);
    public int Altura => *(int*)(p + PosAltura);
    public int Stride => *(int*)(p + PosStride);

    /// <summary>Grava uma imagem w×h (BGRA, ou RGBA com <paramref name="rgba"/>, que sai trocada para
    /// BGRA) com as linhas coladas (stride w·4) e devolve a versão nova, par.</summary>
    public long Escrever(int slot, int w, int h, byte* src, int stride, bool rgba = false)
    {
        if (w < 1 || h < 1 || w > MaxLado || h > MaxLado || stride < w * 4 || (long)w * 4 * h > Capacidade)
            throw new ArgumentException("imagem maior que a memória compartilhada");
        long v = (Versao + 1) | 1;
        // The odd version goes out with a full fence before any pixel changes, so a reader that
        // sees an even version before and after its copy got a whole image.
        Interlocked.Exchange(ref *(long*)(p + PosVersao), v);
        *(int*)(p + PosLargura) = w;
        *(int*)(p + PosAltura) = h;
        *(int*)(p + PosStride) = w * 4;
        *(int*)(p + PosPixel) = PixelBgra;
        *(int*)(p + PosSlot) = slot;
        byte* dst = Pixels;
        for (int y = 0; y < h; y++)
        {
            var de = new ReadOnlySpan<uint>(src + (long)y * stride, w);
            var para = new Span<uint>(dst + (long)y * w * 4, w);
            if (rgba) TrocarRB(de, para); else de.CopyTo(para);
        }
        Volatile.Write(ref *(long*)(p + PosVersao), v + 1);
        return v + 1;
    }
}
