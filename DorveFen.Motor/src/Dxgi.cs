using System.Globalization;
using System.Runtime.InteropServices;
using Vortice.DXGI;

namespace DorveFen.Motor;

/// <summary>Uma placa de vídeo: a posição dela na lista, o nome, a memória própria (MB) e o LUID
/// (parte alta e parte baixa, 8 dígitos hex cada, como a captura escreve).</summary>
public sealed record PlacaInfo(int Indice, string Nome, long VramMB, string Luid);

/// <summary>Um monitor ligado à área de trabalho: o nome GDI (\\.\DISPLAYn) em Id, a posição e o
/// tamanho na área de trabalho, o Hz, e a placa em que ele está (no mesmo índice das placas).</summary>
public sealed record MonitorInfo(string Id, string Nome, int X, int Y, int W, int H, int Hz, string Gpu, int GpuIndice, bool Principal);

/// <summary>Placas e monitores pelo DXGI. As placas de software (o renderizador básico) ficam fora:
/// a lista, os índices e <see cref="Adaptador"/> seguem a mesma ordem.</summary>
internal static class Dxgi
{
    public static List<PlacaInfo> Placas()
    {
        var l = new List<PlacaInfo>();
        using var f = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
        foreach (var a in Adaptadores(f))
            using (a)
            {
                var d = a.Description1;
                l.Add(new PlacaInfo(l.Count, d.Description.Trim(), (long)((ulong)d.DedicatedVideoMemory / (1024 * 1024)),
                    $"{d.Luid.HighPart:x8}{d.Luid.LowPart:x8}"));
            }
        return l;
    }

    /// <summary>A placa que o motor usa sem pedido: a de mais memória própria (a dedicada, num
    /// notebook com duas); no empate, a primeira. -1 sem placa.</summary>
    public static int PlacaPadrao(IReadOnlyList<PlacaInfo> placas)
    {
        int m = -1;
        for (int i = 0; i < placas.Count; i++)
            if (m < 0 || placas[i].VramMB > placas[m].VramMB) m = i;
        return m;
    }

    /// <summary>Acha a placa pedida: vazio = a padrão; depois o LUID (o que o app guarda), o índice
    /// e o nome. -1 quando nenhuma confere.</summary>
    public static int AcharPlaca(IReadOnlyList<PlacaInfo> placas, string pedida)
    {
        pedida = (pedida ?? "").Trim();
        if (pedida == "") return PlacaPadrao(placas);
        for (int i = 0; i < placas.Count; i++)
            if (string.Equals(placas[i].Luid, pedida, StringComparison.OrdinalIgnoreCase)) return i;
        if (int.TryParse(pedida, NumberStyles.Integer, CultureInfo.InvariantCulture, out int k))
            return k >= 0 && k < placas.Count ? k : -1;
        for (int i = 0; i < placas.Count; i++)
            if (string.Equals(placas[i].Nome, pedida, StringComparison.OrdinalIgnoreCase)) return i;
        return -1;
    }

    /// <summary>O adaptador da placa <paramref name="indice"/> de <see cref="Placas"/>; quem recebe solta.</summary>
    public static IDXGIAdapter1? Adaptador(IDXGIFactory2 f, int indice)
    {
        IDXGIAdapter1? achado = null;
        int i = 0;
        foreach (var a in Adaptadores(f))
        {
            if (i++ == indice && achado == null) achado = a;
            else a.Dispose();
        }
        return achado;
    }

    public static List<MonitorInfo> Monitores()
    {
        var l = new List<MonitorInfo>();
        using var f = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
        int gi = 0;
        foreach (var a in Adaptadores(f))
            using (a)
            {
                string gpu = a.Description1.Description.Trim();
                for (uint j = 0; a.EnumOutputs(j, out var saida).Success; j++)
                    using (saida)
                    {
                        var d = saida.Description;
                        if (!d.AttachedToDesktop) continue;
                        var r = d.DesktopCoordinates;
                        // The primary monitor is the one at the origin of the desktop.
                        l.Add(new MonitorInfo(d.DeviceName, NomeMonitor(d.DeviceName), r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top,
                            HzInteiro(d.DeviceName), gpu, gi, r.Left == 0 && r.Top == 0));
                    }
                gi++;
            }
        return l;
    }

    /// <summary>O Hz exato do monitor (59,94 e não 59): o modo da saída com o tamanho da área de
    /// trabalho e a taxa mais perto da que o Windows informa. 0 sem o monitor.</summary>
    public static double Hz(string monitor)
    {
        int hz = HzInteiro(monitor);
        using var f = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
        foreach (var a in Adaptadores(f))
            using (a)
                for (uint j = 0; a.EnumOutputs(j, out var saida).Success; j++)
                    using (saida)
                    {
                        var d = saida.Description;
                        if (!string.Equals(d.DeviceName, monitor, StringComparison.OrdinalIgnoreCase)) continue;
                        var r = d.DesktopCoordinates;
                        var modos = saida.GetDisplayModeList(Format.B8G8R8A8_UNorm, 0);
                        double melhor = hz;
                        foreach (var m in modos)
                        {
                            if (m.Width != r.Right - r.Left || m.Height != r.Bottom - r.Top || m.RefreshRate.Denominator == 0) continue;
                            double t = m.RefreshRate.Numerator / (double)m.RefreshRate.Denominator;
                            // Windows reports 59.94 Hz as 59, so the nearest mode within 1 Hz wins.
                            if (hz > 0 && Math.Abs(t - hz) < 1 && (melhor == hz || Math.Abs(t - hz) < Math.Abs(melhor - hz))) melhor = t;
                        }
                        return Math.Round(melhor, 3);
                    }
        return hz;
    }

    /// <summary>As placas de hardware, na ordem do DXGI; quem recebe solta cada uma.</summary>
    static IEnumerable<IDXGIAdapter1> Adaptadores(IDXGIFactory1 f)
    {
        for (uint i = 0; f.EnumAdapters1(i, out IDXGIAdapter1 a).Success; i++)
        {
            if ((a.Description1.Flags & AdapterFlags.Software) != 0) { a.Dispose(); continue; }
            yield return a;
        }
    }

    // ---- user32: nome do monitor e Hz do modo atual ----

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct DISPLAY_DEVICEW
    {
        public int cb;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
        public int StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct DEVMODEW
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
        public short dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
        public int dmFields;
        public int dmPositionX, dmPositionY, dmDisplayOrientation, dmDisplayFixedOutput;
        public short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
        public short dmLogPixels;
        public int dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
        public int dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern bool EnumDisplayDevicesW(string? dispositivo, uint n, ref DISPLAY_DEVICEW dd, uint flags);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern bool EnumDisplaySettingsW(string dispositivo, int modo, ref DEVMODEW dm);

    /// <summary>O nome do monitor ligado à saída (o primeiro), ou o próprio nome GDI.</summary>
    static string NomeMonitor(string gdi)
    {
        var dd = new DISPLAY_DEVICEW { cb = Marshal.SizeOf<DISPLAY_DEVICEW>() };
        return EnumDisplayDevicesW(gdi, 0, ref dd, 0) && !string.IsNullOrWhiteSpace(dd.DeviceString) ? dd.DeviceString.Trim() : gdi;
    }

    /// <summary>O Hz do modo atual do monitor (ENUM_CURRENT_SETTINGS), 0 sem ele.</summary>
    static int HzInteiro(string gdi)
    {
        var dm = new DEVMODEW { dmSize = (short)Marshal.SizeOf<DEVMODEW>() };
        return EnumDisplaySettingsW(gdi, -1, ref dm) ? dm.dmDisplayFrequency : 0;
    }
}
