using System.Diagnostics;
using System.Runtime.InteropServices;

namespace DorveFen.Motor;

/// <summary>
/// Ajustes do processo junto ao Windows: desliga o modo de eficiência (power
/// throttling), ajusta a prioridade, registra o thread do quadro no MMCSS, liga o
/// DPI por monitor e mantém a tela acordada.
/// </summary>
internal static class Energia
{
    public static bool EcoDesligado { get; private set; }
    public static string Prioridade { get; private set; } = "";
    public static bool Mmcss { get; private set; }

    /// <summary>Liga o DPI Aware Per-Monitor V2 antes de a janela nascer, pra ela
    /// ficar nítida e na escala nativa em qualquer monitor.</summary>
    public static void DpiPorMonitor()
    {
        // -4 is the Per-Monitor V2 awareness context. The result is ignored: the call fails if
        // awareness was already set, and the catch covers systems without this entry point.
        try { SetProcessDpiAwarenessContext(new IntPtr(-4)); } catch { }
    }

    [StructLayout(LayoutKind.Sequential)] private struct PROCESS_POWER_THROTTLING_STATE
    { public uint Version, ControlMask, StateMask; }

    public static void DesligarEco()
    {
        var s = new PROCESS_POWER_THROTTLING_STATE
        {
            Version = 1,
            ControlMask = 5, // PROCESS_POWER_THROTTLING_EXECUTION_SPEED | IGNORE_TIMER_RESOLUTION
            StateMask = 0,
        };
        // Class 4 is ProcessPowerThrottling. With both bits in ControlMask and StateMask 0, the
        // process opts out of execution-speed throttling and timer-resolution ignoring.
        // EcoDesligado records whether Windows accepted it.
        EcoDesligado = SetProcessInformation(GetCurrentProcess(), 4,
            ref s, Marshal.SizeOf<PROCESS_POWER_THROTTLING_STATE>());
    }

    /// <summary>Volta o processo pra prioridade normal, se estiver em outra.</summary>
    public static void PrioridadeNormal()
    {
        try
        {
            using var self = Process.GetCurrentProcess();
            if (self.PriorityClass != ProcessPriorityClass.Normal) self.PriorityClass = ProcessPriorityClass.Normal;
            // Reads back the class actually in effect rather than assuming the set worked.
            Prioridade = self.PriorityClass.ToString();
        }
        catch { }
    }

    /// <summary>Põe o processo em prioridade alta; se falhar, só registra a prioridade atual.</summary>
    public static void PrioridadeAlta()
    {
        try
        {
            using var self = Process.GetCurrentProcess();
            self.PriorityClass = ProcessPriorityClass.High;
            Prioridade = self.PriorityClass.ToString();
        }
        catch { try { using var self = Process.GetCurrentProcess(); Prioridade = self.PriorityClass.ToString(); } catch { } }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool SetProcessInformation(IntPtr h, int cls, ref PROCESS_POWER_THROTTLING_STATE info, int size);
    [DllImport("avrt.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr AvSetMmThreadCharacteristicsW(string task, ref uint index);
    [DllImport("avrt.dll")] static extern bool AvRevertMmThreadCharacteristics(IntPtr h);
    [DllImport("kernel32.dll")] static extern IntPtr GetCurrentProcess();
    [DllImport("user32.dll")] static extern bool SetProcessDpiAwarenessContext(IntPtr v);

    /// <summary>Prioridade máxima no thread do quadro e registro dele no MMCSS com a
    /// tarefa "Playback". Devolve o handle (zero se falhar) para SairMmcss.</summary>
    public static IntPtr ThreadDoQuadro()
    {
        // Each step fails on its own, so MMCSS registration still runs if the priority change is
        // refused.
        try { Thread.CurrentThread.Priority = ThreadPriority.Highest; } catch { }
        try
        {
            uint idx = 0;
            // MMCSS registers the calling thread, so this must run on the frame thread itself. idx
            // 0 asks for a new task index.
            var h = AvSetMmThreadCharacteristicsW("Playback", ref idx);
            Mmcss = h != IntPtr.Zero;
            return h;
        }
        catch { return IntPtr.Zero; }
    }
    public static void SairMmcss(IntPtr h) { if (h != IntPtr.Zero) try { AvRevertMmThreadCharacteristics(h); } catch { } }

    /// <summary>Mantém o sistema e o display acordados enquanto a saída do LED roda;
    /// false devolve ao normal.</summary>
    public static void TelaAcordada(bool on)
        => SetThreadExecutionState((uint)(on ? 0x80000000 | 0x02 | 0x01 : 0x80000000));
    /// <summary>
    /// TelaAcordada passes ES_CONTINUOUS with ES_DISPLAY_REQUIRED and ES_SYSTEM_REQUIRED;
    /// ES_CONTINUOUS alone clears them. The state belongs to the calling thread.
    /// </summary>
    [DllImport("kernel32.dll")] static extern uint SetThreadExecutionState(uint f);
}
