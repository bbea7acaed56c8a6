/*
 * Keeps the DorveFen window in front while PowerPoint is in use. Focus finds the app's own window,
 * tells whether a window belongs to the POWERPNT process, and retries bringing a window forward,
 * recording each outcome as text in Last. Sentinela runs its own thread with a WinEvent hook on
 * window-show events. It pushes each new top-level PowerPoint frame or slide-show window to the
 * bottom of the z-order without activating it, and collects those handles in Novas. The
 * constructor waits up to one second for the hook thread, and Dispose posts to that thread and
 * joins it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;

namespace DorveFen.Apresentacao;

/// <summary>
/// Devolve o primeiro plano à janela do DorveFen quando o PowerPoint o tomou.
/// </summary>
public static class Focus
{
    [DllImport("user32.dll")] private static extern bool AllowSetForegroundWindow(int pid);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr h);
    [DllImport("user32.dll")] private static extern bool BringWindowToTop(IntPtr h);
    [DllImport("user32.dll")] private static extern bool AttachThreadInput(uint a, uint b, bool attach);
    [DllImport("user32.dll")] public static extern bool IsWindow(IntPtr h);
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();

    // Janela principal do processo; na falta dela, a primeira janela visível do processo com "DorveFen" no título.
    public static IntPtr DorveFenWindow()
    {
        // Cast to uint so it compares directly with the owner id that W.GetWindowThreadProcessId
        // writes out.
        uint me = (uint)Environment.ProcessId;
        IntPtr found = IntPtr.Zero;
        try
        {
            // A zero MainWindowHandle, or any exception here, falls through to the enumeration
            // below.
            IntPtr h0 = Process.GetCurrentProcess().MainWindowHandle;
            if (h0 != IntPtr.Zero) return h0;
        }
        catch { }
        // Returning false from the callback stops the enumeration, so found keeps the first match;
        // it stays zero when nothing matches.
        W.EnumWindows((h, _) =>
        {
            uint p;
            W.GetWindowThreadProcessId(h, out p);
            if (p == me && W.IsWindowVisible(h) && W.Title(h).Contains("DorveFen"))
            {
                found = h;
                return false;
            }
            return true;
        }, IntPtr.Zero);
        return found;
    }

    /// <summary>
    /// False when no DorveFen window is found, because ReturnTo rejects a zero handle.
    /// </summary>
    public static bool ReturnToDorveFen() => ReturnTo(DorveFenWindow());

    /// <summary>Só age se o primeiro plano passou para o PowerPoint: volta para <paramref name="antes"/> se ela
    ///     ainda existir e estiver visível, senão para a janela do DorveFen.</summary>
    public static void Restaurar(IntPtr antes)
    {
        IntPtr agora = W.GetForegroundWindow();
        // Cases: antes is still in front, so nothing happens. A non-PowerPoint window is in front,
        // so it is also left alone. Otherwise, with PowerPoint in front or a zero foreground
        // value, focus goes to antes, or to DorveFenWindow when antes is zero, gone or hidden.
        if (agora == antes && antes != IntPtr.Zero) { Last = "ok (não mudou)"; return; }
        if (agora != IntPtr.Zero && !EhPowerPoint(agora)) { Last = "ok (não mudou)"; return; }
        ReturnTo(antes != IntPtr.Zero && IsWindow(antes) && W.IsWindowVisible(antes) ? antes : DorveFenWindow());
    }

    public static bool EhPowerPoint(IntPtr h)
    {
        // Matches by the owning process's name, case-insensitively; a zero handle or a failed
        // process lookup counts as not PowerPoint.
        if (h == IntPtr.Zero) return false;
        try
        {
            uint p;
            W.GetWindowThreadProcessId(h, out p);
            using var pr = Process.GetProcessById((int)p);
            return pr.ProcessName.Equals("POWERPNT", StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }   // fechando
    }

    /// <summary>
    /// Outcome text of the last ReturnTo or Restaurar, e.g. "ok", "ok (2ª tentativa)", "ok
    /// (attach)", "sem janela", "recusado pelo Windows" or an exception message.
    /// </summary>
    public static string Last = "";

    public static bool ReturnTo(IntPtr me)
    {
        try
        {
            if (me == IntPtr.Zero) { Last = "sem janela"; return false; }
            // Up to six attempts with a 120 ms pause after each failed one, about 0.72 s of
            // sleeping in all. Success needs both a true return and W.GetForegroundWindow then
            // returning me.
            for (int t = 0; t < 6; t++)
            {
                AllowSetForegroundWindow(-1);
                if (SetForegroundWindow(me) && W.GetForegroundWindow() == me) { Last = "ok" + (t > 0 ? $" ({t + 1}ª tentativa)" : ""); return true; }
                // Second route in each attempt: attach this thread's input to the thread owning
                // the current foreground value, raise and activate me, and always detach in
                // finally. It is skipped when that thread id is 0 or is this thread.
                uint atd = W.GetWindowThreadProcessId(W.GetForegroundWindow(), out _);
                uint meu = GetCurrentThreadId();
                if (atd != 0 && atd != meu && AttachThreadInput(meu, atd, true))
                {
                    try { BringWindowToTop(me); SetForegroundWindow(me); }
                    finally { AttachThreadInput(meu, atd, false); }
                    if (W.GetForegroundWindow() == me) { Last = "ok (attach)"; return true; }
                }
                Thread.Sleep(120);
            }
            Last = "recusado pelo Windows";
            return false;
        }
        catch (Exception e) { Last = e.Message; return false; }
    }
}

/// <summary>
/// Observa janelas de nível superior do PowerPoint (a principal e a da apresentação) que aparecem depois da
/// criação e as manda para o fundo sem ativá-las.
/// </summary>
public sealed class Sentinela : IDisposable
{
    /// <summary>
    /// Handles that existed before watching began; OnEvent never moves them.
    /// </summary>
    private readonly HashSet<IntPtr> _conhecidas;
    public Sentinela(IEnumerable<IntPtr> conhecidas)
    {
        _conhecidas = new HashSet<IntPtr>(conhecidas);
        // Keeping the delegate in a field stops it from being collected while native code can
        // still call it.
        _cb = OnEvent;
        _t = new Thread(Loop) { IsBackground = true, Name = "Apresentacao sentinela" };
        _t.Start();
        // Waits at most one second. If the thread hasn't started by then, construction still
        // returns and _tid may be zero.
        _pronto.Wait(1000);   // espera o hook ser instalado
    }
    private readonly Thread _t;
    /// <summary>
    /// Written by the hook thread and read by Dispose.
    /// </summary>
    private uint _tid;
    private IntPtr _hook;
    private readonly WinEventProc _cb;
    [DllImport("user32.dll")] private static extern IntPtr SetWinEventHook(uint min, uint max, IntPtr mod, WinEventProc cb, uint pid, uint tid, uint flags);
    [DllImport("user32.dll")] private static extern bool UnhookWinEvent(IntPtr h);
    [DllImport("user32.dll")] private static extern int GetMessage(out MSG m, IntPtr h, uint min, uint max);
    [DllImport("user32.dll")] private static extern bool TranslateMessage(ref MSG m);
    [DllImport("user32.dll")] private static extern IntPtr DispatchMessage(ref MSG m);
    [DllImport("user32.dll")] private static extern bool PostThreadMessage(uint tid, uint msg, IntPtr w, IntPtr l);
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();

    private readonly List<IntPtr> _novas = new();
    private readonly ManualResetEventSlim _pronto = new();
    /// <summary>
    /// Copy taken under the same lock that OnEvent uses, so callers can enumerate it freely.
    /// </summary>
    public IntPtr[] Novas { get { lock (_novas) return _novas.ToArray(); } }

    private void Loop()
    {
        // The id lets Dispose post to this thread; hook callbacks arrive through the message loop
        // below on this same thread.
        _tid = GetCurrentThreadId();
        // EVENT_OBJECT_SHOW, ignorando o próprio processo
        _hook = SetWinEventHook(32770, 32770, IntPtr.Zero, _cb, 0, 0, 2);
        // Set even when SetWinEventHook returned zero, so a failed hook doesn't make the
        // constructor wait the full second.
        _pronto.Set();
        // Runs until GetMessage returns 0 or -1; the unhook afterwards happens on the thread that
        // installed the hook.
        while (GetMessage(out var m, IntPtr.Zero, 0, 0) > 0) { TranslateMessage(ref m); DispatchMessage(ref m); }
        if (_hook != IntPtr.Zero) UnhookWinEvent(_hook);
    }

    private void OnEvent(IntPtr hook, uint ev, IntPtr hwnd, int idObject, int idChild, uint thread, uint time)
    {
        try
        {
            // Only events about a window itself (object and child ids 0) count.
            if (idObject != 0 || idChild != 0 || hwnd == IntPtr.Zero) return;
            const uint GA_ROOT = 2;
            // A window that isn't its own root is a child window and is ignored.
            if (W.GetAncestor(hwnd, GA_ROOT) != hwnd) return;
            // Each window is pushed down at most once; the lock guards _novas against concurrent
            // readers of Novas.
            lock (_novas) if (_conhecidas.Contains(hwnd) || _novas.Contains(hwnd)) return;
            string cls = W.ClassName(hwnd);
            // Only these two window classes are moved; any other class is left alone.
            if (cls != "PPTFrameClass" && cls != "screenClass") return;
            // The class check alone would also catch same-class windows from other programs; this
            // confirms the owner is POWERPNT.
            if (!Focus.EhPowerPoint(hwnd)) return;
            const uint SWP_NOSIZE = 0x0001, SWP_NOMOVE = 0x0002, SWP_NOACTIVATE = 0x0010;
            // The zero position and size are ignored because of SWP_NOMOVE and SWP_NOSIZE, and
            // SWP_NOACTIVATE leaves focus where it was.
            W.SetWindowPos(hwnd, new IntPtr(1), 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE);   // HWND_BOTTOM
            lock (_novas) _novas.Add(hwnd);
        }
        catch { }
    }

    public void Dispose()
    {
        // Posts message 0x0012 to the hook thread, but only if it recorded its id, then waits up
        // to one second for that thread to end.
        if (_tid != 0) PostThreadMessage(_tid, 0x0012, IntPtr.Zero, IntPtr.Zero);
        _t.Join(1000);
    }

    /// <summary>
    /// Sequential layout matching the native message record; GetMessage fills it, and it is only
    /// handed back to TranslateMessage and DispatchMessage.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MSG { public IntPtr hwnd; public uint message; public IntPtr wParam; public IntPtr lParam; public uint time; public int x; public int y; }
    private delegate void WinEventProc(IntPtr hook, uint ev, IntPtr hwnd, int idObject, int idChild, uint thread, uint time);
}
