using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

namespace DorveFen.Motor;

public sealed class Gate
{
    /// <summary>
    /// Portão aberto no último bloco processado.
    /// </summary>
    public bool Aberto = true;
    private double env, gAnt = 1, limiar, faixa;
    private int segurar, falta;
    /// <summary>
    /// Ganho atual do portão em decibéis.
    /// </summary>
    public double GanhoDb => Db.DeLin(gAnt);
    double aDet, gAt, gRe;
    public void Definir(GateCfg c, double fs)
    {
        // Per-sample decay for 0.5 ms, raised to cnt per block. At 48 kHz it is about 0.959.
        aDet = Math.Exp(-1 / (5e-4 * fs));
        // The numerator of 32 gives one step per block. For example, 1 ms at 48 kHz gives 1 -
        // exp(-32/48) ≈ 0.487 per block.
        gAt = 1 - Math.Exp(-32.0 / (Math.Max(0.05, c.AtaqueMs) * 1e-3 * fs));
        gRe = 1 - Math.Exp(-32.0 / (Math.Max(1, c.RetornoMs) * 1e-3 * fs));
        limiar = Db.Lin(c.Limiar); faixa = Db.Lin(c.FaixaDb);
        // In samples: 50 ms at 48 kHz is 2400, that is 75 blocks of 32.
        segurar = (int)(c.SegurarMs * 1e-3 * fs);
    }

    /// <summary>
    /// Restarts open at unity gain.
    /// </summary>
    public void Zerar() { env = 0; gAnt = 1; falta = 0; Aberto = true; }

    // Detecção por blocos de 32 amostras: o envelope sobe no pico do bloco e decai com
    // constante de 0,5 ms; o ganho segue um passa-baixas de primeira ordem com
    // constantes distintas para abrir e fechar.
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public void Processar(float[] l, float[] r, int n)
    {
        double ea = env, g0 = gAnt;
        const int Q = Compressor.Controle;   // mesmo bloco do compressor
        for (int i = 0; i < n; i += Q)
        {
            int cnt = Math.Min(Q, n - i);
            float p = 0;
            for (int j = i; j < i + cnt; j++) p = Mx.Max(p, Mx.Max(Mx.Abs(l[j]), Mx.Abs(r[j])));
            // Compared against the envelope before this block's decay.
            double m = Mx.Max((double)p, ea);
            ea = Mx.Max((double)p, ea * Math.Pow(aDet, cnt));
            if (m >= limiar) { Aberto = true; falta = segurar; }
            else if (falta > 0) falta -= cnt;
            else Aberto = false;
            double g1 = Aberto ? 1 : faixa;
            double k = g1 > g0 ? gAt : gRe;  // duas constantes: abre e fecha em velocidades diferentes
            // Each block covers fraction k of the remaining distance, so the gain never overshoots
            // g1.
            double g = g0 + (g1 - g0) * k;
            Rampa.Aplicar(l, r, i, cnt, (float)g0, (float)g);
            g0 = g;
        }
        env = ea; gAnt = g0;
    }
}
