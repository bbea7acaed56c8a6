/*
 * Reads and changes the Windows monitor setup for the page through user32. List walks the GDI
 * display devices attached to the desktop and takes position and mode from EnumDisplaySettingsEx.
 * Where the display configuration API knows the same GDI name, List prefers its EDID name, exact
 * refresh rate and signal size from Caminhos. Extend, Mode, Hdr and Primary each make one change,
 * log the raw Windows result through MainForm.Log and return an anonymous object with ok plus an
 * error or a code. Request fields go through Str and Int, which turn missing or mistyped values
 * into an empty string or 0.
 */
using System.Runtime.InteropServices;
using System.Text.Json;

namespace DorveFen;

/// <summary>
/// Os monitores do Windows para a página: lista (nome GDI "\\.\DISPLAYn", o mesmo id de monitor do
/// motor; nome do EDID, posição, Hz, principal, tamanho do sinal) e as trocas da tela de
/// configurações: estender, modo (resolução e Hz), HDR e monitor principal.
/// </summary>
static class Displays
{
    public static object List()
    {
        // Queried once per listing; monitors missing from it still appear, with the GDI name, the
        // mode's Hz and a signal size of 0.
        var caminhos = Caminhos();
        var lista = new List<object>();
        var dd = new DISPLAY_DEVICE { cb = Marshal.SizeOf<DISPLAY_DEVICE>() };
        // The struct is rebuilt at each step so that cb is set and no strings from the previous
        // device remain; the loop ends when index i returns false.
        for (uint i = 0; EnumDisplayDevices(null, i, ref dd, 0); i++, dd = new DISPLAY_DEVICE { cb = Marshal.SizeOf<DISPLAY_DEVICE>() })
        {
            // Devices not attached to the desktop are skipped.
            if ((dd.StateFlags & DISPLAY_DEVICE_ATTACHED_TO_DESKTOP) == 0) continue;
            var dm = Modo(dd.DeviceName);
            // Attached devices whose current mode can't be read are skipped as well.
            if (dm == null) continue;
            caminhos.TryGetValue(dd.DeviceName, out var c);
            // An empty or missing EDID name falls back to the adapter's monitor description.
            var nome = c?.Nome is { Length: > 0 } n ? n : NomeDoMonitor(dd.DeviceName);
            lista.Add(new
            {
                gdi = dd.DeviceName, name = nome,
                x = dm.Value.dmPositionX, y = dm.Value.dmPositionY, w = (int)dm.Value.dmPelsWidth, h = (int)dm.Value.dmPelsHeight,
                hz = c is { Hz: > 0 } ? Math.Round(c.Hz, 2) : dm.Value.dmDisplayFrequency,
                primary = (dd.StateFlags & DISPLAY_DEVICE_PRIMARY_DEVICE) != 0,
                signalW = c?.SinalW ?? 0, signalH = c?.SinalH ?? 0,
            });
        }
        // ok is always true; an empty list means no attached monitor answered.
        return new { ok = true, displays = lista };
    }

    /// <summary>Estende a área de trabalho por todos os monitores ligados.</summary>
    public static object Extend()
    {
        // No path or mode arrays are passed: the extend topology flag with apply lets Windows
        // build the layout, and r is a Win32 error code where 0 means success.
        var r = SetDisplayConfig(0, 0, 0, 0, SDC_APPLY | SDC_TOPOLOGY_EXTEND);
        MainForm.Log("displays: estender → " + r);
        // Failures come back as "win32_" followed by the decimal code.
        return r == 0 ? new { ok = true } : new { ok = false, erro = "win32_" + r };
    }

    /// <summary>{gdi, w, h, hz}: resolução e frequência de um monitor.</summary>
    public static object Mode(JsonElement d)
    {
        // A missing or non-string gdi becomes "", which Modo turns into null and therefore the
        // monitor error.
        var gdi = Str(d, "gdi");
        if (Modo(gdi) is not { } dm) return new { ok = false, erro = "monitor" };
        // Int truncates fractional numbers, so an hz of 59.94 is requested as 59.
        int w = Int(d, "w"), h = Int(d, "h"), hz = Int(d, "hz");
        // Starts from the current mode, so only the fields flagged in dmFields are applied and
        // everything else stays as it is.
        dm.dmPelsWidth = (uint)w; dm.dmPelsHeight = (uint)h;
        dm.dmFields = DM_PELSWIDTH | DM_PELSHEIGHT;
        // An hz of 0 or less leaves the refresh rate untouched and out of dmFields.
        if (hz > 0) { dm.dmDisplayFrequency = (uint)hz; dm.dmFields |= DM_DISPLAYFREQUENCY; }
        // Saved to the registry and applied at once; a restart result still counts as ok, with
        // reiniciar=true.
        var r = ChangeDisplaySettingsEx(gdi, ref dm, 0, CDS_UPDATEREGISTRY, 0);
        MainForm.Log($"displays: {gdi} {w}×{h}@{hz} → {r}");
        return new { ok = r == DISP_CHANGE_SUCCESSFUL || r == DISP_CHANGE_RESTART, reiniciar = r == DISP_CHANGE_RESTART, codigo = r };
    }

    /// <summary>{gdi, on}: liga ou desliga o HDR (cor avançada) de um monitor.</summary>
    public static object Hdr(JsonElement d)
    {
        var gdi = Str(d, "gdi");
        // HDR goes through the display configuration API, so the monitor must be an active path
        // under this GDI name, which supplies the target adapter and target id.
        if (!Caminhos().TryGetValue(gdi, out var c)) return new { ok = false, erro = "monitor" };
        // Anything but a JSON true means off, including a missing field or the string "true".
        var on = d.ValueKind == JsonValueKind.Object && d.TryGetProperty("on", out var o) && o.ValueKind == JsonValueKind.True;
        // 24 bytes: the 20-byte header written by Cabecalho plus one 32-bit field at offset 20
        // holding the on/off value.
        var buf = Marshal.AllocHGlobal(24);
        try
        {
            Cabecalho(buf, DISPLAYCONFIG_DEVICE_INFO_SET_ADVANCED_COLOR_STATE, 24, c.AdaptadorBaixo, c.AdaptadorAlto, c.Alvo);
            // Writes 1 or 0 into the whole 32-bit field.
            Marshal.WriteInt32(buf, 20, on ? 1 : 0);
            var r = DisplayConfigSetDeviceInfo(buf);
            MainForm.Log($"displays: HDR {gdi} {(on ? "ligado" : "desligado")} → {r}");
            return r == 0 ? new { ok = true, hdr = on } : new { ok = false, erro = "win32_" + r };
        }
        finally { Marshal.FreeHGlobal(buf); }
    }

    /// <summary>{gdi}: torna o monitor o principal (ele vai para 0,0 e os outros andam junto).</summary>
    public static object Primary(JsonElement d)
    {
        var gdi = Str(d, "gdi");
        if (Modo(gdi) is not { } alvo) return new { ok = false, erro = "monitor" };
        // Subtracting the chosen monitor's offset from every monitor moves it to 0,0 and keeps the
        // others where they were relative to it. For example, a target at 1920,0 moves a monitor
        // at 0,0 to -1920,0.
        int dx = alvo.dmPositionX, dy = alvo.dmPositionY;
        var dd = new DISPLAY_DEVICE { cb = Marshal.SizeOf<DISPLAY_DEVICE>() };
        for (uint i = 0; EnumDisplayDevices(null, i, ref dd, 0); i++, dd = new DISPLAY_DEVICE { cb = Marshal.SizeOf<DISPLAY_DEVICE>() })
        {
            // Same attached-and-readable filter as List; the new primary passes through the loop
            // too and is moved to 0,0.
            if ((dd.StateFlags & DISPLAY_DEVICE_ATTACHED_TO_DESKTOP) == 0 || Modo(dd.DeviceName) is not { } dm) continue;
            var principal = string.Equals(dd.DeviceName, gdi, StringComparison.OrdinalIgnoreCase);
            dm.dmPositionX -= dx; dm.dmPositionY -= dy;
            // Only the position is applied; resolution and rate stay as they are.
            dm.dmFields = DM_POSITION;
            // Tudo vai ao registro sem aplicar; a chamada final aplica de uma vez.
            var r = ChangeDisplaySettingsEx(dd.DeviceName, ref dm, 0, CDS_UPDATEREGISTRY | CDS_NORESET | (principal ? CDS_SET_PRIMARY : 0), 0);
            // A failure returns at once; the monitors before it are already staged in the registry
            // but are not applied by the final call.
            if (r != DISP_CHANGE_SUCCESSFUL) return new { ok = false, erro = "monitor", codigo = r, gdi = dd.DeviceName };
        }
        // A null device and a null mode apply everything staged with CDS_NORESET.
        var fim = ChangeDisplaySettingsEx(null, 0, 0, 0, 0);
        MainForm.Log($"displays: principal {gdi} → {fim}");
        return new { ok = fim == DISP_CHANGE_SUCCESSFUL, codigo = fim };
    }

    /// <summary>
    /// Any shape other than an object with a string value gives "", never null.
    /// </summary>
    static string Str(JsonElement d, string k) => d.ValueKind == JsonValueKind.Object && d.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    /// <summary>
    /// Numbers are read as double and truncated toward zero; missing or non-numeric values give 0.
    /// </summary>
    static int Int(JsonElement d, string k) => d.ValueKind == JsonValueKind.Object && d.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? (int)v.GetDouble() : 0;

    /// <summary>O modo atual de um monitor (null se não está ligado).</summary>
    static DEVMODE? Modo(string gdi)
    {
        // Empty names return null without calling Windows, which is how a missing gdi turns into
        // the monitor error.
        if (string.IsNullOrEmpty(gdi)) return null;
        // dmSize must be set before the call, which asks for the current settings rather than a
        // listed mode.
        var dm = new DEVMODE { dmSize = (ushort)Marshal.SizeOf<DEVMODE>() };
        return EnumDisplaySettingsEx(gdi, ENUM_CURRENT_SETTINGS, ref dm, 0) ? dm : null;
    }

    /// <summary>O nome do monitor pelo EnumDisplayDevices do adaptador (quando o EDID não veio).</summary>
    static string NomeDoMonitor(string gdi)
    {
        var m = new DISPLAY_DEVICE { cb = Marshal.SizeOf<DISPLAY_DEVICE>() };
        // Index 0 in the adapter's own device list is its first monitor; on failure the name is
        // empty.
        return EnumDisplayDevices(gdi, 0, ref m, 0) ? m.DeviceString : "";
    }

    /// <summary>
    /// AdaptadorBaixo and AdaptadorAlto are the low and high halves of the target adapter's LUID,
    /// and Alvo is the target id. Hz and the signal size are 0 when the path has no target mode.
    /// </summary>
    sealed record Caminho(uint AdaptadorBaixo, int AdaptadorAlto, uint Alvo, string Nome, double Hz, int SinalW, int SinalH);

    /// <summary>Os caminhos ativos do Windows (QueryDisplayConfig), pelo nome GDI da origem: o alvo,
    /// nome do EDID, Hz exato e tamanho do sinal.</summary>
    static Dictionary<string, Caminho> Caminhos()
    {
        var r = new Dictionary<string, Caminho>(StringComparer.OrdinalIgnoreCase);
        // Any failure returns an empty dictionary, so List falls back to GDI data and Hdr reports
        // the monitor error.
        if (GetDisplayConfigBufferSizes(QDC_ONLY_ACTIVE_PATHS, out var np, out var nm) != 0) return r;
        var caminhos = new PATH_INFO[np];
        var modos = new MODE_INFO[nm];
        // np and nm are passed by reference and hold the counts actually filled in after the call.
        if (QueryDisplayConfig(QDC_ONLY_ACTIVE_PATHS, ref np, caminhos, ref nm, modos, 0) != 0) return r;
        // One buffer serves both requests; each Cabecalho zeroes and sizes only the part its
        // packet uses.
        var buf = Marshal.AllocHGlobal(420);
        try
        {
            for (var i = 0; i < np; i++)
            {
                var p = caminhos[i];
                // The source name packet returns the GDI name as a wide string after the 20-byte
                // header, and that name becomes the dictionary key.
                Cabecalho(buf, DISPLAYCONFIG_DEVICE_INFO_GET_SOURCE_NAME, 84, p.OrigemAdaptadorBaixo, p.OrigemAdaptadorAlto, p.OrigemId);
                if (DisplayConfigGetDeviceInfo(buf) != 0) continue;
                // A failed source lookup leaves the buffer's earlier contents, but that path was
                // already skipped by the continue above.
                var gdi = Marshal.PtrToStringUni(buf + 20) ?? "";
                Cabecalho(buf, DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_NAME, 420, p.AlvoAdaptadorBaixo, p.AlvoAdaptadorAlto, p.AlvoId);
                // The monitor's name starts 36 bytes in; a failed request leaves the name empty
                // instead of dropping the path.
                var nome = DisplayConfigGetDeviceInfo(buf) == 0 ? Marshal.PtrToStringUni(buf + 36) ?? "" : "";
                double hz = 0; int sw = 0, sh = 0;
                // AlvoModo indexes the mode array and is used only when it is in range and points
                // to a target-type mode.
                if (p.AlvoModo < nm && modos[p.AlvoModo].Tipo == DISPLAYCONFIG_MODE_INFO_TYPE_TARGET)
                {
                    var m = modos[p.AlvoModo];
                    // Refresh is a fraction: 59940/1000 gives 59.94, which List rounds to two
                    // places. A zero denominator leaves 0.
                    if (m.VSyncDen != 0) hz = (double)m.VSyncNum / m.VSyncDen;
                    sw = (int)m.AtivoCx; sh = (int)m.AtivoCy;
                }
                // Keys are case-insensitive, and a later path with the same GDI name overwrites
                // the earlier one.
                r[gdi] = new Caminho(p.AlvoAdaptadorBaixo, p.AlvoAdaptadorAlto, p.AlvoId, nome, hz, sw, sh);
            }
        }
        finally { Marshal.FreeHGlobal(buf); }
        return r;
    }

    /// <summary>DISPLAYCONFIG_DEVICE_INFO_HEADER: tipo, tamanho, LUID do adaptador e id.</summary>
    static void Cabecalho(nint b, int tipo, int tam, uint adapBaixo, int adapAlto, uint id)
    {
        // Zeroes tam bytes in 4-byte steps, then writes type, size, the two LUID halves and the id
        // at offsets 0, 4, 8, 12 and 16.
        for (var i = 0; i < tam; i += 4) Marshal.WriteInt32(b, i, 0);
        Marshal.WriteInt32(b, 0, tipo); Marshal.WriteInt32(b, 4, tam);
        Marshal.WriteInt32(b, 8, (int)adapBaixo); Marshal.WriteInt32(b, 12, adapAlto); Marshal.WriteInt32(b, 16, (int)id);
    }

    const uint DISPLAY_DEVICE_ATTACHED_TO_DESKTOP = 0x1, DISPLAY_DEVICE_PRIMARY_DEVICE = 0x4;
    const int ENUM_CURRENT_SETTINGS = -1;
    /// <summary>
    /// dmFields bits: ChangeDisplaySettingsEx takes from DEVMODE only the fields flagged here.
    /// </summary>
    const uint DM_POSITION = 0x20, DM_PELSWIDTH = 0x80000, DM_PELSHEIGHT = 0x100000, DM_DISPLAYFREQUENCY = 0x400000;
    /// <summary>
    /// CDS_NORESET stores a change without applying it, which pairs with the final null call in
    /// Primary.
    /// </summary>
    const uint CDS_UPDATEREGISTRY = 0x1, CDS_SET_PRIMARY = 0x10, CDS_NORESET = 0x10000000;
    const int DISP_CHANGE_SUCCESSFUL = 0, DISP_CHANGE_RESTART = 1;
    const uint QDC_ONLY_ACTIVE_PATHS = 0x2, SDC_TOPOLOGY_EXTEND = 0x4, SDC_APPLY = 0x80;
    const int DISPLAYCONFIG_MODE_INFO_TYPE_TARGET = 2;
    const int DISPLAYCONFIG_DEVICE_INFO_GET_SOURCE_NAME = 1, DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_NAME = 2,
              DISPLAYCONFIG_DEVICE_INFO_SET_ADVANCED_COLOR_STATE = 10;

    /// <summary>
    /// Unicode layout with fixed-size inline strings; cb must equal its marshalled size before each
    /// EnumDisplayDevices call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct DISPLAY_DEVICE
    {
        public int cb;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
        public uint StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
    }

    /// <summary>
    /// The union after dmFields is declared in its display form (position, orientation, fixed
    /// output), which is the form List and Primary read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct DEVMODE
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
        public ushort dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
        public uint dmFields;
        public int dmPositionX, dmPositionY;
        public uint dmDisplayOrientation, dmDisplayFixedOutput;
        public short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
        public ushort dmLogPixels;
        public uint dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
        public uint dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
    }

    /// <summary>DISPLAYCONFIG_PATH_INFO (72 bytes): só os campos lidos aqui.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 72)]
    struct PATH_INFO
    {
        /// <summary>
        /// Source adapter LUID and source id come first; the target fields start at offset 20.
        /// </summary>
        [FieldOffset(0)] public uint OrigemAdaptadorBaixo;
        [FieldOffset(4)] public int OrigemAdaptadorAlto;
        [FieldOffset(8)] public uint OrigemId;
        [FieldOffset(20)] public uint AlvoAdaptadorBaixo;
        [FieldOffset(24)] public int AlvoAdaptadorAlto;
        [FieldOffset(28)] public uint AlvoId;
        /// <summary>
        /// Index into the mode array filled by QueryDisplayConfig.
        /// </summary>
        [FieldOffset(32)] public uint AlvoModo;
    }

    /// <summary>DISPLAYCONFIG_MODE_INFO (64 bytes): o modo de alvo (sinal de vídeo).</summary>
    [StructLayout(LayoutKind.Explicit, Size = 64)]
    struct MODE_INFO
    {
        /// <summary>
        /// Mode type; the fields below are read only when it marks a target mode.
        /// </summary>
        [FieldOffset(0)] public int Tipo;
        /// <summary>
        /// Vertical sync rate as numerator and denominator, followed by the active signal width and
        /// height.
        /// </summary>
        [FieldOffset(32)] public uint VSyncNum;
        [FieldOffset(36)] public uint VSyncDen;
        [FieldOffset(40)] public uint AtivoCx;
        [FieldOffset(44)] public uint AtivoCy;
    }

    /// <summary>
    /// A null dispositivo enumerates adapters; a GDI name enumerates that adapter's monitors.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern bool EnumDisplayDevices(string? dispositivo, uint i, ref DISPLAY_DEVICE dd, uint flags);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern bool EnumDisplaySettingsEx(string dispositivo, int modo, ref DEVMODE dm, uint flags);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int ChangeDisplaySettingsEx(string dispositivo, ref DEVMODE dm, nint hwnd, uint flags, nint l);
    /// <summary>
    /// Raw-pointer overload so that Primary can pass a null device and a null mode for the apply
    /// step.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int ChangeDisplaySettingsEx(string? dispositivo, nint dm, nint hwnd, uint flags, nint l);
    [DllImport("user32.dll")] static extern int GetDisplayConfigBufferSizes(uint flags, out uint caminhos, out uint modos);
    /// <summary>
    /// The [Out] arrays are copied back after the call.
    /// </summary>
    [DllImport("user32.dll")] static extern int QueryDisplayConfig(uint flags, ref uint nc, [Out] PATH_INFO[] c, ref uint nm, [Out] MODE_INFO[] m, nint topologia);
    [DllImport("user32.dll")] static extern int DisplayConfigGetDeviceInfo(nint pacote);
    [DllImport("user32.dll")] static extern int DisplayConfigSetDeviceInfo(nint pacote);
    [DllImport("user32.dll")] static extern int SetDisplayConfig(uint nc, nint c, uint nm, nint m, uint flags);
}
