using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace DorveFen.Motor;

/// Sinc-16 com fase fracionária quantizada (257 fases, interpolação linear entre fases vizinhas).
/// A tabela é montada uma vez por corte e guardada em cache, nunca no áudio.
public sealed class NucleoSinc
{
    public const int Pontos = 16, Fases = 256;
    public readonly float[] H;                          // (Fases+1) × 16 coeficientes, sinc janelada de Blackman normalizada a ganho 1
    public readonly double Corte;
    static readonly Dictionary<int, NucleoSinc> cache = new();

    NucleoSinc(double corte)
    {
        Corte = corte;
        H = new float[(Fases + 1) * Pontos];
        // Runs to Fases inclusive, so Ler can read row f0 + 1 when f0 = 255 without wrapping.
        for (int f = 0; f <= Fases; f++)
        {
            double frac = f / (double)Fases, soma = 0;
            for (int m = 0; m < Pontos; m++)
            {
                // Taps sit at offsets −7..+8 from the integer position, shifted back by frac.
                double d = (m - (Pontos / 2 - 1)) - frac;
                // sin(π·c·d)/(π·d) tends to c as d → 0.
                double sinc = Math.Abs(d) < 1e-9 ? corte : Math.Sin(Math.PI * corte * d) / (Math.PI * d);
                // Maps d in [−8, 8] onto [0, 1]. With frac = 0, tap 0 has d = −7 and w = 1/16.
                double w = (d + Pontos / 2) / Pontos;                               // janela de Blackman, nula em 0 e 1
                double janela = w <= 0 || w >= 1 ? 0 : 0.42 - 0.5 * Math.Cos(2 * Math.PI * w) + 0.08 * Math.Cos(4 * Math.PI * w);
                H[f * Pontos + m] = (float)(sinc * janela); soma += sinc * janela;
            }
            for (int m = 0; m < Pontos; m++) H[f * Pontos + m] = (float)(H[f * Pontos + m] / soma);   // ganho 1 em toda fase
        }
    }

    public static NucleoSinc Para(double passo)
    {
        // The cutoff is 0.94 of the band when upsampling, and is scaled by 1/passo when
        // downsampling. Rounding to thousandths lets nearby ratios share a table: passo 2 gives
        // key 470, any passo ≤ 1 gives 940.
        int chave = (int)Math.Round(Math.Min(0.94, 0.94 / Math.Max(1, passo)) * 1000);
        // The lock lets several threads build converters at once. Entries are never removed.
        lock (cache) return cache.TryGetValue(chave, out var n) ? n : cache[chave] = new NucleoSinc(chave / 1000.0);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    public void Ler(float[] l, float[] r, int mascara, double pos, out float ol, out float @or)
    {
        long inteiro = (long)Math.Floor(pos);
        double fase = (pos - inteiro) * Fases;
        int f0 = (int)fase, vizinho = f0 * Pontos;
        float frac = (float)(fase - f0), soma = 0, somaR = 0;
        long ini = inteiro - (Pontos / 2 - 1);
        var H = this.H;

        // cada peso é interpolado entre duas fases vizinhas e lê uma amostra do anel
        for (int i = 0; i < Pontos; i++) { float w = H[vizinho + i] + (H[vizinho + Pontos + i] - H[vizinho + i]) * frac; int idx = (int)((ini + i) & mascara); soma = soma + l[idx] * w; somaR = somaR + r[idx] * w; }
        ol = soma; @or = somaR;
    }
}
