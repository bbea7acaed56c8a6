/*
 * Gives a one-third-octave spectrum of the first 4096 samples. It applies a Hann window and an
 * FFT, sums the power per bin into bands around the 31 centers, and converts to dB rounded to 0.1.
 * Shorter input is padded with zeros.
 */
using System;

namespace DorveFen.Motor;

public static class Rta
{
    public const int N = 4096;
    public static readonly double[] Centros = { 20,25,31.5,40,50,63,80,100,125,160,200,250,315,400,500,630,800,1000,1250,1600,2000,2500,3150,4000,5000,6300,8000,10000,12500,16000,20000 };

    /// Espectro: Hann + potência → soma por banda de 1/3 de oitava → dB.
    public static double[] Calcular(float[] x, double fs = 48000)
    {
        int n = N; var re = new double[n]; var im = new double[n]; double jan = 0;
        for (int i = 0; i < n; i++)
        {
            double w = 0.5 - 0.5 * Math.Cos(2 * Math.PI * i / (n - 1));
            jan += w;
            re[i] = (i < x.Length ? x[i] : 0) * w;
        }
        Fft(re, im);
        // 2/jan undoes the window gain and the one-sided halving, so a full-scale sine centered on
        // a bin reads about 0 dB.
        var pot = new double[n / 2]; double escala = 2 / jan;
        for (int k = 0; k < n / 2; k++)
        {
            double m = Math.Sqrt(re[k] * re[k] + im[k] * im[k]) * escala;
            pot[k] = m * m;
        }
        var db = new double[Centros.Length];
        double hz = fs / n;
        for (int i = 0; i < Centros.Length; i++)
        {
            // Band edges sit a sixth of an octave around the center, so 1000 Hz spans about 891 to
            // 1122 Hz.
            double c = Centros[i], baixo = c / Math.Pow(2, 1.0 / 6), alto = c * Math.Pow(2, 1.0 / 6);
            double p = 0;
            // At 48000 Hz each bin is about 11.72 Hz wide. The range starts at bin 1 so DC is
            // never counted.
            int k0 = Math.Max(1, (int)Math.Floor(baixo / hz));
            int k1 = Math.Min(n / 2 - 1, (int)Math.Ceiling(alto / hz));
            for (int k = k0; k <= k1; k++)
            {
                double f = k * hz;
                if (f >= baixo && f < alto) p += pot[k];
            }
            // Low bands can fall between bins. For 20 Hz (17.8–22.4 Hz), bins 1 and 2 are both
            // outside the band, so the bin nearest the center (bin 2) is used.
            if (p == 0 && k0 <= k1) { int k = Math.Clamp((int)Math.Round(c / hz), 1, n / 2 - 1); p = pot[k]; }
            // The 1e-12 floor keeps Log10 away from zero.
            db[i] = Math.Round(Math.Max(-120, 10 * Math.Log10(Math.Max(1e-12, p))), 1);
        }
        return db;
    }

    /// <summary>
    /// The length must be a power of two, which N satisfies.
    /// </summary>
    static void Fft(double[] re, double[] im)   // radix-2 in-place
    {
        int n = re.Length;
        // Reorders the samples by bit-reversed index before the butterflies.
        for (int i = 1, j = 0; i < n; i++)
        {
            int bit = n >> 1;
            for (; (j & bit) != 0; j ^= bit, bit >>= 1) { }
            j ^= bit;
            if (i < j) { (re[i], re[j]) = (re[j], re[i]); (im[i], im[j]) = (im[j], im[i]); }
        }
        for (int len = 2; len <= n; len <<= 1)
        {
            // The twiddle is rotated by c and s in each step, not recomputed.
            double ang = -2 * Math.PI / len, c = Math.Cos(ang), s = Math.Sin(ang);
            for (int i = 0; i < n; i += len)
            {
                double wr = 1, wi = 0;
                for (int k = 0; k < len / 2; k++)
                {
                    int a = i + k, b = a + len / 2;
                    double tr = re[b] * wr - im[b] * wi, ti = re[b] * wi + im[b] * wr;
                    re[b] = re[a] - tr; im[b] = im[a] - ti; re[a] += tr; im[a] += ti;
                    double nwr = wr * c - wi * s; wi = wr * s + wi * c; wr = nwr;
                }
            }
        }
    }
}
