/*
 * Implements the RBJ biquad in transposed direct form II with separate left and right state that
 * carries over between calls. Definir must run before Processar to replace the identity
 * coefficients. RespostaDb evaluates the same coefficients without touching the state. Rampa
 * multiplies a block by a gain that moves linearly from the previous block's gain to the new one;
 * the compressor and gate call it once per 32-sample block.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

namespace DorveFen.Motor;

// === EQ paramétrico: biquad RBJ em DF2T ===
public sealed class Biquad
{
    /// <summary>
    /// With these defaults, a new Biquad passes audio through unchanged.
    /// </summary>
    public double B0 = 1, B1, B2, A1, A2;   // b0 = 1 e o resto zero: identidade
    /// <summary>
    /// Stores the left channel's two delay states in l1 and l2 and the right channel's in r1 and
    /// r2. They are internal so that ParBiquad can load and store them.
    /// </summary>
    internal double l1, l2, r1, r2;

    /// <summary>
    /// Clears only the state and keeps the coefficients.
    /// </summary>
    public void Zerar() => l1 = l2 = r1 = r2 = 0;

    /// <summary>
    /// Coeficientes RBJ normalizados por a0: graves/agudos (prateleiras), pico,
    /// passa-altas/baixas e notch.
    /// </summary>
    public void Definir(string tipo, double fs, double f, double q, double db)
    {
        // Keeps w below π. At 48 kHz, the highest usable frequency is 23520 Hz.
        f = Math.Clamp(f, 10, fs * 0.49);
        // A is the square root of the linear gain, so at +6 dB, A is about 1.41.
        double A = Math.Pow(10, db / 40);
        double w = 2 * Math.PI * f / fs, c = Math.Cos(w), s = Math.Sin(w);
        // The floor on q avoids dividing by zero.
        double al = s / (2 * Math.Max(0.05, q));
        double b0, b1, b2, a0, a1, a2;
        // Pass and notch filters ignore db. The default case is the peak filter, whose gain at f
        // is A² = the requested dB.
        switch (tipo)
        {
            case "grave":
                double t = 2 * Math.Sqrt(A) * al;
                b0 = A * ((A + 1) - (A - 1) * c + t); b1 = 2 * A * ((A - 1) - (A + 1) * c); b2 = A * ((A + 1) - (A - 1) * c - t);
                a0 = (A + 1) + (A - 1) * c + t; a1 = -2 * ((A - 1) + (A + 1) * c); a2 = (A + 1) + (A - 1) * c - t;
                break;
            case "agudo":
                double u = 2 * Math.Sqrt(A) * al;
                b0 = A * ((A + 1) + (A - 1) * c + u); b1 = -2 * A * ((A - 1) + (A + 1) * c); b2 = A * ((A + 1) + (A - 1) * c - u);
                a0 = (A + 1) - (A - 1) * c + u; a1 = 2 * ((A - 1) - (A + 1) * c); a2 = (A + 1) - (A - 1) * c - u;
                break;
            case "passaAltas": b0 = (1 + c) / 2; b1 = -(1 + c); b2 = (1 + c) / 2; a0 = 1 + al; a1 = -2 * c; a2 = 1 - al; break;
            case "passaBaixas": b0 = (1 - c) / 2; b1 = 1 - c; b2 = (1 - c) / 2; a0 = 1 + al; a1 = -2 * c; a2 = 1 - al; break;
            case "notch": b0 = 1; b1 = -2 * c; b2 = 1; a0 = 1 + al; a1 = -2 * c; a2 = 1 - al; break;
            default: b0 = 1 + al * A; b1 = -2 * c; b2 = 1 - al * A; a0 = 1 + al / A; a1 = -2 * c; a2 = 1 - al / A; break;
        }
        // Dividing by a0 lets Processar omit a0 entirely.
        B0 = b0 / a0; B1 = b1 / a0; B2 = b2 / a0; A1 = a1 / a0; A2 = a2 / a0;
    }

    /// <summary>Magnitude em dB da resposta na frequência f, com z = e^{-jw}.</summary>
    public double RespostaDb(double fs, double f)
    {
        double w = 2 * Math.PI * f / fs;
        var z1 = Complex.FromPolarCoordinates(1, -w); var z2 = z1 * z1;
        // Uses only the coefficients, not the state. The identity filter gives 0 dB.
        var h = (B0 + B1 * z1 + B2 * z2) / (1 + A1 * z1 + A2 * z2);
        // The 1e-12 floor caps a deep notch at -240 dB instead of producing negative infinity.
        return 20 * Math.Log10(Math.Max(1e-12, h.Magnitude));
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public void Processar(float[] l, float[] r, int n)
    {
        double b0 = B0, b1 = B1, b2 = B2, a1 = A1, a2 = A2;
        // x1 and x2 hold the left channel and y1 and y2 the right; they are not outputs.
        double x1 = l1, x2 = l2, y1 = r1, y2 = r2;
        for (int i = 0; i < n; i++)
        {
            // Computes in double and rounds to float only on write-back.
            double xl = l[i], xr = r[i];
            double yl = b0 * xl + x1;
            double yr = b0 * xr + y1;
            x1 = b1 * xl - a1 * yl + x2;
            x2 = b2 * xl - a2 * yl;
            y1 = b1 * xr - a1 * yr + y2;
            y2 = b2 * xr - a2 * yr;
            l[i] = (float)yl; r[i] = (float)yr;
        }
        // Purga de subnormais: o estado residual abaixo de 1e-25 vira zero.
        if (Math.Abs(x1) < 1e-25) x1 = 0; if (Math.Abs(x2) < 1e-25) x2 = 0;
        // Flushing tiny residues avoids slow subnormal arithmetic during silence.
        if (Math.Abs(y1) < 1e-25) y1 = 0; if (Math.Abs(y2) < 1e-25) y2 = 0;
        // The next call resumes from here, so splitting audio into blocks does not change the
        // result.
        l1 = x1; l2 = x2; r1 = y1; r2 = y2;
    }
}

public static class Rampa  // ganho em variação linear ao longo de um trecho
{
    /// <summary>
    /// Multiplica l[ini..ini+n) e r[ini..ini+n) pelo ganho variando linearmente de g0
    /// (exclusivo) até g1 no último sample.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static void Aplicar(float[] l, float[] r, int ini, int n, float g0, float g1)
    {
        // For a constant gain, unity returns immediately and other values apply a plain multiply.
        if (g0 == g1)
        {
            if (g0 == 1) return;
            for (int i = ini; i < ini + n; i++) { l[i] *= g0; r[i] *= g0; }
            return;
        }
        // With g0 = 0.5, g1 = 1 and n = 4, the step is 0.125, giving gains 0.625, 0.75, 0.875 and
        // 1.0.
        float passo = (g1 - g0) / n;
        for (int i = 0; i < n; i++)
        {
            // The i + 1 offset skips g0, which was already the last gain of the previous block,
            // and puts g1 on the final sample.
            float g = g0 + passo * (i + 1);
            l[ini + i] *= g; r[ini + i] *= g;
        }
    }
}
