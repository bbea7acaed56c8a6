using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace DorveFen.Apresentacao
{
    /// <summary>
    /// Controla uma apresentação PowerPoint já aberta em SLIDESHOW dentro da janela nossa.
    /// Late binding (dynamic, sem Interop.PowerPoint no projeto).
    /// Estado guardado: _pres (Presentation), _ssw (SlideShowWindow), TopHwnd (raiz).
    /// </summary>
    public sealed partial class PptController : IDisposable
    {

        // ---------- comandos ----------
        public void Prev() { if ((int)View.State == ppSlideShowBlackScreen) View.State = ppSlideShowRunning; View.Previous(); }

        /// <summary>
        /// The black screen is cleared before jumping; msoTrue is for ResetSlide.
        /// </summary>
        public void Goto(int n) { if ((int)View.State == ppSlideShowBlackScreen) View.State = ppSlideShowRunning; View.GotoSlide(n, msoTrue); }

        public void Resume() { if ((int)View.State != ppSlideShowRunning) View.State = ppSlideShowRunning; }

        /// <summary>
        /// Any state other than black, including paused or white, turns black; only black turns
        /// back to running.
        /// </summary>
        public void Black() => View.State = ((int)View.State == ppSlideShowBlackScreen) ? ppSlideShowRunning : ppSlideShowBlackScreen; // alterna entre preto e running

        /// <summary>
        /// Status atual: (open, kind, path, slide, total, state, w, h, window, foreground, taskbar, protegido)
        /// state: "running"|"paused"|"black"|"white"|"done"|número do estado
        /// </summary>
        public object Status()
        {
            if (_ssw == null) return new { open = false };
            // Any COM or Win32 failure still reports open, with only the error message.
            try
            {
                var v = View;
                int st = (int)v.State;
                int idx = 0;
                try { idx = (int)v.CurrentShowPosition; } catch { }
                // Falls back to the current slide's index when the show position fails or is not
                // positive; if both fail, slide is reported as 0.
                if (idx <= 0) { try { idx = (int)v.Slide.SlideIndex; } catch { } }
                int total = (int)_pres!.Slides.Count;

                Interop.RECT cr; Interop.GetClientRect(ContentHwnd, out cr);
                Interop.RECT wr; Interop.GetWindowRect(TopHwnd, out wr);
                // Comparing root ancestors makes focus on any child of our window count as
                // foreground.
                bool fg = W.GetAncestor(W.GetForegroundWindow(), W.GA_ROOT) == TopHwnd;

                return new
                {
                    open = true, kind = "pptx", path = Path,
                    slide = idx, total = total, state = StateName(st),
                    w = cr.R - cr.L, h = cr.B - cr.T,
                    window = $"{wr.L},{wr.T},{wr.R},{wr.B}",
                    foreground = fg, taskbar = InTaskbar, protegido = Protected
                };
            }
            catch (Exception e) { return new { open = true, kind = "pptx", error = e.Message }; }
        }

        private static string StateName(int s) => s switch
        {
            1 => "running", 2 => "paused", 3 => "black", 4 => "white",
            5 => "done", _ => s.ToString()
        };
    }
}
