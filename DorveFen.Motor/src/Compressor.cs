using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

namespace DorveFen.Motor;

/// <summary>
/// With NaN in a comparison, both the SSE path and the fallback return b.
/// </summary>
internal static class Mx  // máximo/mínimo/abs escalares
{
    // SSE quando disponível; senão, comparação simples.
    [MethodImpl(MethodImplOptions.AggressiveInlining)] public static double Max(double a, double b) => Sse2.IsSupported ? Vector128.ToScalar(Sse2.MaxScalar(Vector128.CreateScalarUnsafe(a), Vector128.CreateScalarUnsafe(b))) : (a > b ? a : b);
    [MethodImpl(MethodImplOptions.AggressiveInlining)] public static double Min(double a, double b) => Sse2.IsSupported ? Vector128.ToScalar(Sse2.MinScalar(Vector128.CreateScalarUnsafe(a), Vector128.CreateScalarUnsafe(b))) : (a < b ? a : b);
    [MethodImpl(MethodImplOptions.AggressiveInlining)] public static float Max(float a, float b) => Sse.IsSupported ? Vector128.ToScalar(Sse.MaxScalar(Vector128.CreateScalarUnsafe(a), Vector128.CreateScalarUnsafe(b))) : (a > b ? a : b);
    [MethodImpl(MethodImplOptions.AggressiveInlining)] public static float Abs(float a) => MathF.Abs(a);
}

/// <summary>EQ: dois biquads em cascata numa só passada, em double, nos dois canais.</summary>
internal static class ParBiquad
{
    /// <summary>
    /// Processa os dois biquads em cascata numa só passada: estado esquerdo na lane 0,
    /// direito na lane 1. O segundo biquad trabalha um sample atrás do primeiro.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static unsafe void Processar(Biquad A, Biquad B, float[] l, float[] r, int n)
    {
        static double Z(double v) => Math.Abs(v) < 1e-25 ? 0 : v;  // mesma purga do Biquad
        // Required: the first sample is read before the loop and pl[n - 1] is written after it.
        if (n <= 0) return;
        // Coeficientes dos dois biquads; estado: l1/l2 → lane 0, r1/r2 → lane 1.
        var b0 = Vector128.Create(A.B0); var b1 = Vector128.Create(A.B1); var b2 = Vector128.Create(A.B2);
        var a1 = Vector128.Create(A.A1); var a2 = Vector128.Create(A.A2);
        var B0 = Vector128.Create(B.B0); var B1 = Vector128.Create(B.B1); var B2 = Vector128.Create(B.B2);
        var A1 = Vector128.Create(B.A1); var A2 = Vector128.Create(B.A2);
        var x1 = Vector128.Create(A.l1, A.r1); var x2 = Vector128.Create(A.l2, A.r2);
        var y1 = Vector128.Create(B.l1, B.r1); var y2 = Vector128.Create(B.l2, B.r2);
        fixed (float* pl = l, pr = r)
        {
            // DF2T: y = b0*x+x1, x1 = b1*x-a1*y+x2, x2 = b2*x-a2*y.
            var vx = Vector128.Create((double)*pl, *pr);
            // The first biquad takes sample 0 here; nothing is written until the second stage
            // catches up.
            var vy = b0 * vx + x1;
            x1 = b1 * vx - a1 * vy + x2;
            x2 = b2 * vx - a2 * vy;
            var y = vy;
            for (int i = 1; i < n; i++)
            {
                vx = Vector128.Create((double)pl[i], pr[i]);
                vy = b0 * vx + x1;
                // Between stages the value stays in double, so results can differ in the low bits
                // from two separate Biquad.Processar calls.
                var saida = B0 * y + y1;  // segundo biquad um sample atrás: independente de vx
                x1 = b1 * vx - a1 * vy + x2;
                x2 = b2 * vx - a2 * vy;
                y1 = B1 * y - A1 * saida + y2;
                y2 = B2 * y - A2 * saida;
                // Slot i - 1 was already read, so writing it in place is allowed.
                pl[i - 1] = (float)Vector128.GetElement(saida, 0); pr[i - 1] = (float)Vector128.GetElement(saida, 1);
                y = vy;
            }
            // Finishes the second biquad on the last sample.
            var z = B0 * y + y1; y1 = B1 * y - A1 * z + y2; y2 = B2 * y - A2 * z;
            pl[n - 1] = (float)Vector128.GetElement(z, 0); pr[n - 1] = (float)Vector128.GetElement(z, 1);
        }
        // Purga de subnormais igual à do Biquad
        A.l1 = Z(Vector128.GetElement(x1, 0)); A.r1 = Z(Vector128.GetElement(x1, 1));
        A.l2 = Z(Vector128.GetElement(x2, 0)); A.r2 = Z(Vector128.GetElement(x2, 1));
        B.l1 = Z(Vector128.GetElement(y1, 0)); B.r1 = Z(Vector128.GetElement(y1, 1));
        B.l2 = Z(Vector128.GetElement(y2, 0)); B.r2 = Z(Vector128.GetElement(y2, 1));
    }
}

// === Compressor e portão ===
// Detecção de pico por bloco de 32 amostras: o envelope segue com ataque/retorno,
// a curva é avaliada uma vez por bloco e o ganho é aplicado por rampa interpolada por sample.
public sealed class Compressor
{
    public const int Controle = 32;  // bloco de 0,67 ms aos 48 kHz
    private double env, gAnt = 1, limiar, razao, joelho, makeup, abaixo;
    /// <summary>Redução de ganho do último bloco em dB (0 abaixo do limiar).</summary>
    public float ReducaoDb;
    double aAt, aRe, gMakeup = 1;
    public void Definir(CompCfg c, double fs)
    {
        // The numerator of 4 matches one envelope update per 4 samples. For example, 10 ms at 48
        // kHz is 480 samples, giving exp(-4/480) ≈ 0.9917.
        aAt = Math.Exp(-4.0 / (Math.Max(0.05, c.AtaqueMs) * 1e-3 * fs));
        aRe = Math.Exp(-4.0 / (Math.Max(1, c.RetornoMs) * 1e-3 * fs));
        limiar = c.Limiar; razao = Math.Max(1, c.Razao); joelho = Math.Max(0, c.JoelhoDb); makeup = c.GanhoDb;
        // Linear level at the bottom of the knee, below which Curva returns 0. For example, a
        // limiar of -18 with a knee of 6 gives -21 dB ≈ 0.089.
        abaixo = Db.Lin(limiar - joelho / 2);
        gMakeup = Db.Lin(makeup);
    }
    // gAnt volta ao ganho de makeup: sem isso o primeiro bloco subiria em rampa a partir do unitário
    public void Zerar() { env = 0; gAnt = Db.Lin(makeup); ReducaoDb = 0; }
    /// <summary>
    /// Redução de ganho em dB para o nível xDb: joelho parabólico em torno do limiar e,
    /// acima dele, 1 - 1/razao por decibel de excesso.
    /// </summary>
    public double Curva(double xDb)
    {
        // For example, with limiar -18, razao 3 and knee 6: -18 dB gives 0.5 dB, -15 gives 2 dB
        // (equal to the straight part, so continuous), and -12 gives 4 dB.
        double ex = xDb - limiar;
        if (joelho > 0 && Math.Abs(ex) <= joelho / 2)
        {
            double h = ex + joelho / 2;
            return (1 - 1.0 / razao) * h * h / (2 * joelho);
        }
        return ex > 0 ? ex * (1 - 1.0 / razao) : 0;
    }
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public void Processar(float[] l, float[] r, int n)
    {
        double amb = env, g0 = gAnt;
        double aAt = 1 - this.aAt, aRe = 1 - this.aRe;
        // In both branches, a rising level moves by the attack factor and a falling level by the
        // release factor, without testing the sign of d.
        bool sobe = aAt >= aRe;  // escolhe entre máximo e mínimo das duas atualizações
        for (int i = 0; i < n; i += Controle)
        {
            int cnt = Math.Min(Controle, n - i);
            // The last group can be shorter than 4 when cnt is not a multiple of 4.
            for (int k = i; k < i + cnt; k += 4)  // envelope atualizado a cada 4 amostras
            {
                float m = 0; int hi = Math.Min(k + 4, i + cnt);
                for (int j = k; j < hi; j++) m = Mx.Max(m, Mx.Max(Mx.Abs(l[j]), Mx.Abs(r[j])));
                double d = m - amb;
                amb = sobe ? Mx.Max(amb + d * aAt, amb + d * aRe) : Mx.Min(amb + d * aAt, amb + d * aRe);
            }
            // Curva só uma vez por bloco; abaixo do joelho: sem redução, sem passar pelo log
            double g1 = amb <= abaixo ? 0 : Curva(Db.DeLin(amb));
            // Makeup minus reduction, as linear gain. For example, makeup 0 and g1 = 4 give about
            // 0.631.
            double g = g1 == 0 ? gMakeup : Math.Pow(10, (makeup - g1) / 20);
            // Ramps from the previous block's gain and reaches g on the block's last sample.
            Rampa.Aplicar(l, r, i, cnt, (float)g0, (float)g);
            g0 = g;
            // Only the last block of the call is reported.
            ReducaoDb = (float)g1;
        }
        if (amb < 1e-25) amb = 0;  // purga de subnormais
        env = amb; gAnt = g0;
    }
}
