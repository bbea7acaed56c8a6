using System;

namespace DorveFen.Motor;

/// Reamostrador por sinc: consome entrada numa taxa e produz na outra (estéreo). A posição avança passo a cada amostra
/// de saída.
public sealed class Reamostrador
{
    const int Tam = 1 << 13, Mascara = Tam - 1;
    long escritos;
    double pos;
    readonly double passo;
    readonly NucleoSinc nuc;
    readonly float[] al = new float[Tam], ar = new float[Tam];

    /// <summary>
    /// er must be at least as long as el, and sr at least as long as sl. Only el and sl lengths are
    /// checked.
    /// </summary>
    public Reamostrador(double taxaEntrada, double taxaSaida) { passo = taxaEntrada / taxaSaida; nuc = NucleoSinc.Para(passo); Zerar(); }
    public double Passo => passo;

    public void Zerar()
    {
        Array.Clear(al); Array.Clear(ar);
        // Both counters start at 16 over a zeroed ring, so the first taps (from index 9) read
        // silence and no index goes below zero.
        escritos = NucleoSinc.Pontos;
        pos = NucleoSinc.Pontos;
    }

    /// Empurra el/er e gera até o tamanho de sl/sr. Para quando o FIFO da entrada acaba.
    public int Processar(ReadOnlySpan<float> el, ReadOnlySpan<float> er, Span<float> sl, Span<float> sr)
    {
        // Frames pushed more than 8192 ahead of pos overwrite frames still to be read.
        for (int i = 0; i < el.Length; i++)
        {
            int idx = (int)(escritos & Mascara);
            al[idx] = el[i]; ar[idx] = er[i];
            escritos++;
        }
        int saida = 0;
        // The rightmost tap is floor(pos) + 8, so output waits until that frame has been written.
        while (saida < sl.Length && pos + (NucleoSinc.Pontos / 2) + 1 < escritos)
        {
            nuc.Ler(al, ar, Mascara, pos, out float ol, out float @or);
            sl[saida] = ol; sr[saida] = @or;
            saida++; pos += passo;
        }
        return saida;
    }
}
