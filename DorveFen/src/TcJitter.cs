namespace DorveFen;

/// <summary>Resumo da janela de jitter, em ms: amostras, média, desvio, p99 e máximo do resíduo, e
/// a deriva da média contra o nominal em ppm.</summary>
public readonly record struct TcMedida(int Amostras, double MediaMs, double DesvioMs, double P99Ms, double MaxMs, double DerivaPpm)
{
    public static TcMedida Vazia => default;
}

/// <summary>Semáforo do jitter; Indefinido enquanto há poucas amostras.</summary>
public enum TcSemaforo { Indefinido, Verde, Amarelo, Vermelho }

/// <summary>Janela de jitter de resíduo por pulso (tempo entre pulsos consecutivos menos o nominal).
/// Resíduo do primeiro pulso após uma interrupção descartado: entrada que sai da reconexão não conta
/// como "jitter do relógio".</summary>
public sealed class TcJitter
{
    public const double LtcVerdeMs = 1.0, LtcAmareloMs = 3.0;   // p99 ≤1 ms verde, ≤3 ms amarelo
    public const double MtcVerdeMs = 3.0, MtcAmareloMs = 8.0;   // MTC: quarter-frame tem mais jitter inerente
    private readonly double[] jan;
    private int n, cab;
    private double ultT;
    private long ultI;
    private bool tem;

    public int Janela => jan.Length;

    /// <summary>
    /// The window always holds at least 8 intervals, whatever size is asked for.
    /// </summary>
    public TcJitter(int janela = 250) { jan = new double[Math.Max(8, janela)]; }
    public void Adicionar(double tSeg, long indice)
    {
        // Only consecutive indices produce an interval. After a gap the interval is dropped, but
        // the reference still moves on. Once full, the oldest slot is overwritten.
        if (tem && indice - ultI == 1) { jan[cab] = tSeg - ultT; cab = (cab + 1) % jan.Length; if (n < jan.Length) n++; }
        ultT = tSeg; ultI = indice; tem = true;
    }
    /// <summary>Rompe a sequência: próximo pulso não entra como resíduo.</summary>
    public void Quebrar() => tem = false;
    public void Zerar() { n = 0; cab = 0; tem = false; }
    public TcMedida Medida(double nominalSeg)
    {
        if (n < 2) return new TcMedida(n, n == 1 ? jan[0] * 1000 : 0, 0, 0, 0, 0);
        double s = 0; for (int i = 0; i < n; i++) s += jan[i];
        double med = s / n, somaQuad = 0, max = 0; var desvios = new double[n];
        for (int i = 0; i < n; i++) { double d = jan[i] - med; somaQuad += d * d; desvios[i] = Math.Abs(d); if (desvios[i] > max) max = desvios[i]; }
        Array.Sort(desvios);
        // Deviation is measured from the window mean. Example: n=250 gives index ceil(247.5)-1 =
        // 247.
        double p99 = desvios[Math.Min(n - 1, (int)Math.Ceiling(0.99 * n) - 1)];
        // Example: a 40.1 ms mean against a 40 ms nominal gives +2500 ppm. A non-positive nominal
        // gives 0.
        double ppm = nominalSeg > 0 ? (med / nominalSeg - 1) * 1e6 : 0;
        return new TcMedida(n, med * 1000, Math.Sqrt(somaQuad / n) * 1000, p99 * 1000, max * 1000, ppm);
    }
    public static TcSemaforo Classificar(TcMedida m, double verdeMs, double amareloMs, int minAmostras = 20)
        => m.Amostras < minAmostras ? TcSemaforo.Indefinido : m.P99Ms <= verdeMs ? TcSemaforo.Verde : m.P99Ms <= amareloMs ? TcSemaforo.Amarelo : TcSemaforo.Vermelho;
}
