/*
 * Finds and sizes the PowerPoint slide-show window for the presentation held in `_pres` and
 * `_ssw`. FindWindows sets TopHwnd, ContentHwnd and WindowInfo. It tries the slide-show window's
 * own HWND first, then windows reported by the Sentinela, then an enumeration of POWERPNT
 * top-level windows. Fit reads ContentHwnd, so FindWindows must run before it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace DorveFen.Apresentacao;

/// <summary>Apresentação PowerPoint. Janela: PPTFrameClass → screenClass (verificado).</summary>
public sealed partial class PptController : IDisposable
{

    public int SlideCount
    {
        get
        {
            // Gives 0 when no presentation is open or the COM call throws.
            try { return _pres is null ? 0 : (int)_pres.Slides.Count; }
            catch { return 0; }
        }
    }

    public void ExportThumb(int n, string file, int width)
    {
        float w = (float)_pres!.PageSetup.SlideWidth, h = (float)_pres.PageSetup.SlideHeight;
        // Height keeps the slide's aspect ratio. For example, a 720x405 slide exported at width
        // 320 gives a height of 180. Math.Max stops a zero slide width from dividing by zero.
        _pres.Slides.Item(n).Export(file, "PNG", width, (int)Math.Round(width * h / Math.Max(1f, w)));
    }

    void FindWindows(HashSet<IntPtr> antes, ISet<IntPtr>? excluir, Sentinela sent)
    {
        excluir ??= new HashSet<IntPtr>();
        IntPtr wn = IntPtr.Zero;
        string via = "HWND";
        // If reading HWND fails, wn stays zero and the search loop below takes over. A handle
        // whose root window is excluded is also dropped.
        try { wn = new IntPtr((int)(_ssw!.HWND)); } catch { }
        if (wn != IntPtr.Zero && excluir.Contains(W.GetAncestor(wn, W.GA_ROOT))) wn = IntPtr.Zero;

        string nome = System.IO.Path.GetFileNameWithoutExtension(_abertoComo ?? Path!);
        StringBuilder tops = new();

        // Up to 40 passes. A pass that chooses nothing sleeps 75 ms, so the search gives up after
        // about three seconds.
        for (int tent = 0; tent < 40 && wn == IntPtr.Zero; tent++)
        {
            foreach (var h in sent?.Novas ?? Array.Empty<IntPtr>())
            {
                if (!excluir.Contains(h) && W.IsWindowVisible(h) && W.ClassName(h) == "PPTFrameClass"
                    && W.Title(h).Contains(nome, StringComparison.OrdinalIgnoreCase))
                { wn = h; via = "sentinela"; break; }
            }
            if (wn != IntPtr.Zero) break;

            var pids = Process.GetProcessesByName("POWERPNT").Select(p => (uint)p.Id).ToHashSet();
            IntPtr nova = IntPtr.Zero, qualquer = IntPtr.Zero;
            tops.Clear();
            W.EnumWindows((c, _) =>
            {
                W.GetWindowThreadProcessId(c, out uint pid);
                if (!pids.Contains(pid)) return true;
                string cls = W.ClassName(c);
                // Records the class of every POWERPNT top-level window, marking visible ones with
                // (v), for the exception message.
                tops.Append(cls).Append(W.IsWindowVisible(c) ? "(v) " : " ");
                if (excluir.Contains(c) || !W.IsWindowVisible(c)) return true;
                bool cand = cls == "screenClass"
                    || (cls == "PPTFrameClass" && W.Title(c).Contains(nome, StringComparison.OrdinalIgnoreCase));
                if (!cand) return true;
                // A candidate absent from `antes` is preferred. From the tenth pass on, the first
                // matching window of any age is accepted.
                if (!antes.Contains(c) && nova == IntPtr.Zero) nova = c;
                if (qualquer == IntPtr.Zero) qualquer = c;
                return true;
            }, IntPtr.Zero);
            if (nova != IntPtr.Zero) { wn = nova; via = "enum (nova)"; }
            else if (tent >= 10 && qualquer != IntPtr.Zero) { wn = qualquer; via = "enum (nome)"; }
            else Thread.Sleep(75);
        }

        if (wn == IntPtr.Zero) throw new Exception("janela do slideshow não encontrada (" + tops + ")");

        // o pixel vem do screenClass (child); se acharam o top, descem pra ele
        TopHwnd = W.GetAncestor(wn, W.GA_ROOT);
        ContentHwnd = wn;
        // When a top frame was matched, the first visible screenClass or mdiClass child becomes
        // the content window. Otherwise ContentHwnd stays wn.
        if (W.ClassName(wn) != "screenClass")
        {
            IntPtr found = IntPtr.Zero;
            W.EnumChildWindows(TopHwnd, (c, _) =>
            {
                string cls = W.ClassName(c);
                if ((cls == "screenClass" || cls == "mdiClass") && W.IsWindowVisible(c)) { found = c; return false; }
                return true;
            }, IntPtr.Zero);
            if (found != IntPtr.Zero) ContentHwnd = found;
        }

        StringBuilder sb = new();
        sb.Append(via + $" | top=0x{TopHwnd.ToInt64():X} [{W.ClassName(TopHwnd)}] content=0x{ContentHwnd.ToInt64():X} [{W.ClassName(ContentHwnd)}]; filhos: ");
        W.EnumChildWindows(TopHwnd, (c, _) =>
        {
            if (W.IsWindowVisible(c)) { Interop.GetClientRect(c, out var rr); sb.Append(W.ClassName(c)).Append($"({rr.R}x{rr.B}) "); }
            return true;
        }, IntPtr.Zero);
        WindowInfo = sb.ToString();
    }

    /// <summary>Pede ao PowerPoint que redimensione até o content ficar do tamanho pedido.</summary>
    public void Fit(int w, int h)
    {
        // Up to five resize attempts, 150 ms apart, stopping early once the client size matches.
        for (int i = 0; i < 5; i++)
        {
            Interop.GetClientRect(ContentHwnd, out var rc);
            int dw = rc.R - rc.L, dh = rc.B - rc.T;
            if (dw == w && dh == h) break;
            double slideW = (double)_ssw!.Width, slideH = (double)_ssw.Height;
            // Pixels per slide-show unit, with 2 used when the size is unknown. For example, 800
            // px at Width 600 gives sx 1.333. Asking for 1000 px then sets Width to 600 +
            // 200/1.333 = 750.
            double sx = dw > 0 ? dw / slideW : 2, sy = dh > 0 ? dh / slideH : 2;
            _ssw.Width = (float)(slideW + (w - dw) / sx);
            _ssw.Height = (float)(slideH + (h - dh) / sy);
            Thread.Sleep(150);
        }
    }
}
