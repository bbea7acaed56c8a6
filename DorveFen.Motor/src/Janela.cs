/*
 * Creates a borderless popup window through user32 and keeps it placed and in z-order. The window
 * class is registered once, on the first construction, and every later window reuses it. A static
 * dictionary maps each handle to its instance, so the one static window procedure can mark the
 * instance that was asked to close. The same procedure sets a flag on every live window when the
 * display layout changes. The thread that creates a window must also call Bombear, because the
 * message loop runs on that thread.
 */
using System.Runtime.InteropServices;

namespace DorveFen.Motor;

/// <summary>
/// A janela da saída: sem borda, em (X, Y) com W×H; em tela, cobre o monitor inteiro. Nasce e vive
/// na thread do quadro, que esvazia a fila de mensagens com <see cref="Bombear"/>. Fechar (Alt+F4)
/// só marca <see cref="Fechada"/>: quem solta é o motor. Mudança de monitores marca
/// <see cref="TelasMudaram"/>.
/// </summary>
internal sealed class Janela : IDisposable
{
    public int X { get; private set; }
    public int Y { get; private set; }
    public int W { get; private set; }
    public int H { get; private set; }
    public bool Tela { get; }
    public bool Topmost { get; private set; }
    public bool Fechada { get; private set; }
    public bool TelasMudaram;
    public nint Hwnd { get; private set; }

    const string Classe = "DorveFen.Motor.Saida";
    /// <summary>
    /// Entries go in only after CreateWindowExW returns and come out before DestroyWindow. Messages
    /// sent during creation or destruction therefore find no instance here.
    /// </summary>
    static readonly Dictionary<nint, Janela> vivas = new();
    // O delegado fica vivo enquanto o processo existir: o Windows chama por ele.
    static readonly WndProcFn proc = Processar;
    static bool registrada;

    public Janela(int x, int y, int w, int h, bool tela, string titulo, bool topmost)
    {
        X = x; Y = y; W = w; H = h; Tela = tela; Topmost = topmost;
        nint inst = GetModuleHandleW(null);
        if (!registrada)
        {
            var wc = new WNDCLASSEXW
            {
                cbSize = (uint)Marshal.SizeOf<WNDCLASSEXW>(),
                lpfnWndProc = Marshal.GetFunctionPointerForDelegate(proc),
                hInstance = inst,
                hCursor = LoadCursorW(0, 32512),           // IDC_ARROW
                hbrBackground = GetStockObject(4),          // BLACK_BRUSH
                lpszClassName = Classe,
            };
            // RegisterClassExW returns atom 0 on failure. SetLastError on the import is what lets
            // GetLastWin32Error report the reason.
            if (RegisterClassExW(ref wc) == 0) throw new InvalidOperationException("janela: RegisterClassEx falhou (" + Marshal.GetLastWin32Error() + ")");
            registrada = true;
        }
        // WS_POPUP gives no caption or border. The only extended style is topmost, when asked.
        Hwnd = CreateWindowExW(topmost ? WS_EX_TOPMOST : 0, Classe, titulo, WS_POPUP, x, y, w, h, 0, 0, inst, 0);
        if (Hwnd == 0) throw new InvalidOperationException("janela: CreateWindowEx falhou (" + Marshal.GetLastWin32Error() + ")");
        vivas[Hwnd] = this;
        ShowWindow(Hwnd, 5);                                // SW_SHOW
        UpdateWindow(Hwnd);
    }

    /// <summary>Move e redimensiona sem recriar; <paramref name="topmost"/> null mantém o que está.</summary>
    public void Mover(int x, int y, int w, int h, bool? topmost = null)
    {
        if (topmost is bool t) Topmost = t;
        X = x; Y = y; W = w; H = h;
        // With topmost null, SWP_NOZORDER makes Windows ignore the insert-after handle, so
        // Mover(0, 0, 1920, 1080) keeps the current z-order. Passing false sends HWND_NOTOPMOST
        // and drops the window out of the topmost band.
        SetWindowPos(Hwnd, topmost is null ? 0 : Topmost ? HWND_TOPMOST : HWND_NOTOPMOST, x, y, w, h,
            SWP_NOACTIVATE | (topmost is null ? SWP_NOZORDER : 0));
    }

    public void DefinirTopmost(bool on)
    {
        Topmost = on;
        SetWindowPos(Hwnd, on ? HWND_TOPMOST : HWND_NOTOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
    }

    /// <summary>Traz a janela para a frente.</summary>
    public void Trazer()
    {
        ShowWindow(Hwnd, 5);
        // A window that is not topmost goes to HWND_TOP, so bringing it forward never makes it
        // topmost. Without SWP_NOACTIVATE, this call also activates the window.
        SetWindowPos(Hwnd, Topmost ? HWND_TOPMOST : HWND_TOP, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE);
        SetForegroundWindow(Hwnd);
    }

    /// <summary>Despacha as mensagens pendentes da thread, sem esperar.</summary>
    public static void Bombear()
    {
        // A null window handle takes messages for every window of the calling thread, so one call
        // drains all Janela created there. With PM_REMOVE and PeekMessage, the loop returns as
        // soon as the queue is empty.
        while (PeekMessageW(out var m, 0, 0, 0, 1))           // PM_REMOVE
        {
            TranslateMessage(ref m);
            DispatchMessageW(ref m);
        }
    }

    public void Dispose()
    {
        if (Hwnd == 0) return;
        // Setting Hwnd to 0 afterwards turns a second Dispose into a no-op.
        vivas.Remove(Hwnd);
        DestroyWindow(Hwnd);
        Hwnd = 0;
    }

    static nint Processar(nint h, uint msg, nint w, nint l)
    {
        // j stays null for a handle that is not in vivas, such as messages that arrive while the
        // window is being created.
        vivas.TryGetValue(h, out var j);
        switch (msg)
        {
            case WM_CLOSE:
                if (j != null) j.Fechada = true;
                // Returning 0 instead of passing WM_CLOSE to DefWindowProcW keeps the window
                // alive. The default handling would destroy it.
                return 0;
            case WM_DISPLAYCHANGE:
                // All live windows are flagged, whichever handle received the message.
                foreach (var v in vivas.Values) v.TelasMudaram = true;
                break;
        }
        return DefWindowProcW(h, msg, w, l);
    }

    // ---- user32 ----

    const uint WS_POPUP = 0x80000000, WS_EX_TOPMOST = 0x8;
    const uint WM_CLOSE = 0x10, WM_DISPLAYCHANGE = 0x7E;
    const uint SWP_NOSIZE = 0x1, SWP_NOMOVE = 0x2, SWP_NOZORDER = 0x4, SWP_NOACTIVATE = 0x10;
    /// <summary>
    /// These are insert-after values for SetWindowPos, not real window handles.
    /// </summary>
    static readonly nint HWND_TOP = 0, HWND_TOPMOST = -1, HWND_NOTOPMOST = -2;

    delegate nint WndProcFn(nint h, uint msg, nint w, nint l);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct WNDCLASSEXW
    {
        public uint cbSize, style;
        public nint lpfnWndProc;
        public int cbClsExtra, cbWndExtra;
        public nint hInstance, hIcon, hCursor, hbrBackground;
        public string? lpszMenuName;
        public string lpszClassName;
        public nint hIconSm;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct MSG
    {
        public nint hwnd;
        public uint message;
        public nint wParam, lParam;
        public uint time;
        public int x, y;
        public uint lPrivate;
    }

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)] static extern ushort RegisterClassExW(ref WNDCLASSEXW wc);
    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern nint CreateWindowExW(uint exStyle, string classe, string titulo, uint style, int x, int y, int w, int h, nint pai, nint menu, nint inst, nint param);
    [DllImport("user32.dll")] static extern bool DestroyWindow(nint h);
    [DllImport("user32.dll")] static extern bool ShowWindow(nint h, int cmd);
    [DllImport("user32.dll")] static extern bool UpdateWindow(nint h);
    /// <summary>
    /// The height parameter is h2 because h already names the window handle.
    /// </summary>
    [DllImport("user32.dll")] static extern bool SetWindowPos(nint h, nint depois, int x, int y, int w, int h2, uint flags);
    [DllImport("user32.dll")] static extern bool SetForegroundWindow(nint h);
    [DllImport("user32.dll")] static extern nint LoadCursorW(nint inst, nint nome);
    [DllImport("user32.dll")] static extern bool PeekMessageW(out MSG m, nint h, uint min, uint max, uint remover);
    [DllImport("user32.dll")] static extern bool TranslateMessage(ref MSG m);
    [DllImport("user32.dll")] static extern nint DispatchMessageW(ref MSG m);
    [DllImport("user32.dll")] static extern nint DefWindowProcW(nint h, uint msg, nint w, nint l);
    [DllImport("gdi32.dll")] static extern nint GetStockObject(int i);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern nint GetModuleHandleW(string? nome);
}
