using System.Diagnostics;

namespace DorveFen;

/// <summary>O Nova Star Unico. O executável fica em <c>unico\unico.exe</c>
/// dentro da pasta de instalação, e os processos dele se chamam "unico".</summary>
sealed class UnicoPrograma : ProgramaEmbutido
{
    public override string Nome => "Unico";
    protected override string MsgElevado => "O Unico foi aberto como administrador e o Windows não " +
        "deixa o DorveFen (programa normal) encaixar a janela dele. Feche o Unico (salve antes o " +
        "que estiver fazendo) e clique em “Abrir o Unico aqui dentro”: o DorveFen abre o Unico de " +
        "novo no modo normal, já encaixado.";

    public override string? Caminho()
    {
        // Procura primeiro nas chaves de desinstalação do registro e depois
        // nas pastas padrão de Arquivos de Programas.
        var candidatos = new List<string>();
        // Machine-wide keys are read before per-user ones, and for each hive the 32-bit view path
        // comes before the native one.
        foreach (var raiz in new[] { Microsoft.Win32.Registry.LocalMachine, Microsoft.Win32.Registry.CurrentUser })
            foreach (var chave in new[]
            {
                @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\UNICO",
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\UNICO",
            })
                try
                {
                    using var k = raiz.OpenSubKey(chave);
                    // A missing key is skipped. A failure while reading one key is swallowed so
                    // that the search can go on with the others.
                    if (k is null) continue;
                    foreach (var vn in new[] { "unico", "InstallLocation" })
                        if (k.GetValue(vn) is string dir && dir != "") candidatos.Add(dir);
                    // The uninstaller may be quoted, and the folder that holds it is taken as the
                    // install folder.
                    if (k.GetValue("UninstallString") is string desin && desin != "")
                        candidatos.Add(Path.GetDirectoryName(desin.Trim('"')) ?? "");
                    // Two directory levels are removed from the icon path, so a\b\c.ico gives a,
                    // the folder that sits above the unico subfolder.
                    if (k.GetValue("DisplayIcon") is string icone && icone != "")
                        candidatos.Add(Path.GetDirectoryName(Path.GetDirectoryName(icone.Trim('"'))) ?? "");
                }
                catch { }
        // Default folders are tried only after every candidate taken from the registry.
        candidatos.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Nova Star", "Unico"));
        candidatos.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Nova Star", "Unico"));
        // Empty entries are dropped and duplicates removed ignoring case, keeping first-found
        // order, so registry candidates win.
        foreach (var dir in candidatos.Where(x => x != "").Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var cam = Path.Combine(dir, "unico", "unico.exe");
            if (File.Exists(cam)) return cam;
        }
        // Null when no candidate holds the executable.
        return null;
    }

    protected override Process[] ProcessosDoPrograma() => Process.GetProcessesByName("unico");

    /// <summary>
    /// The handle and title are ignored, so any window with this class name counts.
    /// </summary>
    protected override bool EhJanelaPrincipal(IntPtr h, string classe, string titulo)
        => classe == "Chrome_WidgetWin_1";

    /// <summary>
    /// UseShellExecute must be false for the Environment entries to take effect. The working
    /// directory is the executable's own folder.
    /// </summary>
    protected override Process IniciarSemAdmin(string cam) => Process.Start(new ProcessStartInfo
    {
        FileName = cam,
        UseShellExecute = false,
        WorkingDirectory = Path.GetDirectoryName(cam)!,
        // A camada de compatibilidade RunAsInvoker faz o Unico abrir no mesmo
        // nível do DorveFen, sem pedir elevação, para poder ser encaixado.
        Environment = { ["__COMPAT_LAYER"] = "RunAsInvoker" },
    });

    /// <summary>
    /// Adds a "download" entry with a fixed link to the state dictionary.
    /// </summary>
    protected override void EstadoExtra(Dictionary<string, object?> d, IntPtr janela)
        => d["download"] = "https://www.novastar.tech/download/download.html?catid=7";
}
