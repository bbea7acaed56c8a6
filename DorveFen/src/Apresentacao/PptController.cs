using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace DorveFen.Apresentacao;

public sealed partial class PptController : IDisposable
{
    dynamic? _app, _pres, _ssw;
    static bool s_weStarted;

    public IntPtr TopHwnd, ContentHwnd;
    public int Pid;

    string? _abertoComo;     // de onde o PowerPoint realmente leu (cópia temporária se SharePoint)

    const int msoFalse = 0, msoTrue = -1;
    const int ppShowTypeWindow = 2;
    const int ppSlideShowRunning = 1, ppSlideShowBlackScreen = 3, ppSlideShowDone = 5;

    static int s_users;                         // quantos PptController já contaram o Application
    bool _counted;



    // Liga a um PowerPoint já aberto, se houver (o usuário pode estar mexendo num deck e queremos apresentar o
    // mesmo processo) ou cria um dedicado com /AUTOMATION. Devolve o objeto Application.
    public static dynamic CreateApp(out bool weStarted)
    {
        // With the variable set to "1", the call reports that it started PowerPoint even when one
        // was already running.
        weStarted = Process.GetProcessesByName("POWERPNT").Length == 0
                    || Environment.GetEnvironmentVariable("PPTSPOUT_OWN_PPT") == "1";  // o teste de vizinho pede processo próprio

        var tipo = Type.GetTypeFromProgID("PowerPoint.Application", throwOnError: true)!;

        // Disparamos o servidor dedicado primeiro e deixamos o CreateInstance esperar por ele (até ~30 s).
        if (Process.GetProcessesByName("POWERPNT").Length == 0)                 // o /AUTOMATION nem checa se já tem outro
        {
            string? exe = (string?)Microsoft.Win32.Registry.ClassesRoot                     // LocalServer32 na clsid exata do PPT 16
                .OpenSubKey(@"CLSID\{91493441-5A91-11CF-8700-00AA0060263B}\LocalServer32")?.GetValue("");
            // The registry value holds the command line, which may be quoted and carry
            // /AUTOMATION. Only the bare path can pass File.Exists and be started with our own
            // argument.
            exe = exe?.Replace("/AUTOMATION", "").Trim().Trim('"');
            if (!string.IsNullOrEmpty(exe) && File.Exists(exe))
                Process.Start(new ProcessStartInfo(exe, "/AUTOMATION") { UseShellExecute = false });
        }

        dynamic app;
        // Up to 61 attempts 500 ms apart, about 30 s in all. Once i reaches 60 the COMException is
        // no longer caught and propagates to the caller.
        for (int i = 0; ; i++)                          // CreateInstance pode devolver RPC_E_SERVERCALL_RETRYLATER por instantes
            try
            { app = Activator.CreateInstance(tipo)!; break; }
            catch (COMException) when (i < 60)
            { Thread.Sleep(500); }

        return app;
    }

    public static HashSet<nint> JanelasDoPowerPoint()
    {
        var pids = Process.GetProcessesByName("POWERPNT").Select(p => (uint)p.Id).ToHashSet();
        var set = new HashSet<nint>();
        // With no PowerPoint process running, window enumeration is skipped.
        if (pids.Count == 0) return set;
        W.EnumWindows((c, _) => { W.GetWindowThreadProcessId(c, out uint pid); if (pids.Contains(pid) && W.IsWindowVisible(c)) set.Add(c); return true; }, IntPtr.Zero);
        return set;
    }

    public void Open(string path, int w, int h, string pos, ISet<nint>? excluir = null)
    {
        // Close runs first, so a previous presentation is released before Path and the handles are
        // replaced.
        Close();
        Path = System.IO.Path.GetFullPath(path);
        string nome = System.IO.Path.GetFileName(Path);

        if (ErroApresentacao.TemSenha(Path))
            throw new ErroApresentacao("senha", nome, null);

        // A dead Application is discarded first, so the null check below creates a fresh one.
        if (_app is not null && !AppViva())
            Descartar("o PowerPoint usado antes não responde mais (fechou ou caiu)");

        // The lock guards the shared counter. _counted makes each controller count only once, even
        // across reopening.
        if (_app is null)
            lock (s_appLock)
            { _app = CreateApp(out bool wes); if (wes) s_weStarted = true; if (!_counted) { s_users++; _counted = true; } }

        try { _app.AutomationSecurity = 3; } catch { }      // msoAutomationSecurityForceDisable
        try { _app.DisplayAlerts = 1; } catch { }           // ppAlertsNone

        string abrir = _abertoComo = CaminhoPpt.ParaAbrir(Path);                        // nunca o caminho do SharePoint

        // uma caixa do PowerPoint pode nascer durante o Open e ficar esperando — vigiamos por trás.
        using (var vigiaAbrir = new VigiaDialogos("abrir " + nome, 2500))
        {
            try
            {
                // Opens read-only (msoTrue), not untitled, and without a document window of its
                // own.
                _pres = _app.Presentations.Open(abrir, msoTrue, msoFalse, msoFalse);
            }
            catch (Exception x)
            {
                throw ErroApresentacao.De(x, vigiaAbrir.Visto);
            }
        }

        dynamic ss = _pres.SlideShowSettings;
        ss.ShowType = ppShowTypeWindow;
        ss.ShowWithAnimation = msoTrue;
        ss.ShowWithNarration = msoTrue;
        ss.LoopUntilStopped = msoFalse;                 // durar até o fim e parar — nunca reiniciar
        ss.ShowMediaControls = msoFalse;
        try { ss.ShowScrollbar = msoFalse; } catch { }  // barra lateral no modo janela; nem toda versão expõe

        // The foreground window is taken before Run and restored at the end, so the user's focus
        // survives the start.
        IntPtr fg = W.GetForegroundWindow();
        // Visible PowerPoint windows are recorded before Run, so FindWindows can tell which
        // windows the slideshow created.
        var antes = JanelasDoPowerPoint();
        using (var watch = new Sentinela(antes))
        using (var vigiaRun = new VigiaDialogos("iniciar o slideshow de " + nome, 2500))
        {
            W.LockSetForegroundWindow(W.LSFW_LOCK);                                         // a janela do PPT não rouba o foco enquanto nasce
            try { _ssw = ss.Run(); }
            catch (Exception x) { throw ErroApresentacao.De(x, vigiaRun.Visto); }
            finally { W.LockSetForegroundWindow(W.LSFW_UNLOCK); }

            FindWindows(antes, excluir, watch);
            W.GetWindowThreadProcessId(TopHwnd, out uint pid); Pid = (int)pid;

            W.SetWindowPos(TopHwnd, new IntPtr(1), 0, 0, 0, 0, W.SWP_NOMOVE | W.SWP_NOSIZE | W.SWP_NOACTIVATE);
            HideFromTaskbar();
            Fit(w, h);
            Place(pos);
        }
        Focus.Restaurar(fg);
    }

    public void HideFromTaskbar()
    {
        try
        {
            long ex = W.GetWindowLongPtr(TopHwnd, W.GWL_EXSTYLE).ToInt64();
            // Returns early without touching InTaskbar.
            if ((ex & W.WS_EX_TOOLWINDOW) != 0) return;                     // já foi
            W.SetWindowLongPtr(TopHwnd, W.GWL_EXSTYLE, new IntPtr((ex | W.WS_EX_TOOLWINDOW) & ~W.WS_EX_APPWINDOW));
            // Hiding and then showing without activation makes the taskbar pick up the changed
            // extended style.
            W.ShowWindow(TopHwnd, W.SW_HIDE); W.ShowWindow(TopHwnd, W.SW_SHOWNA);       // aplica o estilo de verdade
            W.SetWindowPos(TopHwnd, IntPtr.Zero, 0, 0, 0, 0, W.SWP_NOMOVE | W.SWP_NOSIZE | W.SWP_NOACTIVATE | W.SWP_NOZORDER | W.SWP_FRAMECHANGED);
            InTaskbar = false;
        }
        catch (Exception x) { MainForm.Log("toolwindow: " + x.Message); }
    }

    // Protegida: permissão (IRM) ativa na apresentação ou janela com afinidade de exibição que bloqueia a captura.
    public bool Protected
    {
        get
        {
            bool ir = false;                            // permissão ativa (IRM)
            try { ir = (bool)_pres.Permission.Enabled; } catch { }
            bool afinidade = false;                           // afinidade de exibição na janela do slideshow
            try { uint aff;
                  // Any nonzero affinity counts as protected. If the call fails or throws, the
                  // value stays false.
                  afinidade = W.GetWindowDisplayAffinity(TopHwnd, out aff) && aff != 0; } catch { }
            return ir || afinidade;
        }
    }
}
