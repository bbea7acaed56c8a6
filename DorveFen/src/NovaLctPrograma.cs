/*
 * Finds, starts and describes the NovaLCT application for the DorveFen embedded-program panel.
 * Pastas lists the candidate install folders, and Original and SemAdmin search them for the two
 * executables. Caminho prefers the non-admin copy. IniciarSemAdmin releases DorveFen's USB and
 * launches NovaLCT without elevation. EstadoExtra adds NovaLCT-specific flags to the state
 * dictionary passed in by the base class.
 */
using System.Diagnostics;
using System.Linq;

namespace DorveFen;

// O NovaLCT como programa que roda dentro do painel do DorveFen (ProgramaEmbutido).
internal sealed class NovaLctPrograma : ProgramaEmbutido
{
    public override string Nome => "NovaLCT";
    protected override string MsgElevado => "O NovaLCT está aberto como administrador e o Windows não deixa o DorveFen (programa normal) encaixar a janela dele. Use o NovaLCT na janela própria, ou feche o NovaLCT e clique em “Abrir o NovaLCT aqui dentro” (o DorveFen abre sem administrador, se a cópia NovaLCT_semadmin.exe existir neste computador).";
    /// <summary>
    /// Window wait timeout in milliseconds, here 60 seconds.
    /// </summary>
    protected override int EsperaJanelaMs => 60000;

    // pastas onde o NovaLCT pode estar instalado
    public static IEnumerable<string> Pastas()
    {
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Nova Star", "NovaLCT", "Bin");
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Nova Star", "NovaLCT", "Bin");
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Nova Star", "NovaLCT", "Bin");
    }
    /// <summary>
    /// Folders are searched in the order Pastas yields them, AppData first, and the first existing
    /// NovaLCT.exe wins; returns null if none exists.
    /// </summary>
    public static string? Original() => Pastas().Select(p => Path.Combine(p, "NovaLCT.exe")).FirstOrDefault(File.Exists);
    public static string? SemAdmin() => Pastas().Select(p => Path.Combine(p, "NovaLCT_semadmin.exe")).FirstOrDefault(File.Exists);
    /// <summary>
    /// The non-admin copy comes first and the original is the fallback; the result is null when
    /// neither is installed.
    /// </summary>
    public override string? Caminho() => SemAdmin() ?? Original();

    /// <summary>
    /// Processes under either executable name count, since either copy may be the one running.
    /// </summary>
    protected override Process[] ProcessosDoPrograma() => Process.GetProcessesByName("NovaLCT").Concat(Process.GetProcessesByName("NovaLCT_semadmin")).ToArray();
    /// <summary>
    /// A window matches only if its class is a Windows Forms window and its title starts with
    /// NovaLCT, ignoring case.
    /// </summary>
    protected override bool EhJanelaPrincipal(IntPtr h, string classe, string titulo) =>
        classe.StartsWith("WindowsForms10.Window", StringComparison.Ordinal) && titulo.StartsWith("NovaLCT", StringComparison.OrdinalIgnoreCase);

    protected override Process? IniciarSemAdmin(string cam)
    {
        // DorveFen's USB is released before the new process starts.
        NovaLctEmbutido.SoltarUsbDoDorveFen();
        var psi = new ProcessStartInfo(cam) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(cam)! };
        // RunAsInvoker makes Windows run the child at the caller's privilege level instead of
        // asking for elevation. The Environment setting only applies because UseShellExecute is
        // false.
        psi.Environment["__COMPAT_LAYER"] = "RunAsInvoker";
        return Process.Start(psi);
    }

    protected override void EstadoExtra(Dictionary<string, object?> d, IntPtr janela)
    {
        // autoEleva is true only when no non-admin copy exists but the original does, so a launch
        // would use the original.
        string? semAdmin = SemAdmin(); d["semAdmin"] = semAdmin != null; d["autoEleva"] = semAdmin == null && Original() != null;
        string t = d["titulo"] as string ?? "";
        // A missing or non-string titulo is treated as empty, which makes semHardware false.
        d["semHardware"] = t.Contains("No Hardware", StringComparison.OrdinalIgnoreCase) || t.Contains("无硬件");
        d["usbPresente"] = NovaLctEmbutido.UsbNovaStarPresente();
        d["marsServer"] = Process.GetProcessesByName("MarsServerProvider").Length > 0;
    }
}
