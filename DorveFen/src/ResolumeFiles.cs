/*
 * Reads and writes Resolume's files under the user's Documents folder: the Advanced Output screen
 * setup, saved either over the Preferences file or as a named preset, and server.xml. Restart
 * closes a running Arena or Avenue, answering its Quit dialog, then writes through Apply in prefs
 * mode and FixServer before starting the executable again. Close, write, start is the order that
 * works, because Apply refuses prefs writes while Running is true. Writes go to a ".part" file
 * that is then moved over the target, after the previous content is copied to a backup. Info and
 * ReadPrefs only report state.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

using Environment = System.Environment;

using Path = System.IO.Path;

namespace DorveFen;

// Grava a tela no Advanced Output do Resolume (como preset ou nas Preferences)
// e reabre o Resolume para que ele leia o arquivo.
public static class ResolumeFiles
{
    /// <summary>
    /// These imports serve MainWindowOf, which finds a visible top-level window by process id, and
    /// Restart, which posts WM_CLOSE (0x0010) to that window.
    /// </summary>
    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumProc p, IntPtr l);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(IntPtr h, StringBuilder s, int n);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr h);
    [DllImport("user32.dll")] private static extern bool PostMessage(IntPtr h, uint m, IntPtr w, IntPtr l);
    private delegate bool EnumProc(IntPtr h, IntPtr l);

    /// <summary>
    /// Documents is resolved on each access, so every path follows a redirected Documents folder;
    /// ReadPrefs reports when that folder lies under OneDrive.
    /// </summary>
    private static string Docs => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Resolume Arena");
    private static string Prefs => Path.Combine(Docs, "Preferences", "AdvancedOutput.xml");
    private static string PresetsDir => Path.Combine(Docs, "Presets", "Advanced Output");
    private static bool Running() => Process.GetProcessesByName("Arena").Length > 0 || Process.GetProcessesByName("Avenue").Length > 0;

    public static object Info()
    {
        string? prefs = null;
        try { if (File.Exists(Prefs)) prefs = File.ReadAllText(Prefs); } catch { }
        // Missing or unreadable Preferences give prefs = null. Calling CompDir also creates the
        // compositions folder as a side effect.
        return new { ok = true, running = Running(), installed = Directory.Exists(Docs), prefs, presetsDir = PresetsDir, compDir = CompDir() };
    }

    // Fecha o Resolume, grava a tela nas Preferences (e/ou liga o servidor) e abre de novo.
    public static object Restart(JsonElement p)
    {
        try
        {
            var xml = p.TryGetProperty("xml", out var x) ? x.GetString() ?? "" : "";
            // Only the XML declaration and a ScreenSetup element are checked here; the
            // 5,000,000-character limit is enforced later by Apply.
            bool leXml = xml.StartsWith("<?xml") && xml.Contains("<ScreenSetup");
            // Sem tela, só segue se o pedido for para ligar o servidor (server.xml em 127.0.0.1).
            if (!leXml && (!p.TryGetProperty("server", out var s) || s.ValueKind != JsonValueKind.True))
                return new { ok = false, erro = "xml" };

            // An Arena process is preferred, Avenue is looked up only when no Arena runs, and only
            // the first process found is closed.
            var procs = Process.GetProcessesByName("Arena");
            if (procs.Length == 0) procs = Process.GetProcessesByName("Avenue");
            string? exePath = null;
            if (procs.Length > 0)
            {
                var proc = procs[0];
                // Reading MainModule can throw; exePath then stays null and the default install
                // paths further down are used.
                try { exePath = proc.MainModule?.FileName; } catch { }
                var main = MainWindowOf((uint)proc.Id);

                // Fecha pela janela principal (WM_CLOSE) ou, sem ela, por CloseMainWindow.
                if (main != IntPtr.Zero ? !PostMessage(main, 0x0010, IntPtr.Zero, IntPtr.Zero) : !proc.CloseMainWindow())
                    return new { ok = false, erro = "fechar" };

                // Enquanto espera, clica uma vez no "Quit" do diálogo que aparecer. Kill só se,
                // no fim do prazo, não restar janela principal.
                var t0 = DateTime.UtcNow;
                bool clicou = false;
                // Polls for up to 25 seconds in 500 ms waits, about 50 passes, retrying ClickQuit
                // on each pass until it reports one successful click.
                while (!proc.HasExited && (DateTime.UtcNow - t0).TotalSeconds < 25)
                {
                    if (!clicou) clicou = ClickQuit((uint)proc.Id);
                    proc.WaitForExit(500);
                }
                if (!proc.HasExited)
                {
                    if (MainWindowOf((uint)proc.Id) != IntPtr.Zero)
                        return new { ok = false, erro = "nao_fechou" };
                    proc.Kill(); proc.WaitForExit(10000);
                }
                Thread.Sleep(1500);
            }
            // With no process running, or when its path could not be read, Arena's default
            // location is tried before Avenue's.
            exePath ??= new[] { @"C:\Program Files\Resolume Arena\Arena.exe", @"C:\Program Files\Resolume Avenue\Avenue.exe" }
                .FirstOrDefault(File.Exists);
            if (exePath == null) return new { ok = false, erro = "sem_resolume" };
            // Apply is reused through a JSON element carrying mode "prefs". Its own result,
            // including a failure such as oversized XML, is returned as "apply" and does not stop
            // the restart.
            var file = !leXml ? null : Apply(JsonDocument.Parse(JsonSerializer.Serialize(new { mode = "prefs", xml })).RootElement);
            object? server = null;
            // FixServer yields null when server.xml does not exist.
            if (p.TryGetProperty("server", out var v) && v.ValueKind == JsonValueKind.True) server = FixServer();

            // The program is started through the shell with its own folder as working directory.
            Process.Start(new ProcessStartInfo(exePath!) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(exePath)! });
            return new { ok = true, exe = exePath, apply = file, server };
        }
        catch (Exception ex) { return new { ok = false, erro = ex.Message }; }
    }

    // Janela visível do processo cujo título começa com "Resolume ".
    private static IntPtr MainWindowOf(uint pid)
    {
        IntPtr found = IntPtr.Zero;
        // Returning false from the callback stops EnumWindows at the first match; found stays zero
        // when nothing matches.
        EnumWindows((h, l) =>
        {
            GetWindowThreadProcessId(h, out uint wpid);
            if (wpid != pid || !IsWindowVisible(h)) return true;
            var sb = new StringBuilder(512);
            // Titles longer than 511 characters are truncated, which is harmless because only the
            // prefix is compared.
            GetWindowText(h, sb, 512);
            if (sb.ToString().StartsWith("Resolume ")) { found = h; return false; }
            return true;
        }, IntPtr.Zero);
        return found;
    }

    // Procura uma janela de topo do processo com título começando em "Quit" e invoca o botão "Quit" dela.
    private static bool ClickQuit(uint pid)
    {
        try
        {
            var cond = new System.Windows.Automation.PropertyCondition(System.Windows.Automation.AutomationElement.ProcessIdProperty, (int)pid);
            // Only direct children of the desktop owned by this process are searched, so dialogs
            // belonging to other programs are ignored.
            foreach (System.Windows.Automation.AutomationElement w in System.Windows.Automation.AutomationElement.RootElement
                 .FindAll(System.Windows.Automation.TreeScope.Children, cond))
            {
                if (!(w.Current.Name ?? "").StartsWith("Quit")) continue;
                var btn = w.FindFirst(System.Windows.Automation.TreeScope.Descendants,
                    new System.Windows.Automation.PropertyCondition(System.Windows.Automation.AutomationElement.NameProperty, "Quit"));
                // True is returned only after Invoke; a button without InvokePattern is skipped,
                // and any automation exception gives false, so Restart simply tries again on its
                // next pass.
                if (btn != null && btn.GetCurrentPattern(System.Windows.Automation.InvokePattern.Pattern) is System.Windows.Automation.InvokePattern ip)
                { ip.Invoke(); return true; }
            }
        }
        catch { }
        return false;
    }

    public static string CompDir()
    {
        // Same pattern as the screen-file folder: <user profile>\DorveFen\Composicoes, created
        // when missing.
        var pasta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "DorveFen", "Composicoes");
        Directory.CreateDirectory(pasta);
        return pasta;
    }

    private static string ServerXml => Path.Combine(Docs, "Preferences", "server.xml");

    // Estado atual: Resolume aberto, server.xml e Advanced Output das Preferences.
    public static object ReadPrefs() => new
    {
        ok = true,
        running = Running(),
        server = LerArquivo(ServerXml),
        output = LerArquivo(Prefs),
        docsOneDrive = Docs.Contains("OneDrive", StringComparison.OrdinalIgnoreCase),
    };

    private static object? FixServer()
    {
        if (!File.Exists(ServerXml)) return null;
        var original = File.ReadAllText(ServerXml);
        var novo = Regex.Replace(original, "enabled=\"[^\"]*\"", "enabled=\"1\"");
        novo = Regex.Replace(novo, "address=\"[^\"]*\"", "address=\"127.0.0.1\"");
        // An unchanged file is neither rewritten nor backed up. Otherwise a single backup is kept
        // and overwritten on each change.
        if (novo == original) return new { changed = false };
        File.Copy(ServerXml, ServerXml + ".antes-do-DorveFen", overwrite: true);
        File.WriteAllText(ServerXml, novo);
        return new { changed = true };
    }

    public static object Apply(JsonElement p)
    {
        try
        {
            // A missing mode means preset, and any value other than "prefs", including null, also
            // writes a preset.
            var modo = p.TryGetProperty("mode", out var m) ? m.GetString() : "preset";
            var xml = p.TryGetProperty("xml", out var x) ? x.GetString() ?? "" : "";
            if (!xml.StartsWith("<?xml") || !xml.Contains("<ScreenSetup") || xml.Length > 5_000_000)
                return new { ok = false, erro = "xml" };

            if (modo == "prefs")
            {
                // Refuses with "aberto" while Arena or Avenue is running.
                if (Running()) return new { ok = false, erro = "aberto" };
                Directory.CreateDirectory(Path.GetDirectoryName(Prefs)!);
                string? backup = null;
                if (File.Exists(Prefs))
                {
                    // The backup name carries seconds; a second write within the same second makes
                    // File.Copy throw, which the catch returns as erro.
                    backup = Path.Combine(Path.GetDirectoryName(Prefs)!, $"AdvancedOutput.antes-do-DorveFen-{DateTime.Now:yyyyMMdd-HHmmss}.xml");
                    File.Copy(Prefs, backup);
                }
                // The XML goes to a ".part" file first and is then moved over the target, so a
                // failed write leaves the previous file in place.
                File.WriteAllText(Prefs + ".part", xml);
                File.Move(Prefs + ".part", Prefs, overwrite: true);
                return new { ok = true, path = Prefs, backup };
            }

            var name = p.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
            // Anything other than letters, digits, space, underscore, hyphen, dot and parentheses
            // becomes "-", then edge spaces and dots are trimmed; "Show: 2/3" becomes "Show- 2-3".
            var safe = Regex.Replace(name, @"[^\p{L}\p{N} _\-\.\(\)]", "-").Trim(' ', '.');
            // A name that is empty or over 80 characters falls back to "DorveFen", which then
            // replaces that preset.
            if (safe.Length == 0 || safe.Length > 80) safe = "DorveFen";

            Directory.CreateDirectory(PresetsDir);
            var path = Path.Combine(PresetsDir, safe + ".xml");
            // Presets keep a single ".bak" overwritten on each save, unlike the timestamped
            // backups made in prefs mode.
            if (File.Exists(path)) File.Copy(path, path + ".bak", overwrite: true);
            File.WriteAllText(path + ".part", xml);
            File.Move(path + ".part", path, overwrite: true);
            return new { ok = true, path, running = Running() };
        }
        catch (Exception ex) { return new { ok = false, erro = ex.Message }; }
    }

    /// <summary>
    /// Missing or unreadable files give null instead of an exception.
    /// </summary>
    internal static string? LerArquivo(string f) { try { return File.Exists(f) ? File.ReadAllText(f) : null; } catch { return null; } }
}
