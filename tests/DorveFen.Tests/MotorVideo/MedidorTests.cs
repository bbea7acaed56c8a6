/*
 * Drives Medidor with synthetic frame timestamps in Stopwatch ticks and checks what Ler reports:
 * rate, frame counts, dropped frames, interval statistics and timings. Each Quadro call carries a
 * timestamp and a frame time, Gpu (when it is called) feeds the GPU time, and Ler is read only
 * after the frames are in.
 */
using Xunit;
using System.Diagnostics;
using DorveFen.Motor;

namespace DorveFen.Tests.MotorVideo;

public class MedidorTests
{
    /// <summary>
    /// Converts milliseconds into Stopwatch ticks, the unit Quadro takes; at 60 Hz, i = 1 gives
    /// 16.667 ms, which becomes 16.667 × Frequency / 1000 ticks.
    /// </summary>
    static long Qpc(double ms) => (long)(ms * Stopwatch.Frequency / 1000.0);

    [Fact]
    public void QuadrosRegularesDao60QpsSemPerdas()
    {
        var m = new Medidor();
        // Frames are spaced exactly 1000/60 ms apart, so the interval is constant, cadence (its
        // variation) is expected to be 0 and no frame counts as lost.
        for (int i = 0; i < 120; i++) { m.Gpu(2.0); m.Quadro(Qpc(i * 1000.0 / 60), 4.0); }
        var l = m.Ler();
        Assert.Equal(60, l.Qps, 1);
        Assert.Equal(120, l.Quadros);
        Assert.Equal(0, l.Perdidos);
        Assert.Equal(1000.0 / 60, l.IntervaloMs, 2);
        Assert.Equal(0, l.CadenciaMs, 2);
        Assert.Equal(4.0, l.QuadroMs, 3);
        Assert.Equal(2.0, l.GpuMs, 3);
    }

    [Fact]
    public void BuracoContaOsQuadrosQueCabiamNeleESaiDaJanelaDe10s()
    {
        var m = new Medidor();
        double t = 0;
        // Ten frames land at 0…150 ms, and the for increment leaves t at 166.67 ms, so the step
        // below puts the next frame at exactly 200 ms.
        for (int i = 0; i < 10; i++, t += 1000.0 / 60) m.Quadro(Qpc(t), 3);
        t += 50 - 1000.0 / 60;                  // um intervalo de 50 ms: três períodos, dois perdidos
        m.Quadro(Qpc(t), 3);
        var l = m.Ler();
        Assert.Equal(2, l.Perdidos);
        Assert.Equal(2, l.Perdidos10s);
        Assert.Equal(50, l.PiorIntervaloMs, 1);
        Assert.Equal(50, l.IntervaloMaxMs, 1);
        Assert.True(l.CadenciaMs > 5);
        // -1 is the value expected when Gpu was never called.
        Assert.Equal(-1, l.GpuMs);

        // 660 frames at 16.67 ms cover 11 s, more than the 10 s window. The gap drops out of the
        // windowed figures (Perdidos10s, IntervaloMaxMs), while the all-time ones (Perdidos,
        // PiorIntervaloMs) keep it.
        for (int i = 0; i < 660; i++) { t += 1000.0 / 60; m.Quadro(Qpc(t), 3); }
        l = m.Ler();
        Assert.Equal(2, l.Perdidos);            // o total fica; a janela de 10 s esvaziou
        Assert.Equal(0, l.Perdidos10s);
        Assert.Equal(1000.0 / 60, l.IntervaloMaxMs, 1);
        Assert.Equal(50, l.PiorIntervaloMs, 1);

        m.Zerar();
        l = m.Ler();
        Assert.Equal(0, l.Quadros);
        Assert.Equal(0, l.Perdidos);
        Assert.Equal(0, l.PiorIntervaloMs);
    }
}
