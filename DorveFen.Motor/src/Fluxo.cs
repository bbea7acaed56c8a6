using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace DorveFen.Motor;

// Uma placa de saída do mixer: a thread que entrega ao dispositivo, os leitores das saídas que tocam nela e os
// números que o estado mostra. Cada placa abre com uma chave (SaidaCfg.ChavePlaca); mudou a chave, é outro fluxo.
public abstract class Fluxo : IDisposable
{
    protected readonly Mixer mixer;
    public string DispId = "", Modo = "", Nome = "", Codigo = "", Erro = "", Estado = "abrindo", FormatoNome = "";
    public double BufferMs, LatenciaMs, CpuMs, OcupadoMs;
    public int Canais, Taxa;
    public long Subexecucoes, Ciclos, Underruns, CiclosCpu;
    public volatile bool Abandonado;
    public bool ThreadViva => th?.IsAlive == true;
    /// <summary>Chamado pela thread da placa quando ela cai depois de aberta.</summary>
    public Action<Fluxo>? Caiu;
    protected volatile bool parar;
    protected Thread? th;
    protected volatile LeitorSaida[] leitores = Array.Empty<LeitorSaida>();

    protected Fluxo(Mixer m) => mixer = m;

    /// <summary>As saídas do mixer que tocam nesta placa (trocadas inteiras pelo AudioMotor).</summary>
    public LeitorSaida[] Leitores { get => leitores; set => leitores = value; }

    /// <summary>
    /// Enche <paramref name="frames"/> quadros intercalados da placa: zera e soma cada saída lida no prazo
    /// (ticks do Stopwatch em que o primeiro quadro toca), já nos canais da placa.
    /// </summary>
    protected void Montar(double prazo, int frames, float[] buf)
    {
        Array.Clear(buf, 0, frames * Canais);
        foreach (var l in leitores) l.Ler(prazo, frames, buf, Canais, Taxa);
    }

    /// <summary>Tempo de CPU (kernel + usuário) da thread que chama, em ms.</summary>
    protected static double CpuDaThreadMs() => GetThreadTimes(GetCurrentThread(), out _, out _, out var k, out var u) ? (k + u) / 10_000.0 : 0;
    /// <summary>Ciclos de CPU da thread que chama.</summary>
    protected static long CiclosThread() => QueryThreadCycleTime(GetCurrentThread(), out var c) ? (long)c : 0;
    /// <summary>Solta um objeto COM (nulo ou gerenciado passam).</summary>
    protected static void Soltar(object? o)
    {
        if (o != null && Marshal.IsComObject(o)) Marshal.ReleaseComObject(o);
    }

    public virtual void Dispose()
    {
        parar = true;
        if (th != null && th != Thread.CurrentThread) th.Join(1000);
    }

    [DllImport("kernel32.dll")] private static extern IntPtr GetCurrentThread();
    [DllImport("kernel32.dll")] private static extern bool GetThreadTimes(IntPtr h, out long criacao, out long saida, out long kernel, out long usuario);
    [DllImport("kernel32.dll")] private static extern bool QueryThreadCycleTime(IntPtr h, out ulong ciclos);
}

// Saída "nulo": sem placa. Uma thread lê o anel no ritmo do relógio, um buffer por vez, como uma placa que
// começa com o buffer cheio de silêncio; as faltas contam igual.
public sealed class FluxoNulo : Fluxo
{
    public FluxoNulo(Mixer m, int bufferMs) : base(m)
    {
        DispId = Nome = Modo = FormatoNome = "nulo";
        BufferMs = bufferMs; Canais = 2; Taxa = Mixer.Taxa; Estado = "ok";
        th = new Thread(Rodar) { IsBackground = true, Name = "áudio: nulo", Priority = ThreadPriority.AboveNormal };
        th.Start();
    }

    private void Rodar()
    {
        int frames = (int)(BufferMs * Taxa / 1000);
        var buf = new float[frames * Canais];
        double freq = Stopwatch.Frequency, passo = frames * freq / Taxa, prazo = Stopwatch.GetTimestamp() + passo;
        while (!parar)
        {
            // Dorme até o trecho começar a tocar e lê o seguinte.
            int ms = (int)((prazo - Stopwatch.GetTimestamp()) * 1000 / freq);
            if (ms > 0) Thread.Sleep(ms);
            if (parar) break;
            var t0 = Stopwatch.GetTimestamp();
            Montar(prazo, frames, buf);
            prazo += passo;
            Ciclos++;
            OcupadoMs += (Stopwatch.GetTimestamp() - t0) * 1000.0 / freq;
        }
        Estado = "fechada";
    }
}
