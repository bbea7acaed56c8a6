using System.Diagnostics;
using System.Runtime.InteropServices;

namespace DorveFen.Motor;

/// <summary>
/// O relógio da thread do quadro: um tique a cada <see cref="PeriodoMs"/>, na mesma fase.
/// Dorme num temporizador de espera de alta resolução até perto do tique e termina girando.
/// Chegou atrasado um período inteiro ou mais: os tiques que passaram contam em <see cref="Pulados"/>
/// e o relógio segue na fase, sem correr atrás.
/// </summary>
internal sealed class Relogio
{
    /// <summary>Período do conteúdo: 60 quadros por segundo.</summary>
    public const double PeriodoMs = 1000.0 / 60.0;

    public long Pulados;
    /// <summary>O Windows deu o temporizador de alta resolução.</summary>
    public bool AltaResolucao { get; private set; }

    nint timer;
    bool tentou;
    long proximo;

    /// <summary>Recomeça a fase: o próximo tique é agora.</summary>
    public void Reiniciar() => proximo = 0;

    public void Esperar()
    {
        long agora = Stopwatch.GetTimestamp();
        long per = (long)(PeriodoMs * Stopwatch.Frequency / 1000.0);
        if (proximo == 0) { proximo = agora; return; }
        proximo += per;
        if (agora - proximo >= per)
        {
            long n = (agora - proximo) / per;
            Pulados += n;
            proximo += n * per;
        }
        long falta = proximo - agora;
        if (falta <= 0) return;
        if (!tentou) Criar();
        // The timer takes the bulk of the wait and the spin the last stretch: 1 ms with the
        // high-resolution timer, 2 ms with the ordinary one.
        double ms = falta * 1000.0 / Stopwatch.Frequency - (AltaResolucao ? 1.0 : 2.0);
        if (ms > 0)
        {
            if (timer != 0)
            {
                // A negative due time is relative, in 100 ns units.
                long due = -(long)(ms * 10_000);
                if (SetWaitableTimerEx(timer, ref due, 0, 0, 0, 0, 0)) WaitForSingleObject(timer, 0xFFFFFFFF);
            }
            else Thread.Sleep((int)ms);
        }
        while (Stopwatch.GetTimestamp() < proximo) Thread.SpinWait(20);
    }

    void Criar()
    {
        tentou = true;
        // CREATE_WAITABLE_TIMER_HIGH_RESOLUTION (2) exists from Windows 10 1803; older systems
        // refuse it and get the ordinary timer.
        timer = CreateWaitableTimerExW(0, null, 2, TIMER_ALL_ACCESS);
        AltaResolucao = timer != 0;
        if (timer == 0) timer = CreateWaitableTimerExW(0, null, 0, TIMER_ALL_ACCESS);
    }

    const uint TIMER_ALL_ACCESS = 0x1F0003;
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern nint CreateWaitableTimerExW(nint atributos, string? nome, uint flags, uint acesso);
    [DllImport("kernel32.dll")]
    static extern bool SetWaitableTimerEx(nint h, ref long due, int periodo, nint rotina, nint arg, nint contexto, uint tolerancia);
    [DllImport("kernel32.dll")]
    static extern uint WaitForSingleObject(nint h, uint ms);
}
