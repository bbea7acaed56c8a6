using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace DorveFen.Apresentacao
{
    /// <summary>
    /// O PowerPoint aberto NESTA execução — compartilhado pelos slots da apresentação.
    /// </summary>
    public sealed partial class PptController : IDisposable
    {

        public bool ProcessoVivo
        {
            get
            {
                // Without a known pid the process counts as alive, so only a pid that has exited
                // or can't be found reports dead.
                if (Pid <= 0) return true;
                try
                {
                    using (var processo = Process.GetProcessById(Pid))
                        return !processo.HasExited;
                }
                catch { return false; }
            }
        }

        /// <summary>
        /// Vivo de verdade: se a propriedade deixar de responder, o COM morreu.
        /// </summary>
        public bool AppViva()
        {
            if (_app == null) return false;
            // The count is never negative, so any answer means alive; the call itself is the
            // probe.
            try { return _app.Presentations.Count >= 0; }
            // COMException "RPC não está disponível" quando o PowerPoint fecha o app sozinho
            // (RPC_E_DISCONNECTED -2147417848).
            catch (Exception erro) when (ErroApresentacao.PowerPointMorreu(erro)) { return false; }
            catch { return true; }   // erro de "conectar" não é morte: não zera nem apresentação ao vivo nem mídia não encerrada
        }
        public void Descartar(string motivo)
        {
            // Solta cada referência COM de forma independente, sem consultar o PowerPoint.
            static void Solta(object o)
            {
                try
                {
                    if (o != null)
                        Marshal.FinalReleaseComObject(o);
                }
                catch { }
            }

            MainForm.Log($"apresentação: descartando o PowerPoint (pid {Pid}) — {motivo}");
            Solta(_ssw);
            Solta(_pres);
            Solta(_app);
            _ssw = null;
            _pres = null;
            _app = null;
            TopHwnd = ContentHwnd = IntPtr.Zero;
            InTaskbar = true;
            Pid = 0;
            lock (s_appLock)
            {
                // _counted ensures each instance decrements s_users once, whether through
                // Descartar or Dispose.
                if (_counted) { s_users--; _counted = false; }
                // Once no POWERPNT process is left, a PowerPoint opened later is not treated as
                // started by this app.
                if (Process.GetProcessesByName("POWERPNT").Length == 0)
                    s_weStarted = false;
            }
        }

        public void Close()
        {
            IntPtr emFoco = W.GetForegroundWindow();   // onde a interação está — o fechamento não pode roubar AQUI
            bool haviaShow = _ssw != null;

            // FinalReleaseComObject (não ReleaseComObject): solta todas as referências
            // RCW do objeto, não só uma.
            W.LockSetForegroundWindow(W.LSFW_LOCK);   // fechar a janela em foreground → Windows promove outra
            try
            {
                try
                {
                    if (_ssw != null) _ssw.View.Exit();         // pode ter sido fechada pelo usuário (X)
                }
                catch { }
                try { if (_pres != null) _pres.Close(); } catch { }
            }
            finally { W.LockSetForegroundWindow(W.LSFW_UNLOCK); }
            if (_ssw != null) Marshal.FinalReleaseComObject(_ssw);
            if (_pres != null) Marshal.FinalReleaseComObject(_pres);
            _ssw = null; _pres = null;
            TopHwnd = ContentHwnd = IntPtr.Zero;
            InTaskbar = true;
            Pid = 0;
            // Restores focus only when a show was actually closed.
            if (haviaShow) Focus.Restaurar(emFoco);
        }

        public void Dispose()
        {
            Close();
            // Só encerra o PowerPoint se foi o DorveFen que o abriu, nenhum outro slot
            // o usa e não há apresentação aberta nele.
            bool quitado = false;
            if (_app != null)   // Descartar("morreu") pode ter soltado o app já
                lock (s_appLock)
                {
                    if (_counted) { s_users--; _counted = false; }
                    // RPC_E_DISCONNECTED (-2147417848) acontece quando o PowerPoint
                    // fecha sozinho; o FinalReleaseComObject logo após solta o objeto.
                    int presentacoes = -1;
                    try
                    {
                        presentacoes = _app.Presentations.Count;
                        // Quits only when this app started PowerPoint, no slot still counts as a
                        // user and no presentation is open.
                        if (s_weStarted && s_users <= 0 && presentacoes == 0)
                        {
                            _app.Quit();
                            s_weStarted = false;
                            quitado = true;
                        }
                    }
                    catch (Exception e) { MainForm.Log("PowerPoint quit: " + e.Message); }
                    // Quit already cleared s_weStarted, so quitado keeps the "opened by DorveFen"
                    // flag correct in the log.
                    MainForm.Log($"apresentação: PowerPoint {(quitado ? "fechado" : "mantido")} (aberto pelo DorveFen={s_weStarted || quitado}, slots usando={s_users}, apresentações={presentacoes})");
                    Marshal.FinalReleaseComObject(_app);
                    _app = null;
                    // The second round collects objects whose finalizers ran in the first round,
                    // releasing their COM references as well.
                    GC.Collect(); GC.WaitForPendingFinalizers();
                    GC.Collect(); GC.WaitForPendingFinalizers();
                    if (quitado)
                    {
                        // Waits up to 24 × 250 ms = 6 s for the process to exit, collecting every
                        // fourth round (each second) to release leftover RCWs that keep PowerPoint
                        // open.
                        for (int t = 0; t < 24 && Process.GetProcessesByName("POWERPNT").Length > 0; t++)
                        {
                            Thread.Sleep(250);
                            if (t % 4 == 3) { GC.Collect(); GC.WaitForPendingFinalizers(); }
                        }

                        // Se só resta a janela vazia do PowerPoint, encerra o processo.
                        var janelas = JanelasDoPowerPoint();
                        if (Process.GetProcessesByName("POWERPNT").Length > 0)
                            MainForm.Log("apresentação: PowerPoint ainda vivo 6 s depois do Quit; janelas visíveis: " +
                                         string.Join(", ", janelas.Select(h => W.ClassName(h) + " '" + W.Title(h) + "'")));
                        // All() is true for an empty list, so with no visible windows the
                        // remaining POWERPNT processes are killed too.
                        if (janelas.All(h => W.ClassName(h) == "PPTFrameClass" && W.Title(h).Trim() == "PowerPoint"))
                            foreach (var p in Process.GetProcessesByName("POWERPNT"))
                                try { p.Kill(); MainForm.Log("apresentação: PowerPoint (sem apresentações e já com Quit) encerrado"); } catch { }
                    }
                }
        }
    }
}
