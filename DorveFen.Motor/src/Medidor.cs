using System.Diagnostics;

namespace DorveFen.Motor;

/// <summary>Foto das medidas do quadro: qps, perdas, tempos do quadro, da GPU e dos intervalos (ms).</summary>
internal readonly record struct Medidas(double Qps, long Quadros, long Perdidos, long Perdidos10s,
    double QuadroMs, double QuadroMaxMs, double GpuMs, double IntervaloMs, double CadenciaMs,
    double IntervaloMaxMs, double PiorIntervaloMs);

/// <summary>
/// Medidor dos quadros da saída. A thread do quadro registra o início de cada quadro (qpc) e o
/// tempo dele; as médias valem para o último segundo, contado a partir do último quadro, e as
/// perdas para os últimos 10 s. Um intervalo acima de 1,5 período do relógio conta os quadros que
/// cabiam nele como perdidos.
/// </summary>
internal sealed class Medidor
{
    readonly object lk = new();
    // quadros do último segundo: (início, tempo do quadro em ms, intervalo desde o anterior em ms; -1 no primeiro)
    readonly Queue<(long qpc, double ms, double intervalo)> seg = new();
    // tempos de GPU do último segundo
    readonly Queue<(long qpc, double ms)> gpu = new();
    // perdas dos últimos 10 s
    readonly Queue<(long qpc, long n)> perdas = new();
    long ultimo, quadros, perdidos;
    double piorIntervalo;

    /// <summary>Tempo de GPU (ms) de um quadro já apurado.</summary>
    public void Gpu(double ms)
    {
        lock (lk) gpu.Enqueue((ultimo, ms));
    }

    /// <summary>Um quadro que começou em <paramref name="qpc"/> e levou <paramref name="ms"/>.</summary>
    public void Quadro(long qpc, double ms)
    {
        lock (lk)
        {
            double intervalo = -1;
            if (quadros > 0)
            {
                intervalo = (qpc - ultimo) * 1000.0 / Stopwatch.Frequency;
                if (intervalo > piorIntervalo) piorIntervalo = intervalo;
                if (intervalo > Relogio.PeriodoMs * 1.5)
                {
                    // 50 ms at a 16.7 ms period held 3 frame times: 2 of them were lost.
                    long n = Math.Max(1, (long)Math.Round(intervalo / Relogio.PeriodoMs) - 1);
                    perdidos += n;
                    perdas.Enqueue((qpc, n));
                }
            }
            quadros++;
            ultimo = qpc;
            seg.Enqueue((qpc, ms, intervalo));
            long f = Stopwatch.Frequency;
            while (seg.Count > 0 && qpc - seg.Peek().qpc >= f) seg.Dequeue();
            while (gpu.Count > 0 && qpc - gpu.Peek().qpc >= f) gpu.Dequeue();
            while (perdas.Count > 0 && qpc - perdas.Peek().qpc >= 10 * f) perdas.Dequeue();
        }
    }

    public void Zerar()
    {
        lock (lk)
        {
            seg.Clear(); gpu.Clear(); perdas.Clear();
            ultimo = quadros = perdidos = 0;
            piorIntervalo = 0;
        }
    }

    public Medidas Ler()
    {
        lock (lk)
        {
            double qps = 0, somaMs = 0, maxMs = 0, somaInt = 0, somaInt2 = 0, maxInt = 0;
            int nInt = 0;
            foreach (var q in seg)
            {
                somaMs += q.ms;
                if (q.ms > maxMs) maxMs = q.ms;
                if (q.intervalo < 0) continue;
                somaInt += q.intervalo; somaInt2 += q.intervalo * q.intervalo; nInt++;
                if (q.intervalo > maxInt) maxInt = q.intervalo;
            }
            // Frames per second over the span of the last second's frames: 60 frames 16.7 ms
            // apart span 59 intervals, 983 ms, which gives 60.
            if (seg.Count > 1)
            {
                double span = (ultimo - seg.Peek().qpc) / (double)Stopwatch.Frequency;
                if (span > 0) qps = (seg.Count - 1) / span;
            }
            double medioInt = nInt > 0 ? somaInt / nInt : 0;
            // Cadence is the spread of the intervals (standard deviation): 0 for a steady output.
            double cadencia = nInt > 0 ? Math.Sqrt(Math.Max(0, somaInt2 / nInt - medioInt * medioInt)) : 0;
            double gpuMs = gpu.Count > 0 ? gpu.Average(x => x.ms) : -1;
            long p10 = 0;
            foreach (var x in perdas) p10 += x.n;
            return new Medidas(Math.Round(qps, 2), quadros, perdidos, p10,
                Math.Round(seg.Count > 0 ? somaMs / seg.Count : 0, 3), Math.Round(maxMs, 3), gpuMs < 0 ? -1 : Math.Round(gpuMs, 3),
                Math.Round(medioInt, 3), Math.Round(cadencia, 3), Math.Round(maxInt, 3), Math.Round(piorIntervalo, 3));
        }
    }
}
