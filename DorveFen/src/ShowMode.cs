using System.Runtime.InteropServices;

namespace DorveFen;

/// <summary>
/// Modo apresentação: durante o show o Windows não apaga a tela nem dorme. Um pedido de energia
/// do processo (PowerSetRequest) vale de qualquer thread e some quando o processo sai; Off o
/// retira antes e pode ser chamado de novo sem efeito.
/// </summary>
static class ShowMode
{
    static readonly object lk = new();
    static nint pedido;
    static bool ligado;

    public static object Status()
    {
        lock (lk) return new { ok = true, on = ligado };
    }

    public static object Set(bool on)
    {
        lock (lk)
        {
            if (!on) { Desligar(); return new { ok = true, on = false }; }
            if (!ligado)
            {
                var razao = new REASON_CONTEXT { Version = 0, Flags = POWER_REQUEST_CONTEXT_SIMPLE_STRING, Texto = "DorveFen: modo apresentação (show no ar)" };
                var h = PowerCreateRequest(ref razao);
                if (h == 0 || h == -1) return new { ok = false, on = false, erro = "win32_" + Marshal.GetLastPInvokeError() };
                // Tela e sistema acordados: sem um dos dois, o Windows apaga o monitor ou suspende.
                if (!PowerSetRequest(h, PowerRequestDisplayRequired) || !PowerSetRequest(h, PowerRequestSystemRequired))
                {
                    var erro = Marshal.GetLastPInvokeError();
                    PowerClearRequest(h, PowerRequestDisplayRequired);
                    CloseHandle(h);
                    return new { ok = false, on = false, erro = "win32_" + erro };
                }
                pedido = h; ligado = true;
                MainForm.Log("modo apresentação ligado: tela e sistema acordados");
            }
            return new { ok = true, on = true };
        }
    }

    /// <summary>Desliga (saída do app e ProcessExit): sem pedido ativo, não faz nada.</summary>
    public static void Off()
    {
        lock (lk) Desligar();
    }

    static void Desligar()
    {
        if (!ligado) return;
        ligado = false;
        var h = pedido; pedido = 0;
        try
        {
            PowerClearRequest(h, PowerRequestDisplayRequired);
            PowerClearRequest(h, PowerRequestSystemRequired);
            CloseHandle(h);
        }
        catch { }
    }

    const uint POWER_REQUEST_CONTEXT_SIMPLE_STRING = 0x1;
    const int PowerRequestDisplayRequired = 0, PowerRequestSystemRequired = 1;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct REASON_CONTEXT
    {
        public uint Version;
        public uint Flags;
        [MarshalAs(UnmanagedType.LPWStr)] public string Texto;
    }

    [DllImport("kernel32.dll", SetLastError = true)] static extern nint PowerCreateRequest(ref REASON_CONTEXT c);
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool PowerSetRequest(nint h, int tipo);
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool PowerClearRequest(nint h, int tipo);
    [DllImport("kernel32.dll")] static extern bool CloseHandle(nint h);
}
