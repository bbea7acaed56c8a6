using System;
using System.Text.Json;

namespace DorveFen.Motor;

/// <summary>Tabela de amostras tocada em laço (ex.: ruído calibrado gerado uma vez).</summary>
public sealed class TabelaAmostras(float[] t) : IAmostras
{
    private readonly float[] t = t;
    /// <summary>Ruído uniforme com RMS de <paramref name="db"/> dBFS.</summary>
    public static TabelaAmostras Ruido(double db, int n = 48000, uint semente = 1)
    {
        var t = new float[n];
        float L = Db.Lin(db) * 1.7320508f;
        // Forcing the seed odd makes seeds 0 and 1 produce the same table.
        uint s = semente | 1;
        for (int i = 0; i < n; i++)
        {
            s = s * 1664525u + 1013904223u;
            // Uniform noise on [-a, a] has RMS a/√3, hence the √3 factor in L.
            t[i] = ((s >> 8) / 16777216f * 2 - 1) * L;   // LCG (Numerical Recipes): uniforme em (−1,1) × √3
        }
        return new(t);
    }
    public int Ler(double k, double passo, int n, float[] l, float[] r)
    {
        long i0 = (long)Math.Floor(k);
        int m = t.Length;
        // passo is ignored; the table advances one entry per output sample, wrapping at its end.
        // Negative positions output silence.
        int j = i0 < 0 ? 0 : (int)(i0 % m);
        for (int i = 0; i < n; i++)
            if (i0 + i < 0) l[i] = r[i] = 0;
            else
            {
                float s = t[j]; l[i] = r[i] = s;
                if (++j == m) j = 0;
            }
        return n;
    }
}

/// <summary>Sinal de teste: seno de <c>Hz</c>, ruído, dc ou silêncio, entre <c>Inicio</c> e <c>Fim</c>.</summary>
public sealed class SinalTeste(string tipo, double db, double hz = 1000) : IAmostras
{
    public string Tipo = tipo; public double Hz = hz; public float Nivel = Db.Lin(db);
    /// <summary>Janela em segundos.</summary>
    public double Inicio, Fim = double.PositiveInfinity;
    /// <summary>
    /// The noise seed depends on hz and is kept odd.
    /// </summary>
    private uint rng = (uint)(hz * 7919) | 1u;
    public int Ler(double k, double passo, int n, float[] l, float[] r)
    {
        int dentro = 0;
        for (int i = 0; i < n; i++)
        {
            double pos = k + i * passo, t = pos / Mixer.Taxa;
            // Sample position becomes seconds at Taxa for the window check. Samples before 0 or
            // outside [Inicio, Fim) are silent.
            if (pos < 0 || t < Inicio || t >= Fim) l[i] = r[i] = 0;
            else
            {
                float s = Tipo switch
                {
                    "dc" => Nivel,
                    "ruido" => ((rng = rng * 1664525u + 1013904223u) >> 8) / 8388608f * Nivel - Nivel,
                    "silencio" => 0,
                    _ => (float)(Math.Sin(2 * Math.PI * Hz * t) * Nivel),
                };
                // For noise the right channel draws its own value, so L and R are uncorrelated.
                l[i] = s; r[i] = Tipo == "ruido" ? ((rng = rng * 1664525u + 1013904223u) >> 8) / 8388608f * Nivel - Nivel : s;
                dentro++;
            }
        }
        return dentro;   // amostras dentro da janela.
    }
}
