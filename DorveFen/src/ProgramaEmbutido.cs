using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

namespace DorveFen;

/// <summary>
/// Base de qualquer programa que o DorveFen sabe abrir, encaixar e fechar.
/// A janela do programa é encaixada DENTRO da Form do editor com SetParent
/// e posicionada sobre a área que a tela pede.
/// Cada programa é uma classe pequena que herda daqui: diz onde está o .exe,
/// quais processos são dele, qual é a janela principal e como abri-lo sem
/// administrador. O resto (encontrar a janela, redimensionar, devolver, fechar)
/// é igual para todos.
/// </summary>
abstract class ProgramaEmbutido
{
    /// <summary>Nome que aparece nas mensagens.</summary>
    public abstract string Nome { get; }

    /// <summary>Caminho do .exe — ou <c>null</c> se o programa não está instalado.</summary>
    public abstract string? Caminho();

    /// <summary>Os processos que são ESTE programa, para mostrar "rodando" e para achar a janela.</summary>
    protected abstract Process[] ProcessosDoPrograma();

    /// <summary>
    /// É a janela principal do programa (não uma caixa de aviso, não a tela de carregamento)?
    /// </summary>
    protected abstract bool EhJanelaPrincipal(IntPtr h, string classe, string titulo);

    /// <summary>
    /// Abre o programa SEM rodar como administrador.
    /// Lança exceção com mensagem humana se não der para abrir.
    /// </summary>
    protected abstract Process? IniciarSemAdmin(string cam);

    /// <summary>Texto quando o alvo está elevado e não dá para encaixar.</summary>
    protected abstract string MsgElevado { get; }

    /// <summary>Quanto esperar a janela principal aparecer depois de abrir o programa.</summary>
    protected virtual int EsperaJanelaMs => 45000;

    /// <summary>Pausa depois que a janela aparece num programa recém-aberto, antes de encaixar.</summary>
    protected virtual int AssentarMs => 2500;

    /// <summary>Campos extras no /estado deste programa. <c>janela</c> é <c>IntPtr.Zero</c> quando não há janela.</summary>
    protected virtual void EstadoExtra(Dictionary<string, object?> d, IntPtr janela) { }

    public Process[] Processos() => ProcessosDoPrograma();

    Process? Iniciar(string cam) => IniciarSemAdmin(cam);
    string? CaminhoOuTeste() => Caminho();

    // ---- estado por programa -------------------------------------------------
    public bool Encaixado => encaixado;

    /// <summary>Janela encaixada no editor. Devolve <c>IntPtr.Zero</c> quando está solta ou fechada.</summary>
    public IntPtr Janela => encaixado ? hwnd : IntPtr.Zero;

    /// <summary>Última área pedida pela tela.</summary>
    public Rectangle UltimaPedida => ultimaPedida;

    // ---- enumeração de janelas e processos (P/Invoke) ------------------------
    protected delegate bool EnumProc(IntPtr h, IntPtr l);

    [DllImport("user32.dll")] protected static extern bool EnumWindows(EnumProc f, IntPtr l);
    [DllImport("user32.dll")] protected static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] protected static extern int GetClassName(IntPtr h, StringBuilder s, int n);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] protected static extern int GetWindowText(IntPtr h, StringBuilder s, int n);
    [DllImport("user32.dll")] protected static extern bool IsWindow(IntPtr h);
    [DllImport("user32.dll")] protected static extern bool IsWindowVisible(IntPtr h);
    [DllImport("user32.dll")] protected static extern bool IsIconic(IntPtr h);
    [DllImport("user32.dll")] protected static extern bool IsZoomed(IntPtr h);
    [DllImport("user32.dll")] protected static extern IntPtr GetWindow(IntPtr h, uint cmd);
    [DllImport("user32.dll")] protected static extern IntPtr GetParent(IntPtr h);
    [DllImport("user32.dll", SetLastError = true)] protected static extern IntPtr SetParent(IntPtr child, IntPtr parent);
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] protected static extern IntPtr GetWindowLongPtr(IntPtr h, int i);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")] protected static extern IntPtr SetWindowLongPtr(IntPtr h, int i, IntPtr v);
    [DllImport("user32.dll")] protected static extern bool SetWindowPos(IntPtr h, IntPtr after, int x, int y, int w, int hh, uint f);
    [DllImport("user32.dll")] protected static extern bool ShowWindowAsync(IntPtr h, int cmd);
    [DllImport("user32.dll")] protected static extern bool GetWindowPlacement(IntPtr h, ref WINDOWPLACEMENT p);
    [DllImport("user32.dll")] protected static extern bool SetWindowPlacement(IntPtr h, ref WINDOWPLACEMENT p);
    [DllImport("user32.dll")] protected static extern bool SetForegroundWindow(IntPtr h);
    [DllImport("user32.dll")] protected static extern bool PostMessage(IntPtr h, uint msg, IntPtr w, IntPtr l);
    [DllImport("user32.dll")] protected static extern bool GetClientRect(IntPtr h, out RECT r);
    [DllImport("user32.dll")] protected static extern int MapWindowPoints(IntPtr from, IntPtr to, ref RECT pts, int n);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern IntPtr OpenProcess(uint acesso, bool herda, uint pid);
    [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr h);
    [DllImport("advapi32.dll", SetLastError = true)]
    static extern bool OpenProcessToken(IntPtr p, uint acesso, out IntPtr t);
    [DllImport("advapi32.dll", SetLastError = true)]
    static extern bool GetTokenInformation(IntPtr t, int classe, out int valor, int tam, out int ret);

    protected struct POINT { public int X, Y; }
    /// <summary>
    /// Field order matters: L, T and R, B form two POINTs in a row, which lets MapWindowPoints
    /// convert the rectangle with a point count of 2.
    /// </summary>
    protected struct RECT { public int L, T, R, B; }
    /// <summary>
    /// Field order and sizes follow the native window placement layout. length must hold the struct
    /// size before each GetWindowPlacement call.
    /// </summary>
    protected struct WINDOWPLACEMENT
    {
        public int length;
        public int flags;
        public int showCmd;
        public POINT ptMin;
        public POINT ptMax;
        public RECT rcNormal;
    }

    IntPtr hwnd = IntPtr.Zero;
    DateTime ultimoSinal = DateTime.MinValue;

    // Um pedido de abrir por programa de cada vez (trava); travaJanela protege
    // o estado do encaixe entre abrir, mover e soltar.
    readonly object trava = new();
    readonly object travaJanela = new();
    static readonly List<ProgramaEmbutido> todos = new();

    protected ProgramaEmbutido()
    {
        lock (todos) todos.Add(this);
    }

    // ---- acesso comum a todos ----------------------------------------------
    /// <summary>
    /// A Form do DorveFen em si — a que é passada como <c>parent</c> no <c>SetParent</c>.
    /// </summary>
    public static MainForm? Form() => Application.OpenForms.OfType<MainForm>().FirstOrDefault(f => !f.IsDisposed);

    /// <summary>O WebView2 da tela (o que ocupa o formulário com Dock.Fill).</summary>
    static WebView2? WebPrincipal(Form f) => f.Controls.OfType<WebView2>().FirstOrDefault(w => w.Dock == DockStyle.Fill);

    /// <summary>
    /// Roda <paramref name="fn"/> na thread de UI da Form.
    /// </summary>
    public static T Ui<T>(Func<T> fn)
    {
        var f = Form() ?? throw new InvalidOperationException("Janela do DorveFen não encontrada.");
        // Invoke blocks until fn has run on the UI thread and passes its result back. Called on
        // the UI thread itself, fn runs directly.
        return f.InvokeRequired ? (T)f.Invoke(fn) : fn();
    }

    // ---- janela alvo: a "Form do DorveFen" e o viewport do WebView2 ----------
    static IntPtr formHwnd = IntPtr.Zero, webHwnd = IntPtr.Zero;

    /// <summary>
    /// Guarda o HWND da Form e o do WebView2 do DorveFen e instala os ganchos de saída.
    /// As áreas pedidas pela tela são coordenadas do WebView2 e são convertidas
    /// para a Form em <see cref="NaJanela"/>.
    /// </summary>
    public static void PrepararForm()
    {
        // This is the fast path: both handles are cached and still alive, so nothing is redone on
        // the UI thread.
        if (formHwnd != IntPtr.Zero && IsWindow(formHwnd)
            && webHwnd != IntPtr.Zero && IsWindow(webHwnd)) return;
        Ui(() =>
        {
            var f = Form()!;
            formHwnd = f.Handle;
            Ganchos(f);
            var wv = WebPrincipal(f);
            webHwnd = wv?.Handle ?? f.Handle;   // sem WebView2: o slot é a própria Form
            return 0;
        });
    }

    // ---- elevação: rodar como administrador e o Form não ---------------------
    protected const uint WM_CLOSE = 0x0010, WM_SYSCOMMAND = 0x0112;
    protected const int GWL_STYLE = -16, GWL_EXSTYLE = -20;
    protected const long WS_CHILD = 0x40000000, WS_POPUP = 0x80000000L,
        WS_CAPTION = 0x00C00000, WS_THICKFRAME = 0x00040000, WS_SYSMENU = 0x00080000,
        WS_MINIMIZEBOX = 0x00020000, WS_MAXIMIZEBOX = 0x00010000, WS_MINIMIZE = 0x20000000,
        WS_MAXIMIZE = 0x01000000, WS_VISIBLE = 0x10000000, WS_CLIPSIBLINGS = 0x04000000, WS_CLIPCHILDREN = 0x02000000;
    protected const long WS_EX_APPWINDOW = 0x00040000, WS_EX_WINDOWEDGE = 0x00000100,
        WS_EX_CLIENTEDGE = 0x00000200, WS_EX_DLGMODALFRAME = 0x00000001, WS_EX_STATICEDGE = 0x00020000;
    protected const uint SWP_NOSIZE = 0x0001, SWP_NOMOVE = 0x0002,
        SWP_NOACTIVATE = 0x0010, SWP_FRAMECHANGED = 0x0020, SWP_SHOWWINDOW = 0x0040,
        SWP_ASYNCWINDOWPOS = 0x4000;
    protected const int SW_HIDE = 0;
    protected const int SW_SHOWNORMAL = 1, SW_SHOWMINIMIZED = 2, SW_SHOWMAXIMIZED = 3, SW_SHOW = 5;
    protected const int SC_RESTORE = 0xF120;
    protected static readonly IntPtr HWND_TOP = IntPtr.Zero;

    /// <summary>
    /// O Windows não deixa um processo comum mexer na janela de um processo elevado.
    /// Devolve <c>true</c> quando o processo <paramref name="pid"/> roda elevado e o DorveFen não.
    /// </summary>
    public static bool AcimaDeMim(uint pid)
    {
        // If DorveFen itself runs elevated, it can handle any window, so nothing counts as above
        // it.
        if (Environment.IsPrivilegedProcess) return false;      // o DorveFen é que está em nível de administrador
        var ph = OpenProcess(0x1000, false, pid);               // PROCESS_QUERY_LIMITED_INFORMATION
        if (ph == IntPtr.Zero) return true;                     // Access is denied (proc. elevado): o mais seguro é tratar como elevado
        try
        {
            // Only access denied (5) counts as elevated here. Any other failure to open the token
            // reports not elevated.
            if (!OpenProcessToken(ph, 0x0008, out var tk)) return Marshal.GetLastWin32Error() == 5;   // TOKEN_QUERY
            try
            {
                // TokenElevation is a 4-byte value. If the call fails, the result is false.
                return GetTokenInformation(tk, 20, out var e, 4, out _) && e != 0;   // 20 = TokenElevation
            }
            finally { CloseHandle(tk); }
        }
        finally { CloseHandle(ph); }
    }

    protected static uint PidDa(IntPtr h) { GetWindowThreadProcessId(h, out var pid); return pid; }

    /// <summary><see cref="AcimaDeMim"/> já amarrado ao pid da janela.</summary>
    public bool Elevada(IntPtr h) => h != IntPtr.Zero && AcimaDeMim(PidDa(h));

    /// <summary>Janelas VISÍVEIS dos processos dados, com suas classes e títulos, em ordem de cima para baixo.</summary>
    public static List<(IntPtr Hwnd, string ClasseJanela, string Titulo)> JanelasDe(IEnumerable<int> pids)
    {
        var set = new HashSet<uint>(pids.Select(x => (uint)x));
        var lista = new List<(IntPtr, string, string)>();
        EnumWindows((h, _) =>
        {
            GetWindowThreadProcessId(h, out var pid);
            if (!set.Contains(pid) || !IsWindowVisible(h)) return true;
            var cls = new StringBuilder(128);
            GetClassName(h, cls, 128);
            lista.Add((h, cls.ToString(), Titulo(h)));
            return true;   // não pára aqui: junta todas
        }, IntPtr.Zero);
        return lista;
    }

    protected static string Titulo(IntPtr h) { var b = new StringBuilder(256); GetWindowText(h, b, 256); return b.ToString(); }

    public IntPtr AcharJanela()
    {
        // With no process running, there is nothing to look for, so the zero handle comes back at
        // once.
        var pids = new HashSet<uint>(Processos().Select(p => (uint)p.Id));
        if (pids.Count == 0) return IntPtr.Zero;
        IntPtr melhor = IntPtr.Zero;            // a janela visível, de tamanho normal, com mais área
        long area = -1;
        EnumWindows((h, _) =>
        {
            GetWindowThreadProcessId(h, out var pid);
            if (!pids.Contains(pid) || !IsWindowVisible(h)) return true;
            var cls = new StringBuilder(128);
            GetClassName(h, cls, 128);
            var titulo = Titulo(h);
            if (titulo.Length == 0) return true;                    // sem título
            // GetWindow with 4 (GW_OWNER) asks for the owner.
            if (GetWindow(h, 4) != IntPtr.Zero) return true;        // GW_OWNER (4): janela com dono nunca é a principal
            if (!EhJanelaPrincipal(h, cls.ToString(), titulo)) return true;   // a política de cada programa
            WINDOWPLACEMENT wp = new() { length = Marshal.SizeOf<WINDOWPLACEMENT>() };
            GetWindowPlacement(h, ref wp);
            // The size comes from rcNormal, the restored rectangle, so a minimized or maximized
            // window is ranked by its normal size. The long cast keeps the product from
            // overflowing int.
            long a = (long)(wp.rcNormal.R - wp.rcNormal.L) * (wp.rcNormal.B - wp.rcNormal.T);
            if (a > area) { area = a; melhor = h; }
            return true;                                 // entre as visíveis fica a de maior área
        }, IntPtr.Zero);
        return melhor;
    }

    /// <summary>Esquece a janela se ela não existe mais.</summary>
    void Conferir()
    {
        if (hwnd != IntPtr.Zero && !IsWindow(hwnd))
        {
            hwnd = IntPtr.Zero;
            encaixado = false;
            visivel = false;
        }
    }

    public Dictionary<string, object?> Estado()
    {
        Conferir();
        var cam = CaminhoOuTeste();
        bool rodando = Processos().Length != 0;
        // An embedded window is reported from the stored handle. Otherwise a search happens only
        // while a process is running.
        IntPtr janela = encaixado ? hwnd : rodando ? AcharJanela() : IntPtr.Zero;
        // Elevation is only checked for windows that are not embedded. An embedded window already
        // passed that check in Abrir.
        bool elevado = !encaixado && Elevada(janela);
        var d = new Dictionary<string, object?>
        {
            ["ok"] = true,
            ["instalado"] = cam != null,
            ["caminho"] = cam ?? "",
            ["rodando"] = rodando,
            ["janela"] = janela != IntPtr.Zero,
            ["titulo"] = janela != IntPtr.Zero ? Titulo(janela) : "",
            ["encaixado"] = encaixado,
            ["visivel"] = visivel,
            ["elevado"] = elevado,
            ["avisoElevado"] = elevado ? MsgElevado : ""
        };
        // A failure in the extra fields is logged and the common state is still returned.
        try { EstadoExtra(d, janela); }
        catch (Exception ex) { MainForm.Log(Nome + " estado: " + ex.Message); }
        return d;
    }

    protected static bool Esperar(Func<bool> cond, int ms)
    {
        var fim = DateTime.Now.AddMilliseconds(ms);
        // The check polls every 100 ms. A last check after the deadline means a condition that
        // became true during the final sleep still counts.
        while (DateTime.Now < fim) { if (cond()) return true; Thread.Sleep(100); }
        return cond();
    }

    volatile bool encaixado = false;    // janela alvo dentro do form
    volatile bool visivel = false;      // mostrada dentro do quadro do editor
    volatile bool quadroNovo = false;   // logo depois de encaixar: redesenhar a moldura no primeiro mover
    long estiloOrig, exOrig;            // estilos da janela, para devolver
    IntPtr paiOrig;                     // pai original da janela alvo
    WINDOWPLACEMENT placOrig;           // posição normal DELA, para devolver
    RECT ultimaArea;                    // área usada na última vez que o quadro andou
    Rectangle ultimaPedida;             // área pedida por último pela tela

    /// <summary>Abre (se preciso) o programa e encaixa a janela principal dele na área pedida.</summary>
    public object Abrir(Rectangle area)
    {
        // The zero timeout makes a second open request for the same program return at once with a
        // message instead of waiting behind the first.
        if (!Monitor.TryEnter(trava, 0))
            return new { ok = false, erro = "O " + Nome + " já está sendo aberto. Aguarde." };
        try
        {
            Conferir();
            PrepararForm();
            // Already embedded: the request only moves the window, and Mover's result is returned
            // instead of the state.
            if (encaixado) return Mover(area, true);
            var cam = CaminhoOuTeste();
            var h = AcharJanela();
            if (h == IntPtr.Zero)
            {
                if (cam == null)
                    return new { ok = false, instalado = false, erro = "O " + Nome + " não está instalado neste computador." };
                bool abriuAgora = false;
                // The program is started only when none of its processes run. If one is running
                // without a window, the code just waits for it. An exception from Iniciar leaves
                // Abrir, and the finally still releases the lock.
                if (Processos().Length == 0)
                {
                    Iniciar(cam);
                    abriuAgora = true;
                }
                // h is assigned inside the condition, so after the wait it holds the window that
                // was found, or zero.
                Esperar(() => (h = AcharJanela()) != IntPtr.Zero, EsperaJanelaMs);
                if (h == IntPtr.Zero)
                    return new { ok = false, instalado = true, rodando = Processos().Length != 0,
                        erro = "O " + Nome + " está aberto, mas a janela principal não apareceu a tempo. Tente de novo em alguns segundos." };
                if (abriuAgora)
                {
                    // A freshly started program gets AssentarMs before embedding. The window is
                    // looked up again after the pause and may come back as zero, which the next
                    // check handles.
                    Thread.Sleep(AssentarMs);
                    h = AcharJanela();
                }
                if (h == IntPtr.Zero)
                    return new { ok = false, erro = "A janela do " + Nome + " sumiu enquanto abria. Tente de novo." };
            }
            if (Elevada(h))
                return new { ok = false, elevado = true, rodando = true, erro = MsgElevado };
            var erro = Encaixar(h, area);
            if (erro != null) return new { ok = false, erro };
            return Estado();
        }
        finally { Monitor.Exit(trava); }
    }

    /// <summary>Tira a moldura da janela e a põe dentro da Form. Devolve a mensagem de erro, ou <c>null</c>.</summary>
    string? Encaixar(IntPtr h, Rectangle area)
    {
        lock (travaJanela)
        {
            // Placement and parent are saved before any restore below, so Soltar can hand back a
            // window that was maximized.
            placOrig = new WINDOWPLACEMENT { length = Marshal.SizeOf<WINDOWPLACEMENT>() };
            GetWindowPlacement(h, ref placOrig);
            paiOrig = GetParent(h);
            // Minimized or maximized windows are restored first. A window restored from minimized
            // can come back maximized, so maximized is checked and restored a second time.
            if (IsIconic(h) || IsZoomed(h))
            {
                PostMessage(h, WM_SYSCOMMAND, (IntPtr)SC_RESTORE, IntPtr.Zero);
                Esperar(() => !IsIconic(h), 4000);
                if (IsZoomed(h))
                {
                    PostMessage(h, WM_SYSCOMMAND, (IntPtr)SC_RESTORE, IntPtr.Zero);
                    Esperar(() => !IsZoomed(h), 3000);
                }
            }
            estiloOrig = GetWindowLongPtr(h, GWL_STYLE);
            exOrig = GetWindowLongPtr(h, GWL_EXSTYLE);
            // The frame, system menu, popup and min/max state bits are removed, and WS_CHILD is
            // added so the window lives inside the Form.
            long estilo = estiloOrig & ~(WS_POPUP | WS_CAPTION | WS_THICKFRAME | WS_SYSMENU
                | WS_MINIMIZEBOX | WS_MAXIMIZEBOX | WS_MINIMIZE | WS_MAXIMIZE);
            estilo |= WS_CHILD | WS_CLIPSIBLINGS | WS_CLIPCHILDREN;
            long ex = exOrig & ~(WS_EX_APPWINDOW | WS_EX_WINDOWEDGE | WS_EX_CLIENTEDGE
                | WS_EX_DLGMODALFRAME | WS_EX_STATICEDGE);
            // The window is hidden before its styles change. It stays hidden until Mover shows it
            // with SWP_SHOWWINDOW.
            ShowWindowAsync(h, SW_HIDE);
            SetWindowLongPtr(h, GWL_STYLE, (IntPtr)estilo);
            SetWindowLongPtr(h, GWL_EXSTYLE, (IntPtr)ex);
            // A zero return alone does not mean failure. Failure is decided by whether the parent
            // is actually the Form.
            if (SetParent(h, formHwnd) == IntPtr.Zero && GetParent(h) != formHwnd)
            {
                // The error code is read first, before the calls below can overwrite it.
                int err = Marshal.GetLastWin32Error();
                // On failure the original styles go back and SWP_FRAMECHANGED redraws the frame.
                // SWP_SHOWWINDOW shows the window again, since it was hidden above.
                SetWindowLongPtr(h, GWL_STYLE, (IntPtr)estiloOrig);
                SetWindowLongPtr(h, GWL_EXSTYLE, (IntPtr)exOrig);
                SetWindowPos(h, HWND_TOP, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_FRAMECHANGED | SWP_SHOWWINDOW);
                MainForm.Log($"{Nome}: SetParent falhou ({err})");
                // Error 5 is access denied, which is reported with the program's elevation
                // message.
                return err == 5 ? MsgElevado : $"O Windows não deixou encaixar a janela (erro {err}).";
            }
            hwnd = h;
            encaixado = true;
            visivel = true;
            // quadroNovo makes the first Mover send SWP_FRAMECHANGED so the new frameless style is
            // applied. ultimaArea is cleared so that first Mover never skips SetWindowPos.
            quadroNovo = true;
            ultimaArea = default;
        }
        // Mover takes travaJanela itself, so it is called after the lock is released.
        Mover(area, true);
        return null;
    }

    /// <summary>Converte a área do WebView2 para coordenadas da Form, cortada ao viewport.</summary>
    protected static RECT NaJanela(Rectangle a)
    {
        // The requested area is in WebView2 client coordinates. It is clipped to that client area
        // and then mapped into Form coordinates. Example: a = (-10, 20, 300, 200) with an 800x600
        // client becomes L=0, T=20, R=290, B=220 before the mapping.
        GetClientRect(webHwnd, out var cli);
        var r = new RECT
        {
            L = Math.Max(a.X, 0),
            T = Math.Max(a.Y, 0),
            R = Math.Min(a.Right, cli.R),
            B = Math.Min(a.Bottom, cli.B)
        };
        MapWindowPoints(webHwnd, formHwnd, ref r, 2);
        return r;
    }

    public static Rectangle NaJanelaRet(Rectangle a)
    {
        var r = NaJanela(a);
        return new Rectangle(r.L, r.T, r.R - r.L, r.B - r.T);
    }

    /// <summary>Põe a janela encaixada sobre a área pedida, ou a esconde.</summary>
    public object Mover(Rectangle area, bool ver)
    {
        // The signal time and the requested area are recorded even when nothing is embedded. The
        // watchdog in Ganchos measures silence from ultimoSinal.
        ultimoSinal = DateTime.Now;
        ultimaPedida = area;
        lock (travaJanela)
        {
            Conferir();
            if (!encaixado)
                return new { ok = false, encaixado = false, erro = "O " + Nome + " não está encaixado." };
            var r = NaJanela(area);
            // The window is shown only if the clipped area is more than 40 px in both directions
            // and the Form is not minimized. An area clipped to nothing gives a zero or negative
            // size and falls through to the hide branch.
            if (ver && r.R - r.L > 40 && r.B - r.T > 40 && !IsIconic(formHwnd))
            {
                // An unchanged area on a visible window skips SetWindowPos, so repeated /mover
                // calls with the same area cost nothing. SWP_FRAMECHANGED is sent only on the
                // first show after embedding or after being hidden.
                if (!r.Equals(ultimaArea) || !visivel)
                    SetWindowPos(hwnd, HWND_TOP, r.L, r.T, r.R - r.L, r.B - r.T,
                        SWP_NOACTIVATE | SWP_SHOWWINDOW | SWP_ASYNCWINDOWPOS | (visivel && !quadroNovo ? 0 : SWP_FRAMECHANGED));
                ultimaArea = r;
                visivel = true;
                quadroNovo = false;
            }
            else if (visivel)
            {
                ShowWindowAsync(hwnd, SW_HIDE);
                visivel = false;
                // Clearing ultimaArea forces the next show to call SetWindowPos even if the area
                // is the same.
                ultimaArea = default;
            }
            return new { ok = true, encaixado = true, visivel };
        }
    }

    /// <summary>Devolve a janela ao pai, aos estilos e à posição de antes do encaixe.</summary>
    public void Soltar(bool frente)
    {
        lock (travaJanela)
        {
            Conferir();
            // A window that vanished, or was never embedded, just clears the flag. There is
            // nothing to hand back.
            if (!encaixado || hwnd == IntPtr.Zero)
            {
                encaixado = false;
                return;
            }
            var h = hwnd;
            try
            {
                ShowWindowAsync(h, SW_HIDE);
                SetParent(h, paiOrig);
                // Minimized, maximized and visible are stripped from the saved style. Visibility
                // and the maximized state come back through SetWindowPlacement and ShowWindowAsync
                // below.
                SetWindowLongPtr(h, GWL_STYLE, (IntPtr)(estiloOrig & ~(WS_MINIMIZE | WS_MAXIMIZE | WS_VISIBLE)));
                SetWindowLongPtr(h, GWL_EXSTYLE, (IntPtr)exOrig);
                var wp = placOrig;
                // Only maximized is kept from the saved placement. A window saved minimized comes
                // back normal.
                if (wp.showCmd != SW_SHOWMAXIMIZED) wp.showCmd = SW_SHOWNORMAL;
                wp.flags = 0;
                SetWindowPlacement(h, ref wp);
                SetWindowPos(h, HWND_TOP, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_FRAMECHANGED | SWP_SHOWWINDOW);
                ShowWindowAsync(h, wp.showCmd == SW_SHOWMAXIMIZED ? SW_SHOWMAXIMIZED : SW_SHOW);
                if (frente) SetForegroundWindow(h);
            }
            catch (Exception ex)
            {
                MainForm.Log(Nome + " soltar: " + ex.Message);
            }
            // The embedded state is cleared even if restoring threw, so the window is never
            // treated as embedded again.
            encaixado = false;
            visivel = false;
            ultimaArea = default;
        }
    }

    public object Recarregar(Rectangle area)
    {
        Soltar(false);
        // There is a 400 ms pause between releasing and embedding again.
        Thread.Sleep(400);
        return Abrir(area);
    }

    /// <summary>Abre o programa fora do editor (ou solta e traz à frente o que está encaixado).</summary>
    public object AbrirSolto()
    {
        Conferir();
        if (encaixado)
        {
            Soltar(true);
            return new { ok = true, abriuAgora = false, instalado = true, soltou = true };
        }
        var h = AcharJanela();
        if (h != IntPtr.Zero)
        {
            // A minimized window is restored before it is brought to the front.
            if (IsIconic(h)) PostMessage(h, WM_SYSCOMMAND, (IntPtr)SC_RESTORE, IntPtr.Zero);
            SetForegroundWindow(h);
            return new { ok = true, abriuAgora = false, instalado = true, elevado = Elevada(h) };
        }
        // A process without a visible main window is reported as opening, and no second copy is
        // started.
        if (Processos().Length != 0)
            return new { ok = true, abriuAgora = false, instalado = true, abrindo = true };
        var cam = CaminhoOuTeste();
        if (cam == null)
            return new { ok = false, abriuAgora = false, instalado = false, erro = "O " + Nome + " não está instalado neste computador." };
        try
        {
            Iniciar(cam);
        }
        catch (Exception ex)
        {
            return new { ok = false, abriuAgora = false, instalado = true, erro = "O " + Nome + " não abriu: " + ex.Message };
        }
        return new { ok = true, abriuAgora = true, instalado = true, abrindo = true };
    }

    /// <summary>Solta e pede ao programa para fechar, esperando até 6s.</summary>
    public object Fechar()
    {
        Soltar(false);
        var h = AcharJanela();
        hwnd = IntPtr.Zero;
        if (h == IntPtr.Zero && Processos().Length == 0)
            return new { ok = true, fechado = true };
        // No WM_CLOSE is posted to an elevated window, and the result is still ok with a warning.
        if (h != IntPtr.Zero && Elevada(h))
            return new { ok = true, fechado = false,
                aviso = $"O {Nome} está aberto como administrador: o Windows não deixa o DorveFen fechá-lo. Feche pela própria janela do {Nome}." };
        if (h != IntPtr.Zero) PostMessage(h, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
        // The program counts as closed once its window is destroyed or hidden, waiting at most 6
        // s.
        bool fechado = h == IntPtr.Zero || Esperar(() => !IsWindow(h) || !IsWindowVisible(h), 6000);
        return new { ok = true, fechado,
            aviso = fechado ? "" : "O " + Nome + " ainda está aberto (talvez esteja pedindo confirmação na janela dele)." };
    }

    /// <summary>Disparado quando a Form do DorveFen está fechando.</summary>
    public static event Action? AoFecharDorveFen;

    /// <summary>Disparado a cada batida de 700ms do vigia, depois de esconder os encaixados que ficaram sem sinal.</summary>
    public static event Action? AoVigiar;

    static bool ganchos;

    /// <summary>
    /// Em toda forma de saída os programas encaixados voltam: fechar a Form,
    /// <c>Application.Exit</c> ou uma exceção sem tratamento.
    /// Também esconde os encaixados quando a Form é minimizada e, a cada 700ms,
    /// os que ficaram mais de 3s sem <c>/mover</c>.
    /// </summary>
    static void Ganchos(MainForm f)
    {
        // The hooks are static and installed only once, however many times PrepararForm runs.
        if (ganchos) return;
        ganchos = true;
        f.FormClosing += (_, _) => { SoltarTodosAoSair(); AoFecharDorveFen?.Invoke(); };
        Application.ApplicationExit += (_, _) => SoltarTodosAoSair();
        AppDomain.CurrentDomain.UnhandledException += (_, _) => SoltarTodosAoSair();
        f.Resize += (_, _) =>   // minimizada: esconde, o próximo /mover mostra de novo
        {
            // Only minimizing hides windows. visivel=false and a cleared ultimaArea make the next
            // /mover show and place the window again.
            if (f.WindowState != FormWindowState.Minimized) return;
            foreach (var p in Todos())
                if (p.visivel && p.hwnd != IntPtr.Zero)
                {
                    ShowWindowAsync(p.hwnd, SW_HIDE);
                    p.visivel = false; p.ultimaArea = default;
                }
        };

        // A Windows Forms Timer ticks on the UI thread that created it, and Ganchos runs inside
        // Ui.
        vigia = new System.Windows.Forms.Timer { Interval = 700 };   // esconde se a tela parar de chegar
        vigia.Tick += (_, _) =>
        {
            foreach (var p in Todos())
                if (p.encaixado && p.visivel && (DateTime.Now - p.ultimoSinal).TotalMilliseconds > 3000)
                {
                    ShowWindowAsync(p.hwnd, SW_HIDE);
                    p.visivel = false; p.ultimaArea = default;
                }
            AoVigiar?.Invoke();
        };
        vigia.Start();
    }

    static System.Windows.Forms.Timer? vigia;

    static List<ProgramaEmbutido> Todos()
    {
        lock (todos) return todos.ToList();
    }

    /// <summary>
    /// Solta todos os encaixados numa tarefa à parte e espera no máximo 5s,
    /// para o DorveFen fechar de qualquer modo.
    /// </summary>
    static void SoltarTodosAoSair()
    {
        // Releasing runs on a separate task while the calling thread keeps pumping messages. After
        // 5 s the method returns whether or not the task finished.
        var mine = Todos().Where(p => p.encaixado).ToList();
        if (mine.Count == 0) return;
        var t = Task.Run(() => { foreach (var p in mine) p.Soltar(false); });
        var ate = DateTime.Now.AddSeconds(5);
        while (!t.IsCompleted && DateTime.Now < ate)
        {
            // mantém as mensagens da thread de UI andando enquanto espera
            if (Application.MessageLoop) Application.DoEvents();
            t.Wait(15);
        }
    }

    /// <summary>Área x, y, w, h do corpo do pedido.</summary>
    public Rectangle Area(JsonElement d)
    {
        // Coordinates are rounded with Math.Round, which rounds halves to even: x 10.5 gives 10
        // and x 11.5 gives 12. Missing or non-numeric keys count as 0.
        if (d.ValueKind == JsonValueKind.Object)
            return new Rectangle((int)Math.Round(Num(d, "x")), (int)Math.Round(Num(d, "y")),
                (int)Math.Round(Num(d, "w")), (int)Math.Round(Num(d, "h")));
        return ultimaPedida;                // sem coordenadas no corpo, repete a área
    }

    public static double Num(JsonElement d, string k) =>
        d.ValueKind == JsonValueKind.Object && d.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0;
    /// <summary>
    /// Only JSON true or false are read. Any other value, or a missing key, gives padrao.
    /// </summary>
    public static bool Bool(JsonElement d, string k, bool padrao) =>
        d.ValueKind == JsonValueKind.Object && d.TryGetProperty(k, out var v)
            && (v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.False) ? v.ValueKind == JsonValueKind.True : padrao;
    /// <summary>
    /// Non-string values, missing keys and a JSON null all give an empty string.
    /// </summary>
    public static string Str(JsonElement d, string k) =>
        d.ValueKind == JsonValueKind.Object && d.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? "" : "";

    /// <summary>As rotas comuns a todos os programas; <c>null</c> quando a rota não é daqui.</summary>
    public object? RotaComum(string method, string resto, JsonElement d) => (method, resto) switch
    {
        ("GET", "estado") => Estado(),
        ("POST", "abrir") => Abrir(Area(d)),
        ("POST", "mover") => Mover(Area(d), Bool(d, "visivel", true)),
        ("POST", "soltar") => Soltou(),
        ("POST", "recarregar") => Recarregar(Area(d)),
        ("POST", "fechar") => Fechar(),
        _ => null
    };

    object Soltou()
    {
        Soltar(true);
        return Estado();
    }
}
