using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Microsoft.Win32;
using Vortice.DXGI;

namespace DorveFen.Motor;

/// <summary>
/// O inventário da máquina para o relatório e o soak: fabricante, modelo, CPU, a placa de vídeo e o
/// driver dela, placas e monitores, o Hz da tela da saída e a energia (tomada, plano e modo de
/// energia do Windows). <see cref="AvisosShow"/> diz o que, nesses dados, atrapalha um show.
/// Cada leitura falha sozinha: o campo fica de fora.
/// </summary>
internal static class MaquinaInfo
{
    const string PlanoEconomia = "a1841308-3541-4fab-bc81-f71556f20b4a";

    public static JsonObject Coletar(PlacaInfo? placa, string monitor)
    {
        var o = new JsonObject
        {
            ["fabricante"] = Reg(@"HARDWARE\DESCRIPTION\System\BIOS", "SystemManufacturer"),
            ["modelo"] = Reg(@"HARDWARE\DESCRIPTION\System\BIOS", "SystemProductName"),
            ["cpu"] = Reg(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString"),
        };
        try
        {
            var placas = Dxgi.Placas();
            placa ??= placas.Count > 0 ? placas[Dxgi.PlacaPadrao(placas)] : null;
            o["gpu"] = placa?.Nome ?? "";
            if (placa != null) o["gpuDriver"] = Driver(placa.Indice);
            o["placas"] = new JsonArray(placas.Select(p => (JsonNode)new JsonObject
                { ["indice"] = p.Indice, ["nome"] = p.Nome, ["vramMB"] = p.VramMB, ["luid"] = p.Luid }).ToArray());
            var mons = Dxgi.Monitores();
            o["monitores"] = new JsonArray(mons.Select(m => (JsonNode)new JsonObject
                { ["id"] = m.Id, ["nome"] = m.Nome, ["w"] = m.W, ["h"] = m.H, ["hz"] = m.Hz, ["gpuIndice"] = m.GpuIndice, ["principal"] = m.Principal }).ToArray());
            if (mons.FirstOrDefault(m => string.Equals(m.Id, monitor, StringComparison.OrdinalIgnoreCase)) is { } tela)
                o["tela"] = new JsonObject { ["monitor"] = tela.Id, ["w"] = tela.W, ["h"] = tela.H, ["hz"] = tela.Hz, ["hzExato"] = Dxgi.Hz(tela.Id) };
        }
        catch (Exception e) { o["gpuErro"] = e.Message; }
        Energia(o);
        return o;
    }

    /// <summary>Os campos de energia: tomada ("na tomada" | "na bateria"), plano ("Nome {guid}") e o
    /// modo de energia do Windows 10/11.</summary>
    public static void Energia(JsonObject o)
    {
        try
        {
            if (GetSystemPowerStatus(out var ps))
                o["tomada"] = ps.ACLineStatus switch { 0 => "na bateria", 1 => "na tomada", _ => "desconhecida" };
        }
        catch { }
        try
        {
            if (PowerGetActiveScheme(0, out nint pg) == 0)
            {
                var g = Marshal.PtrToStructure<Guid>(pg);
                LocalFree(pg);
                uint tam = 0;
                PowerReadFriendlyName(0, ref g, 0, 0, null, ref tam);
                var b = new byte[Math.Max(2, tam)];
                string nome = PowerReadFriendlyName(0, ref g, 0, 0, b, ref tam) == 0
                    ? System.Text.Encoding.Unicode.GetString(b).TrimEnd('\0') : "";
                o["planoEnergia"] = $"{nome} {{{g}}}";
            }
        }
        catch { }
        try
        {
            // The overlay scheme is the "power mode" slider of Windows 10 1809 and later; the empty
            // GUID is the balanced position.
            if (PowerGetEffectiveOverlayScheme(out var ov) == 0)
                o["modoEnergia"] = ov.ToString() switch
                {
                    "961cc777-2547-4f9d-8174-7d86181b8a7a" => "melhor eficiência",
                    "ded574b5-45a0-4f42-8737-46345c09c238" => "melhor desempenho",
                    _ => "equilibrado",
                };
        }
        catch { }
    }

    /// <summary>O que, nos dados da máquina ou da saúde, não combina com um show: bateria, plano ou
    /// modo de economia, o eco do Windows ligado no motor, Hz fora de múltiplo de 60 e a saída noutra
    /// placa.</summary>
    public static JsonArray AvisosShow(JsonObject o)
    {
        var a = new JsonArray();
        string S(string k) => o[k] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";
        if (S("tomada") == "na bateria") a.Add("o computador está na bateria: ligue na tomada");
        if (S("planoEnergia").Contains(PlanoEconomia, StringComparison.OrdinalIgnoreCase))
            a.Add("plano de energia de economia: use Alto desempenho");
        if (S("modoEnergia") == "melhor eficiência") a.Add("modo de energia do Windows em melhor eficiência: use melhor desempenho");
        if (S("eco") == "ligado") a.Add("o modo de eficiência (eco) do Windows está ligado no motor");
        int hz = o["tela"]?["hz"] is JsonValue th && th.TryGetValue<int>(out var t) ? t : o["hz"] is JsonValue hv && hv.TryGetValue<int>(out var h) ? h : 0;
        if (hz > 0 && Math.Abs(hz - 60 * Math.Round(hz / 60.0)) > 1)
            a.Add($"a tela da saída está em {hz} Hz, que não é múltiplo de 60: o vídeo não anda liso");
        if (o["mesmaGpu"] is JsonValue mg && mg.TryGetValue<bool>(out var mesma) && !mesma)
            a.Add("o monitor da saída está em outra placa de vídeo: cada quadro atravessa entre as placas");
        return a;
    }

    static string Reg(string chave, string valor)
    {
        try { return (Registry.LocalMachine.OpenSubKey(chave)?.GetValue(valor) as string)?.Trim() ?? ""; }
        catch { return ""; }
    }

    /// <summary>A versão do driver de vídeo da placa (a do UMD, que o DXGI dá).</summary>
    static string Driver(int indice)
    {
        try
        {
            using var f = DXGI.CreateDXGIFactory1<IDXGIFactory2>();
            using var a = Dxgi.Adaptador(f, indice);
            if (a == null || !a.CheckInterfaceSupport<IDXGIDevice>(out long v)) return "";
            return $"{(v >> 48) & 0xFFFF}.{(v >> 32) & 0xFFFF}.{(v >> 16) & 0xFFFF}.{v & 0xFFFF}";
        }
        catch { return ""; }
    }

    [StructLayout(LayoutKind.Sequential)]
    struct SYSTEM_POWER_STATUS
    {
        public byte ACLineStatus, BatteryFlag, BatteryLifePercent, SystemStatusFlag;
        public int BatteryLifeTime, BatteryFullLifeTime;
    }

    [DllImport("kernel32.dll")] static extern bool GetSystemPowerStatus(out SYSTEM_POWER_STATUS s);
    [DllImport("kernel32.dll")] static extern nint LocalFree(nint p);
    [DllImport("powrprof.dll")] static extern uint PowerGetActiveScheme(nint raiz, out nint guid);
    [DllImport("powrprof.dll")] static extern uint PowerReadFriendlyName(nint raiz, ref Guid esquema, nint sub, nint config, byte[]? buffer, ref uint tamanho);
    [DllImport("powrprof.dll")] static extern uint PowerGetEffectiveOverlayScheme(out Guid modo);
}
