/*
 * Reports GPUs and per-app GPU preference, and sets high performance for a list of apps, through
 * Windows' per-user DirectX UserGpuPreferences key, whose value names are executable paths. Apps
 * builds that list from the running executable, Chrome and Edge as registered under App Paths, and
 * Resolume Arena and Avenue in both Program Files folders. Status and SetHigh remove
 * case-insensitive duplicates from the list before use.
 */
using System.Management;
using Microsoft.Win32;

// Placa dedicada: põe o app, os navegadores e o Resolume no perfil "Alto desempenho" do Windows.
namespace DorveFen;

static class Gpu
{
    const string Key = @"Software\Microsoft\DirectX\UserGpuPreferences";

    static IEnumerable<string> Apps()
    {
        yield return Environment.ProcessPath!;
        // For each browser the current-user registration is tried first; break stops at the first
        // existing path, so the machine-wide entry is then skipped.
        foreach (var exe in new[] { "chrome.exe", "msedge.exe" })
            foreach (var root in new[] { Registry.CurrentUser, Registry.LocalMachine })
                if ((root.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\App Paths\" + exe)?.GetValue(null) is string p)
                    && File.Exists(p)) { yield return p; break; }
        foreach (var pf in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                                   Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) })
            foreach (var exe in new[] { @"Resolume Arena\Arena.exe", @"Resolume Avenue\Avenue.exe" })
            { var p = Path.Combine(pf, exe); if (File.Exists(p)) yield return p; }
    }

    public static object Status()
    {
        var placas = new List<string>();
        try { using var s = new ManagementObjectSearcher("SELECT Name, PNPDeviceID FROM Win32_VideoController");
              // Only adapters whose PnP ID starts with PCI\ are listed, and hybrid is true when
              // more than one is found; a WMI failure leaves the list empty.
              foreach (var o in s.Get())
                if ((o["PNPDeviceID"] as string ?? "").StartsWith(@"PCI\", StringComparison.OrdinalIgnoreCase))
                    placas.Add(o["Name"] as string ?? "?"); }
        catch { }
        // Opened read-only and null when no preference was ever set, in which case every app reads
        // as auto.
        using var key = Registry.CurrentUser.OpenSubKey(Key);
        var apps = Apps().Distinct(StringComparer.OrdinalIgnoreCase).Select(p => {
            var v = key?.GetValue(p) as string ?? "";
            // A value containing GpuPreference=2 reads as high, =1 as saving, and anything else or
            // no value as auto.
            string estado = v.Contains("GpuPreference=2") ? "high" : v.Contains("GpuPreference=1") ? "saving" : "auto";
            return new { path = p, name = Path.GetFileName(p), mode = estado };
        }).ToList();
        return new { gpus = placas, hybrid = placas.Count > 1, apps };
    }

    public static void SetHigh()
    {
        using var k = Registry.CurrentUser.CreateSubKey(Key);
        // Overwrites the whole value for each app, replacing any earlier preference string.
        foreach (var p in Apps().Distinct(StringComparer.OrdinalIgnoreCase))
            k.SetValue(p, "GpuPreference=2;");      // 2 = alto desempenho (dedicada)
    }
}
