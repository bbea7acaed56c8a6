using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

namespace DorveFen.Motor;

// === Limitador de pico com antecipação: a última etapa do caminho ===
public sealed class Limitador
{
    /// <summary>
    /// 1 ms at 48 kHz.
    /// </summary>
    public const int Antecipa = 48;
    private readonly float[] dl = new float[Antecipa], dr = new float[Antecipa];
    private int pos;
    private double g = 1;    // ganho atual
    private float teto = Db.Lin(-1.0);
    private double aRe;      // constante de retorno de 60 ms
    public bool On = true;
    /// <summary>
    /// Maior redução de ganho do último bloco, em dB (0 quando nenhuma amostra foi reduzida).
    /// </summary>
    public float ReducaoDb;

    public void Definir(bool on, double tetoDb, double fs)
    {
        // For example, 60 ms at 48 kHz gives exp(-1/2880) ≈ 0.99965 per sample.
        On = on; teto = Db.Lin(Math.Clamp(tetoDb, -30, 0)); aRe = Math.Exp(-1.0 / (0.060 * fs));
    }

    public float Teto => teto;

    /// <summary>
    /// Leva g ao menor ganho que mantém a amostra que entra dentro do teto e depois o
    /// recupera exponencialmente; a saída sai atrasada Antecipa amostras.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public void Processar(float[] l, float[] r, int n)
    {
        // When off, the delay line and g keep their contents until the next call with On set.
        if (!On) return;                  // desligado: passa intocado
        double g = this.g, aRe = this.aRe, min = 1; float teto = this.teto;
        int j = pos;
        for (int i = 0; i < n; i++)
        {
            float al = l[i], ar = r[i];
            float pico = Mx.Max(Mx.Abs(al), Mx.Abs(ar));
            // For example, a peak of 1.2 under a ceiling of 0.891 gives 0.743.
            double alvo = pico > teto ? teto / pico : 1f;
            // desce na hora, sobe em rampa exponencial
            if (alvo < g) g = alvo; else g = aRe * g + (1 - aRe) * alvo;
            // The oldest sample is read before its slot is overwritten.
            float ol = dl[j], or = dr[j];
            dl[j] = al; dr[j] = ar; j = j + 1 == Antecipa ? 0 : j + 1;  // sample sai Antecipa depois
            ol = (float)(ol * g);
            or = (float)(or * g);
            if (ol > teto) ol = teto; else if (ol < -teto) ol = -teto;  // margem contra ponto flutuante
            if (or > teto) or = teto; else if (or < -teto) or = -teto;
            l[i] = ol; r[i] = or;
            if (g < min) min = g;
        }
        this.g = g; pos = j;
        // For example, a lowest gain of 0.743 reports 2.58 dB.
        ReducaoDb = min < 1 ? (float)(-Db.DeLin(min)) : 0;
    }
}
