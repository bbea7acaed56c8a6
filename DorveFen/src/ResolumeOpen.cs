using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace DorveFen;

/// <summary>
/// Conforto do operador: abrir o Resolume certo (Arena OU Avenue), trazê-lo à frente e escolher a
/// composição (.avc) numa caixa de arquivo. Com `fixServer`, a API é religada no server.xml
/// (ResolumeFiles.Restart) em vez de só abrir o programa.
/// </summary>
public static class ResolumeOpen
{
    /// <summary>O Resolume aberto: Arena; se não houver, Avenue. Null se nenhum.</summary>
    private static Process? Proc()
    {
        // Arena wins when both are running; with several processes of the same name, only the
        // first one returned is used.
        var a = Process.GetProcessesByName("Arena");
        if (a.Length == 0) a = Process.GetProcessesByName("Avenue");
        return a.FirstOrDefault();
    }

    /// <summary>Acha o Resolume instalado (Arena ou Avenue), em ordem: processo vivo → Uninstall →
    /// App Paths → Program Files. 64 e 32 bits; pasta qualquer. Null quando não acha.</summary>
    public static string? ExePath()
    {
        // Reading another process's MainModule can throw, for example when access is denied. Any
        // failure falls through to the registry search.
        try
        {
            var vivo = Proc()?.MainModule?.FileName;
            if (!string.IsNullOrEmpty(vivo) && File.Exists(vivo)) return vivo;
        }
        catch { }

        // Each product is looked for in every source before the next product is tried. So an Arena
        // found only under Program Files still wins over an Avenue registered in Uninstall.
        var instalacoes = new[] { ("Resolume Arena", "Arena.exe"), ("Resolume Avenue", "Avenue.exe") };
        foreach (var (marca, exe) in instalacoes)
        {
            // Both the native and the WOW6432Node views, each in the machine and the user hive, so
            // 32-bit and per-user installs are found too.
            foreach (var raiz in new[]
            {
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall",
            })
            foreach (var hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                try
                {
                    using var root = hive.OpenSubKey(raiz);
                    if (root == null) continue;
                    foreach (var nome in root.GetSubKeyNames())
                    {
                        using var item = root.OpenSubKey(nome);
                        // The DisplayName is matched by prefix, so a name with a version suffix
                        // still matches. Entries with no InstallLocation, or no exe inside it, are
                        // skipped.
                        if (item?.GetValue("DisplayName") is not string nomeReal || !nomeReal.StartsWith(marca, StringComparison.OrdinalIgnoreCase)) continue;
                        if (item.GetValue("InstallLocation") is string loc && File.Exists(Path.Combine(loc, exe))) return Path.Combine(loc, exe);
                    }
                }
                catch { }
            }
            try
            {
                // The default value of an App Paths key is the full exe path. Only the machine
                // hive is checked here.
                using var app = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + exe);
                if (app?.GetValue(null) is string p && File.Exists(p)) return p;
            }
            catch { }
            // Last guess, with no registry: ProgramFiles\<product>\<exe>.
            var chute = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), marca, exe);
            if (File.Exists(chute)) return chute;
        }
        return null;
    }

    private static string Docs =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Resolume Arena");

    /// <summary>Estado do servidor REST no server.xml (enabled/port/address).</summary>
    private static object? Server()
    {
        try
        {
            var xml = Path.Combine(Docs, "Preferences", "server.xml");
            if (!File.Exists(xml)) return null;
            string s = File.ReadAllText(xml);
            string? Attr(string a)
            {
                // The leading \s makes the whole attribute name match, so "port" cannot match a
                // longer name that ends in it. Only double-quoted values are read, from the first
                // ServerController tag. A missing attribute gives null.
                var m = Regex.Match(s, "<ServerController[^>]*\\s" + a + "=\"([^\"]*)\"");
                return m.Success ? m.Groups[1].Value : null;
            }
            // enabled is true only when the attribute is exactly "1".
            return new { enabled = Attr("enabled") == "1", port = Attr("port"), address = Attr("address") };
        }
        catch { return null; }
    }

    private static string? LastCopy()
    {
        // Newest by last write time. A missing folder throws and yields null.
        try { return new DirectoryInfo(ResolumeFiles.CompDir()).GetFiles("*.avc").OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault()?.FullName; }
        catch { return null; }
    }

    /// <summary>O que mostrar no card: onde está instalado, se está aberto e com janela, a API e a
    /// composição mais recente.</summary>
    public static object Info()
    {
        var p = Proc();
        return new
        {
            ok = true,
            exe = ExePath(),
            running = p != null,
            front = p != null && MainWindowOf((uint)p.Id) != IntPtr.Zero,
            server = Server(),
            lastCopy = LastCopy(),
            compDir = ResolumeFiles.CompDir(),
        };
    }

    /// <summary>Traz o Resolume aberto à frente; se fechado, abre. `fixServer` religa a API pelo
    /// ResolumeFiles.Restart em vez de só abrir.</summary>
    public static object Open(JsonElement b)
    {
        try
        {
            var p = Proc();
            if (p != null)
            {
                var h = MainWindowOf((uint)p.Id);
                // The process is alive but has no visible main window yet. The caller gets this
                // report, and no second instance is started.
                if (h == IntPtr.Zero) return new { ok = false, erro = "sem_janela", running = true };
                if (IsIconic(h)) ShowWindow(h, 9);   // SW_RESTORE: estava minimizado
                // Windows foreground rules can refuse this call. Its result is ignored, and the
                // call still reports "front".
                SetForegroundWindow(h);
                return new { ok = true, action = "front", running = true };
            }
            var exe = ExePath();
            if (exe == null) return new { ok = false, erro = "sem_resolume" };
            // Only a literal JSON true triggers the restart. The string "true" or the number 1
            // just opens the program.
            if (b.ValueKind == JsonValueKind.Object
                && b.TryGetProperty("fixServer", out var fs) && fs.ValueKind == JsonValueKind.True)
            {
                // Restart gets its own body asking for the server, not the caller's body.
                var nova = JsonDocument.Parse("{\"server\":true}").RootElement;
                return new { ok = true, action = "start", fixServer = true, restart = ResolumeFiles.Restart(nova) };
            }
            // The working directory is set to the exe's folder, so the program starts as if
            // launched from there.
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(exe)! });
            return new { ok = true, action = "start", exe };
        }
        catch (Exception ex) { return new { ok = false, erro = ex.Message }; }
    }

    /// <summary>Escolhe a composição (.avc) numa caixa de arquivo — sem digitar caminho; a caixa já
    /// abre na pasta das composições. NÃO mexe no companion.json.</summary>
    public static object PickComp(System.Windows.Forms.IWin32Window owner)
    {
        using var d = new System.Windows.Forms.OpenFileDialog
        {
            Filter = "Composições do Resolume (*.avc)|*.avc",
            Title = "Escolher a composição",
            InitialDirectory = ResolumeFiles.CompDir(),
        };
        // Cancelling returns ok false with an empty path, not null.
        return d.ShowDialog(owner) == System.Windows.Forms.DialogResult.OK
            ? new { ok = true, path = d.FileName }
            : new { ok = false, path = "" };
    }

    private delegate bool EnumProc(IntPtr h, IntPtr l);
    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumProc p, IntPtr l);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(IntPtr h, StringBuilder s, int n);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr h);
    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr h);
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr h, int cmd);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr h);

    /// <summary>A janela principal do processo (título começa com "Resolume ").</summary>
    private static IntPtr MainWindowOf(uint pid)
    {
        IntPtr found = IntPtr.Zero;
        // EnumWindows runs the callback synchronously over top-level windows, so found is set
        // before it returns. Returning false stops the enumeration at the first match.
        EnumWindows((h, l) =>
        {
            GetWindowThreadProcessId(h, out uint p);
            if (p != pid || !IsWindowVisible(h)) return true;
            // Titles longer than 511 characters are cut, which is harmless because only the prefix
            // is compared.
            var sb = new StringBuilder(512); GetWindowText(h, sb, 512);
            if (sb.ToString().StartsWith("Resolume ")) { found = h; return false; }
            return true;
        }, IntPtr.Zero);
        return found;
    }
}
