using System;
using System.Collections.Generic;
using System.Linq;

namespace DorveFen.Nova;

/// <summary>
/// Um par VID/PID de USB conhecido de NovaStar: o que é, com que confiança e de onde veio.
/// </summary>
public sealed record AssinaturaUsb(ushort Vid, ushort Pid, string Oque, string Confianca, string Fonte);

/// <summary>
/// Aparelhos NovaStar suportados: tabela de modelos, assinaturas USB conhecidas e processos que
/// seguram a USB.
/// </summary>
public static class Suportados
{
    /// <summary>
    /// Also holds "vs1", which has no row in Modelos, so this list and the table's supported rows
    /// are not the same set.
    /// </summary>
    public static readonly string[] Lista = ["vs1", "vc4", "vx1000", "vx1000pro", "vx2000pro"];

    /// <summary>Tabela de modelos.</summary>
    public static IReadOnlyList<ModeloNova> Modelos => modelos;

    /// <summary>
    /// Ids are unique, so PorId's first match is the only one. Only the first four rows carry true
    /// in the last column.
    /// </summary>
    private static readonly ModeloNova[] modelos =
    [
        // Dá pra escrever hoje:
        new(25100, "VX1000",        "classica", 10, "vx1000",    true),
        new(25113, "VC4",           "vc",        4, "vc4",       true),
        new(25131, "VX1000 Pro",    "pro",      10, "vx1000pro", true),
        new(25132, "VX2000 Pro",    "pro",      20, "vx2000pro", true),
        // Ainda não escreve:
        new(25105, "VX400",         "classica",  4, "",         false),
        new(25102, "VX600",         "classica",  6, "",         false),
        new(25099, "VX16s",         "classica", 16, "",         false),
        new(25112, "VC2",           "vc",        2, "vc2",      false),
        new(25141, "VC4S",          "vc",        4, "",         false),
        new(25118, "VC6",           "vc",        6, "vc6",      false),
        new(25109, "VC10",          "vc",       10, "vc10",     false),
        new(25134, "VC16",          "vc",       16, "vc16",     false),
        new(25114, "VC24",          "vc",       24, "vc24",     false),
        new(25129, "VX400 Pro",     "pro",       4, "",         false),
        new(25130, "VX600 Pro",     "pro",       6, "vx600pro", false),
        new(25143, "VX1000 Plus",   "pro",      10, "",         false),
        new(25127, "VC6 Pro",       "pro",       6, "vc6pro",   false),
        new(25128, "VC10 Pro",      "pro",      10, "",         false),
        new(25163, "VC16 Pro",      "pro",      16, "",         false),
        new(25162, "VC24 Pro",      "pro",      24, "",         false),
    ];

    public static ModeloNova? PorId(int id) =>
        modelos.FirstOrDefault(m => m.Id == id);

    /// <summary>Nome pra exibir, com o id de rabicho quando não é um modelo conhecido.</summary>
    public static string NomeDoId(int id) =>
        PorId(id)?.Nome ?? $"NovaStar (modelo {id})";

    /// <summary>
    /// An id missing from the table counts as unsupported, the same as a row marked false.
    /// </summary>
    public static bool EhSuportado(int id) => PorId(id)?.Suportado == true;

    /// <summary>Assinaturas USB conhecidas de NovaStar.</summary>
    public static IReadOnlyList<AssinaturaUsb> AssinaturasUsb => usb;

    /// <summary>
    /// Both VID and PID must match. Null means the pair is not in the table.
    /// </summary>
    public static AssinaturaUsb? Assinatura(ushort vid, ushort pid) =>
        usb.FirstOrDefault(a => a.Vid == vid && a.Pid == pid);

    private static readonly AssinaturaUsb[] usb =
    [
        new(0x0483, 0x5720,
            "NovaStar pelo driver USB do NovaLCT (libusb0): VX clássica, VC e o USB frontal das VX Pro",
            "provável",
            "par usado pelo driver do NovaLCT; VID 0483 = STMicroelectronics (genérico, usb.ids)"),
        new(0x10C4, 0xEA60,
            "Chip USB-serial CP210x: placas de envio NovaStar antigas (ex.: MSD300, como as que vão dentro da VS1)",
            "provável",
            "usb.ids (CP210x UART Bridge) + repo.example/novastar (MCTRL300/MSD300)"),
        new(0x0403, 0x6001,
            "Chip USB-serial FTDI: controladoras antigas usam; genérico",
            "provável",
            "usb.ids (FT232)"),
    ];

    /// <summary>Processos que seguram o dispositivo USB com o NovaLCT aberto.</summary>
    public static readonly string[] ProcessosQueSeguramUsb =
        ["MarsServerProvider", "marsproxy", "MarsServerProvider.vshost"];

    public static (ushort Vid, ushort Pid)? VidPid(string? deviceId)
    {
        if (string.IsNullOrEmpty(deviceId)) return null;
        // Upper-casing lets "vid_0483" match as well as "VID_0483". Hex digits parse the same in
        // either case.
        var d = deviceId.ToUpperInvariant();
        int v = d.IndexOf("VID_", StringComparison.Ordinal), p = d.IndexOf("PID_", StringComparison.Ordinal);
        // Each prefix must have four characters after it. For example, "USB\VID_0483&PID_5720"
        // gives VID 0x0483 and PID 0x5720. Four hex digits top out at 0xFFFF, so the UInt16 parse
        // cannot overflow, and only non-hex text fails.
        if (v < 0 || p < 0 || v + 8 > d.Length || p + 8 > d.Length) return null;
        try { return (Convert.ToUInt16(d.Substring(v + 4, 4), 16), Convert.ToUInt16(d.Substring(p + 4, 4), 16)); }
        catch (FormatException) { return null; }
    }

    /// <summary>Se o nome de um processo é de um que segura USB de NovaStar (comparação sem maiúscula).</summary>
    public static bool SeguraUsb(string? processo) =>
        !string.IsNullOrEmpty(processo) && ProcessosQueSeguramUsb.Any(x => string.Equals(x, processo, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Se um dispositivo de enumeração USB (Plug and Play) interessa pra listar. Exige par
    /// VID/PID do USB, instância USB real (instâncias MI_xx são interfaces internas do mesmo aparelho) e
    /// descarta só hubs.
    /// </summary>
    public static bool UsbRelevante(string deviceId, string? nome, string? servico)
    {
        if (VidPid(deviceId) == null) return false;
        var id = deviceId.ToUpperInvariant();
        // Only top-level USB instances count. Ids from other enumerators are dropped even when
        // they carry VID_ and PID_.
        if (!id.StartsWith("USB\\", StringComparison.Ordinal) || id.Contains("&MI_", StringComparison.Ordinal)) return false;
        var drv = (servico ?? "").ToLowerInvariant();
        // The service name is lower-cased first, so "USBHUB3" is caught too.
        if (drv is "usbhub" or "usbhub3") return false;
        // Any name containing "hub" in any case is dropped. A null name counts as empty and is
        // kept.
        return !(nome ?? "").Contains("Hub", StringComparison.OrdinalIgnoreCase);
    }
}
