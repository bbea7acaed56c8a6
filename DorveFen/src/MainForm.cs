using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Diagnostics;
using System.Drawing;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DorveFen;

/// Janela com uma página do app local. O app dentro da página é o de hoje (index.html);
/// uma ajudante nativa troca mensagens com ele e faz as coisas próprias do PC.
public class MainForm : Form {
    /// Domínio virtual onde as páginas ficam. Não sai da máquina; navegação para outra
    /// origem vai para o navegador de verdade.
    public const string Host = "app.dorvefen";

    // Compartilhado entre as janelas (Controle e palco): uma por processo basta.
    static CoreWebView2Environment env;
    readonly WebView2 web;
    readonly bool popup;
    /// <summary>
    /// Saved by FullScreen(true) and restored by FullScreen(false). Their zero defaults are Normal
    /// and None.
    /// </summary>
    FormWindowState preFsState;
    FormBorderStyle preFsBorder;
    // Escolha do operador ao fechar: deixar o motor rodando.
    bool manterMotor;
    // Página que a janela extra abre ao carregar.
    string inicial;
    // true quando o próprio app pôs a janela em tela cheia (e não a página).
    bool appFs;
    // Saída da tela cheia pelo F11 (só na janela principal).
    SaidaTelaCheia saida;

    public MainForm() : this(false) { }

    MainForm(bool popup) {
        web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.FromArgb(24, 24, 26) };
        this.popup = popup;
        Text = "DorveFen";
        Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!);
        BackColor = Color.FromArgb(24, 24, 26);
        Size = new(1400, 900);
        StartPosition = FormStartPosition.CenterScreen;
        // Fora da verificação a janela principal abre maximizada.
        if (!popup && !Verificacao.Ativo)
            WindowState = FormWindowState.Maximized;
        // Only the main window is set up for verification.
        if (!popup) Verificacao.Aplicar(this);
        Controls.Add(web);
    }

    /// Na verificação a janela nasce sem ativar (ninguém a rouba do que o usuário estava
    /// fazendo).
    protected override bool ShowWithoutActivation => Verificacao.Ativo;

    protected override CreateParams CreateParams {
        get {
            var p = base.CreateParams;
            if (Verificacao.Ativo) p.ExStyle |= 0x08000000 | 0x00080000 | 0x00000080 | 0x00000020; // NOACTIVATE | LAYERED | TOOLWINDOW | TRANSPARENT
            return p;
        }
    }

    /// Fora da verificação a janela segue como sempre foi.
    protected override void WndProc(ref Message m) {
        // During verification, messages that Verificacao handles never reach the base handler.
        if (Verificacao.Ativo && Verificacao.TratarMensagem(ref m)) return;
        base.WndProc(ref m);
    }

    /// <summary>
    /// The first call creates the environment and caches it, and every later window reuses it. The
    /// user data folder under LocalApplicationData keeps the page's storage between runs.
    /// </summary>
    static async Task<CoreWebView2Environment> Env() => env ??= await CoreWebView2Environment.CreateAsync(
        browserExecutableFolder: null,
        userDataFolder: Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorveFen", "WebView2"),
        options: new CoreWebView2EnvironmentOptions("--force_high_performance_gpu --disable-features=PrivateNetworkAccessSendPreflights,PrivateNetworkAccessRespectPreflightResults,BlockInsecurePrivateNetworkRequests"));

    protected override async void OnLoad(EventArgs e) {
        base.OnLoad(e);
        try {
            await web.EnsureCoreWebView2Async(await Env());
        } catch (WebView2RuntimeNotFoundException) {
            if (Verificacao.Ativo) {
                Verificacao.Falar("falta o WebView2 Runtime");
                // In verification there is no message box; the process reports exit code 7
                // instead.
                Environment.ExitCode = 7; Close(); return;
            }
            MessageBox.Show("Falta o Microsoft Edge WebView2 Runtime (vem com o Windows 10/11 atualizado).\nInstale em: https://go.microsoft.com/fwlink/p/?LinkId=2124703", "DorveFen", MessageBoxButtons.OK, MessageBoxIcon.Error);
            Close(); return;
        }
        var cw = web.CoreWebView2;
        // Setup registers the resource filter and the message handler before the first navigation.
        // Without that order, the first request to Host would find nothing to answer it.
        // A janela aberta pela própria página (sem "inicial") recebe o Setup de quem a abriu.
        if (!popup || inicial != null) Setup(cw);

        // A página pede "sair de tela cheia" ao apertar F11. Se ela não responder, a
        // saída é forçada aqui.
        if (!popup) saida = new SaidaTelaCheia(
            () => FormBorderStyle == FormBorderStyle.None || appFs,
            () => { try { cw.PostWebMessageAsJson("{\"tipo\":\"sair-tela-cheia\"}"); } catch { } },
            ForcarSaidaTelaCheia, Agendar);

        // A janela principal é a ponte até o motor.
        if (!popup) {
            // _ui must be set before anything below runs, because OnUi, AvisarMesa, MonitorDaMesa
            // and the full-screen statics all read it. Until it is set they do nothing or return
            // null or false.
            _ui = this;
            MotionSpout.Attach(cw);
            MotorMesa.Attach(cw);
            // Se você saiu do app em tela cheia, abre em tela cheia de novo.
            if (TelaCheiaGuardada()) AppTelaCheia(true);
            if (!Verificacao.Ativo) {
                IniciarPonteMotor();
                DorveFen.Nova.UsbAuto.Iniciar();
            }
        }
        if (!popup) {
            cw.Navigate($"https://{Host}/index.html");
            // The licence timer runs only for a logged-in user and never during verification.
            if (License.Current != null && !Verificacao.Ativo) StartLicenseTimer();
            Verificacao.IniciarAutoTeste(this, cw, Helper);
        } else if (inicial != null) cw.Navigate(inicial);
    }

    protected override void OnFormClosed(FormClosedEventArgs e) {
        base.OnFormClosed(e);
        if (!popup) PalcoJanela(null);
        if (!popup) Palco.AoFechar();
        if (!popup) Deck.AoFechar();
        if (!popup) OscRede.AoFechar();
        if (!popup) DmxRede.AoFechar();
        if (!popup) TimecodeRede.AoFechar();
        if (!popup) AgendaRede.AoFechar();
        if (!popup) Plateia.AoFechar();
        // Só a janela do Controle conversa com o motor; as outras nascem sem ponte.
        if (!popup) DorveFen.Nova.Rotas.FecharAoSair();
        if (!popup) MotorMesa.AoFechar();
        // The bridge closes last, using the choice the operator made in OnFormClosing.
        if (!popup) MotorPonte.Atual?.AoFechar(manterMotor);
    }

    /// Motor que roda em segundo plano e pode seguir depois de a janela fechar
    /// (ver OnFormClosing).
    void IniciarPonteMotor() {
        var motorDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorveFen", "motor");
        // An existing bridge is kept, so a repeated call does not create a second one.
        MotorPonte.Atual ??= new MotorPonte(MotorPonte.AcharExe(), motorDir);
        MotorPonte.AvisarPagina = AvisarMesa;
        MotorPonte.EnsaioLigado = () => EventoMesa.Ensaio;
        MotorPonte.MonitorDaMesa = () => MonitorDaMesa is { } t ? (t.X, t.Y, t.Width, t.Height) : null;
        MotorPonte.NomesMonitores = () => {
            // Nome de cada monitor, pelo nome GDI.
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Each entry must carry both "gdi" and "name". Entries where either is empty are
            // skipped, and a repeated GDI name, compared case-insensitively, keeps the last name.
            var l = JsonSerializer.SerializeToElement(Displays.List());
            if (l.TryGetProperty("displays", out var arr) && arr.ValueKind == JsonValueKind.Array)
                foreach (var m in arr.EnumerateArray()) {
                    var a = m.GetProperty("gdi").GetString() ?? "";
                    var n = m.GetProperty("name").GetString() ?? "";
                    if (a != "" && n != "") d[a] = n;
                }
            return d;
        };
        // Reconecta a um motor que tenha ficado rodando — pode demorar, por isso fora
        // da thread da janela.
        _ = Task.Run(() => { try { MotorPonte.Atual!.ReconectarSeRodando(); } catch (Exception e) { Log("motor: reconectar: " + e.Message); } });
    }

    protected override void OnFormClosing(FormClosingEventArgs e) {
        base.OnFormClosing(e);
        // There is no prompt for extra windows, for a close that is already cancelled, or during
        // verification.
        if (popup || e.Cancel || Verificacao.Ativo) return;

        // Com a saída do motor ligada, pergunta se o motor segue mostrando a imagem
        // depois que o DorveFen fechar.
        var motor = MotorPonte.Atual;
        // The dialog only appears while the engine is connected and its output is on. Otherwise
        // manterMotor stays false and the engine closes along with the window.
        if (motor == null || !motor.Conectado || !motor.SaidaAtiva) return;
        var r = MessageBox.Show(this,
            "O motor DorveFen está com a saída ligada (LED).\n\n" +
            "Sim (recomendado): o motor continua mostrando a imagem no LED. " +
            "Ao abrir o DorveFen de novo, ele reconecta no motor. " +
            "Se o DorveFen não voltar em 12 horas, o motor fecha sozinho.\n\n" +
            "Não: o motor fecha e a saída apaga agora.\n\n" +
            "Cancelar: voltar ao DorveFen.",
            "DorveFen · manter o motor rodando?",
            MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
        // Cancel keeps the window open. Yes keeps the engine running, and No sets false.
        if (r == DialogResult.Cancel) e.Cancel = true;
        else manterMotor = r == DialogResult.Yes;
    }

    /// A janela principal (Controle).
    static MainForm _ui;
    /// Janela de palco aberta (null = nenhuma).
    static MainForm palcoJanela;

    /// Abre o palco em janela preta no rect do monitor dele, ou fecha.
    public static void PalcoJanela(System.Drawing.Rectangle? r) => OnUi(() => {
        if (Verificacao.Ativo) return;
        // Sempre fecha a de antes (mudou o monitor ou fechou) antes de reabrir.
        var antiga = palcoJanela; palcoJanela = null;
        if (antiga != null && !antiga.IsDisposed) antiga.Close();
        if (r == null) return;
        var f = new MainForm(true) {
            inicial = $"https://{Host}/palco.html",
            FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual,
            Bounds = r.Value, TopMost = true, ShowInTaskbar = false,
            BackColor = Color.Black, Text = "DorveFen · Palco",
        };
        // The constructor's dark gray is replaced, so the stage shows black until its page paints.
        f.web.DefaultBackgroundColor = Color.Black;
        // Só limpa a referência se ela ainda for desta janela.
        f.FormClosed += (_, _) => { if (palcoJanela == f) palcoJanela = null; };
        palcoJanela = f;
        f.Show();
        f.Bounds = r.Value;   // reaplica o rect depois de mostrar
    });

    public static bool PalcoAberta => palcoJanela is { IsDisposed: false };

    public static Form? Principal => _ui;

    /// O monitor da janela principal. Lido na thread dela.
    public static System.Drawing.Rectangle? MonitorDaMesa {
        get {
            var f = _ui; if (f == null || f.IsDisposed) return null;
            // Invoke blocks the calling thread until the UI thread answers. If the window closes
            // during the call or the invoke throws, the result is null.
            try { return f.Invoke(() => Screen.FromControl(f).Bounds); } catch { return null; }
        }
    }

    void Setup(CoreWebView2 cw) {
        var s = cw.Settings;
        s.AreDevToolsEnabled = false;
        s.AreBrowserAcceleratorKeysEnabled = false;
        s.IsStatusBarEnabled = false;
        s.IsZoomControlEnabled = false;
        s.AreDefaultContextMenusEnabled = false;

        cw.AddWebResourceRequestedFilter($"https://{Host}/*", CoreWebView2WebResourceContext.All);
        cw.WebResourceRequested += (_, a) => {
            var path = Uri.UnescapeDataString(new Uri(a.Request.Uri).AbsolutePath.TrimStart('/'));
            if (path == "") path = "index.html";
            // A página do palco é montada aqui, não vem do pacote.
            if (path == "palco.html") {
                a.Response = cw.Environment.CreateWebResourceResponse(
                    new MemoryStream(System.Text.Encoding.UTF8.GetBytes(
                    $"<!doctype html><html lang=\"pt-BR\"><head><meta charset=\"utf-8\">"
                    + $"<meta name=\"viewport\" content=\"width=device-width,initial-scale=1,viewport-fit=cover\">"
                    + $"<meta name=\"referrer\" content=\"no-referrer\"><meta name=\"theme-color\" content=\"#000000\">"
                    + $"<title>DorveFen · Palco</title>"
                    + $"<link rel=\"stylesheet\" href=\"css/palco.css\"></head><body class=\"pl-page\">"
                    + $"<div id=\"palco\" class=\"pl-root\" data-auto=\"1\"></div>"
                    + $"<script src=\"js/palco-tela.js\"></script></body></html>")), 200, "OK",
                    "Content-Type: text/html; charset=utf-8\r\nCache-Control: no-store");
                return;
            }
            // When Pack.Files is null, every path except palco.html answers 404. no-store keeps
            // WebView2 from serving cached files after the pack changes.
            if (Pack.Files != null && Pack.Files.TryGetValue(path, out var bytes))
                a.Response = cw.Environment.CreateWebResourceResponse(
                    new MemoryStream(bytes), 200, "OK",
                    $"Content-Type: {Pack.Mime(path)}\r\nCache-Control: no-store");
            else
                a.Response = cw.Environment.CreateWebResourceResponse(new MemoryStream(), 404, "Not Found", "Content-Type: text/plain");
        };

        cw.AddScriptToExecuteOnDocumentCreatedAsync(
            $"window.LM_DESKTOP = {{ version: '{Application.ProductVersion.Split('+')[0]}', canal: '{Canal.Atual}' }};");

        cw.WebMessageReceived += async (_, a) => {
            // Messages from any other origin are dropped without a reply.
            if (new Uri(a.Source).Host != Host) return;   // só o que veio do app
            // This stays "" until the id is read, so an error raised earlier replies with an empty
            // id.
            string id = "";
            try {
                using var doc = JsonDocument.Parse(a.WebMessageAsJson);
                var root = doc.RootElement;
                // Quadro do motion: vai direto ao SpoutSender, sem resposta.
                if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("motionFrame", out JsonElement _)) { MotionSpout.Frame(); return; }
                // A message that is not an object or has no "ajudante" field is ignored without a
                // reply.
                if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("ajudante", out var ajudante)) return;
                id = root.TryGetProperty("id", out var i) ? i.GetString() ?? "" : "";
                var method = root.TryGetProperty("method", out var m) ? m.GetString() ?? "GET" : "GET";
                var route = ajudante.GetString() ?? "";
                // Rota que abre janela: não roda (senão encerra uma verificação à toa).
                if (Verificacao.RotaProibida(route)) {
                    cw.PostWebMessageAsJson(JsonSerializer.Serialize(new { id, ok = false, erro = "verificacao: rota que abre janela" }));
                    return;
                }
                // Clone is needed because the JsonDocument is disposed when this handler returns,
                // while the body may still be read on a pool thread after the await. With no
                // "body" the value is default, so its ValueKind is Undefined, and routes check
                // ValueKind before reading properties.
                var data = root.TryGetProperty("body", out var b) ? b.Clone() : default;

                object? result;
                if (route == "motionspout" && method == "POST") result = MotionSpout.Set(data);
                else if (MotorMesa.NaThreadDaInterface(route) && method == "POST") result = MotorMesa.Rota(method, route, data);
                // Rotas que abrem diálogo ou reiniciam o app rodam na thread da janela.
                else if (route == "logout" || route == "open-download" || route == "apres/pick" || route == "rzpick" || route.StartsWith("arquivo/")) result = Helper(method, route, data);
                else result = await Task.Run(() => Helper(method, route, data));
                // ok is false whenever Helper returns null, which is what an unknown route or
                // method gives.
                cw.PostWebMessageAsJson(JsonSerializer.Serialize(new { id, ok = result != null, body = result }));
                // The reply is posted first. The page reloads only when the serialized result
                // contains "ok":true, and the 1.5 s wait comes before the reload so the no-store
                // responses bring in the new content.
                if (route == "appupdate" && method == "POST" && result != null && JsonSerializer.Serialize(result).Contains("\"ok\":true")) {
                    await Task.Delay(1500);
                    cw.Reload();
                }
            } catch (Exception e) {
                Log("ajudante: " + e);
                // The error reply carries the id when it was already read, so the page can settle
                // the pending request.
                cw.PostWebMessageAsJson(JsonSerializer.Serialize(new { id, ok = false, erro = e.Message }));
            }
        };

        cw.PermissionRequested += (_, a) =>
            a.State = new Uri(a.Uri).Host == Host ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;

        // Link externo que tentar abrir janela nova cai no navegador de verdade em vez de
        // abrir uma janela de DorveFen.
        cw.NewWindowRequested += async (_, a) => {
            // Na verificação nenhuma janela nova abre.
            if (Verificacao.Ativo) { a.Handled = true; return; }
            if (new Uri(a.Uri).Host != Host) { a.Handled = true; OpenExternal(a.Uri); return; }
            // "popout=sim": a janela abre sem borda, ocupando outro monitor que não o desta.
            var popOut = a.Uri.Contains("popout=sim");
            // The handler awaits before it sets NewWindow, so the deferral keeps WebView2 waiting.
            // Without it WebView2 would go on with its default handling before the new window is
            // ready.
            var deferral = a.GetDeferral();
            var f = new MainForm(popup: true);
            var wf = a.WindowFeatures;
            // This picks the first screen that is not this window's. With a single monitor it is
            // null, and the pop-out falls back to the window features or the default placement.
            var screen = Screen.AllScreens.FirstOrDefault(sc => !sc.Equals(Screen.FromControl(this)));
            if (popOut && screen != null) {
                f.StartPosition = FormStartPosition.Manual;
                f.FormBorderStyle = FormBorderStyle.None;
                f.Bounds = screen.Bounds;
                // Ao sair da tela cheia volta a uma janela normal com borda.
                f.preFsBorder = FormBorderStyle.Sizable;
                f.preFsState = FormWindowState.Normal;
            } else if (wf.HasPosition && wf.HasSize) {
                f.StartPosition = FormStartPosition.Manual;
                // The requested size is raised to at least 400×300.
                f.Bounds = new Rectangle((int)wf.Left, (int)wf.Top, (int)Math.Max(wf.Width, 400), (int)Math.Max(wf.Height, 300));
            }
            f.Show();
            // Setup runs before NewWindow is assigned, so the resource filter and message handler
            // are in place before the opener's content loads into this view. The popup has no
            // "inicial", so its own OnLoad never navigates.
            await f.web.EnsureCoreWebView2Async(await Env());
            f.Setup(f.web.CoreWebView2);
            a.NewWindow = f.web.CoreWebView2;
            a.Handled = true;
            deferral.Complete();
        };

        // Navegação para fora do app vai para o navegador de verdade.
        cw.NavigationStarting += (_, a) => {
            var u = new Uri(a.Uri);
            // about:, blob: and data: URLs stay inside the window, and any other origin opens in
            // the browser.
            if (u.Host != Host && u.Scheme != "about" && u.Scheme != "blob" && u.Scheme != "data") {
                a.Cancel = true;
                OpenExternal(a.Uri);
            }
        };

        // window.close() (ex.: "voltar" na página do setup): fecha a janela de verdade.
        cw.WindowCloseRequested += (_, _) => Close();

        // O título da janela acompanha o da página.
        cw.DocumentTitleChanged += (_, _) => Text = cw.DocumentTitle;

        // Tela cheia pedida pela página, quando o app não está em tela cheia.
        cw.ContainsFullScreenElementChanged += (_, _) => {
            // While the app holds its own full screen, the page's full-screen changes are ignored.
            if (!appFs) FullScreen(cw.ContainsFullScreenElement);
        };
    }

    /// As sessões da mesa do evento ficam na pasta do usuário.
    static object Mesa(string method, string rota, JsonElement data) {
        // The folder is set again on every call before the route runs.
        EventoMesa.Pasta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "DorveFen", "Eventos");
        return EventoMesa.Rota(method, rota, data);
    }

    /// <summary>
    /// Prefix routes are checked before the switch, so a path such as "nova/..." never reaches it.
    /// The result is null when nothing matches the path and method.
    /// </summary>
    static object? Helper(string method, string path, JsonElement data) {
        if (path.StartsWith("nova/")) {
            // Routes under "nova/" are refused while EventoMesa blocks them during a rehearsal.
            if (EventoMesa.BloqueiaNova(method, path)) return EventoMesa.ErroEnsaio;
            return DorveFen.Nova.Rotas.Executar(method, path, data);
        }
        if (path.StartsWith("show/")) return ShowEditor.Rota(method, path, data);
        if (path.StartsWith("unico/")) return UnicoEmbutido.Rota(method, path, data);
        if (path.StartsWith("novalct/")) return NovaLctEmbutido.Rota(method, path, data);
        if (path.StartsWith("banco/")) return DorveFen.Banco.Rotas.Executar(method, path, data);
        if (path.StartsWith("dxv/")) return Dxv.Rota(method, path, data);
        // MotorMesa answers first, and MotorPonte handles the route only when MotorMesa returns
        // null.
        if (path.StartsWith("motor/")) return MotorMesa.Rota(method, path, data) ?? MotorPonte.Rota(method, path, data);
        switch (path) {
            case "status" when method == "GET":
                return new { ajudante = 1, desktop = 1, gpu = Gpu.Status() };
            case "gpu" when method == "POST":
                return Do(Gpu.SetHigh, () => new { ajudante = 1, desktop = 1, gpu = Gpu.Status() });
            case "sistema/otimizar" when method == "GET" || method == "POST":
            case "sistema/otimizar/desfazer" when method == "POST":
            case "sistema/otimizar/notificacoes" when method == "POST":
                return Otimizar.Rota(method, path, data);
            case "sistema/uso" when method == "GET":
                return Maquina.Uso(_ui is { } u && u.WindowState == FormWindowState.Minimized);
            case "update" when method == "GET": return Versions.Check().GetAwaiter().GetResult();
            case "appupdate" when method == "GET": return ContentUpdate.Check().GetAwaiter().GetResult();
            case "appupdate" when method == "POST": return ContentUpdate.Apply().GetAwaiter().GetResult();
            case "exedl" when method == "POST": return ExeDownload.Iniciar();
            case "exedl" when method == "GET": return ExeDownload.Status();
            case "exedl/open" when method == "POST": return ExeDownload.AbrirPasta();
            case "license" when method == "GET": return LicenseInfo();
            case "logout" when method == "POST":
                return Do(() => { License.Logout(); Application.Restart(); Environment.Exit(0); }, () => new { ok = 1 });
            case "feedback" when method == "POST": return License.Feedback(data).GetAwaiter().GetResult();
            case "fxsave" when method == "POST": return FxFiles.Save(data);
            case "fxopen" when method == "POST": return FxFiles.Open(data);
            case "wireinstall" when method == "POST": return FxFiles.InstallWire();
            case "evento/install" when method == "POST": return FxFiles.InstallWire(); // janela de Eventos
            case "apres/pick" when method == "POST": return PickPresentation();
            case "rzfiles" when method == "GET": return ResolumeFiles.Info();       // detecção das pastas
            case "arquivo/salvar" when method == "POST": return Arquivo.Salvar(data);
            case "arquivo/abrir" when method == "POST": return Arquivo.Abrir(data);
            case "arquivo/sair" when method == "POST": return Arquivo.Sair();

            // mesa do evento (Diário de Bordo)
            case "evento/pickimg" when method == "POST": return Evento.PickImage();
            case "evento/pickdir" when method == "POST": return Evento.PickFolder();
            // A body without "path" passes an empty string.
            case "evento/folder" when method == "POST": return Evento.Folder(data.ValueKind == JsonValueKind.Object && data.TryGetProperty("path", out var fPath) ? fPath.GetString() ?? "" : "");
            case "evento/readimg" when method == "POST": return Evento.ReadImage(data);
            case "evento/abrirpasta" when method == "POST": return Evento.OpenFolder(data);
            case "evento/save" when method == "POST": return Evento.SavePng(data);
            case "evento/relatorio" when method == "POST": return Evento.SalvarRelatorio(data);
            case "mesa/registro/exportar" when method == "POST": return Evento.SalvarRegistro(data);

            case "rzapply" when method == "POST": return ResolumeFiles.Apply(data);
            case "rzrestart" when method == "POST": return ResolumeFiles.Restart(data);
            case "rzprefs" when method == "GET":
                return ResolumeFiles.ReadPrefs();
            case "rzinfo" when method == "GET": return ResolumeOpen.Info();
            case "rzopen" when method == "POST": return ResolumeOpen.Open(data);
            case "rzpick" when method == "POST": return ResolumeOpen.PickComp(_ui);
            case "midias/procurar" when method == "POST": return RelinkMidias.Procurar(data);
            case "prefs/recursos-teste": return RecursosTeste.Rota(method, data);
            case "prefs/pdf-motor": return DorveFen.Apresentacao.PdfSource.RotaPref(method, data);
            case "prefs/camada-sempre": return AjusteCamadaSempre.Rota(method, data);

            // monitores
            case "displays" when method == "GET": return Displays.List();
            case "displays/extend" when method == "POST": return Displays.Extend();
            case "displays/mode" when method == "POST": return Displays.Mode(data);
            case "displays/hdr" when method == "POST": return Displays.Hdr(data);
            case "displays/primary" when method == "POST": return Displays.Primary(data);
            case "displays/identificar" when method == "POST":
            case "displays/identificar/fechar" when method == "POST":
                return CartazTelas.Rota(path, data);

            // os botões de configurações do Windows na página viram IPC.
            case "open-settings" when method == "POST":
                return Do(() => Process.Start(new ProcessStartInfo("ms-settings:display") { UseShellExecute = true }), () => new { ok = true });
            case "telacheia" when method == "GET":
                return new { ok = true, on = EmTelaCheia };
            case "telacheia" when method == "POST":
                if (data.ValueKind == JsonValueKind.Object && data.TryGetProperty("on", out var tcOn) &&
                    (tcOn.ValueKind == JsonValueKind.True || tcOn.ValueKind == JsonValueKind.False))
                    return Do(() => DefinirTelaCheia(tcOn.GetBoolean(),
                        // "salvar:false" — muda a tela cheia sem guardar o estado
                        !data.TryGetProperty("salvar", out var sv) || sv.ValueKind != JsonValueKind.False), () => (object)new { ok = true, on = tcOn.GetBoolean() });
                // A POST without a boolean "on" toggles the current state.
                return Do(AlternarTelaCheia, () => new { ok = true });

            // Modo apresentação.
            case "show" when method == "GET": return ShowMode.Status();
            case "show" when method == "POST":
                return ShowMode.Set(data.TryGetProperty("on", out var shOn) && shOn.GetBoolean());

            case "apres/open":
            case "apres/size":
            case "apres/cmd":
            case "apres/status":
            case "apres/thumbs":
            case "apres/focus":
            case "apres/slots":
                return DorveFen.Apresentacao.Servico.Rota(method, path, data);
            case "apres/audio" when method == "GET":
                return DorveFen.Apresentacao.Audio.List();
            case "apres/audio" when method == "POST":
                return DorveFen.Apresentacao.Audio.SetPowerPoint(data.ValueKind == JsonValueKind.Object && data.TryGetProperty("id", out var apId) ? apId.GetString() ?? "" : "");
            case "apres/audio-mixer" when method == "POST":
                return DorveFen.Apresentacao.Audio.OpenMixer();
            case "apres/clicker" when method == "GET":
                return DorveFen.Apresentacao.Clicker.Status();
            case "apres/clicker" when method == "POST":
                return DorveFen.Apresentacao.Clicker.Set(data);
            case "apres/clicker/learn" when method == "POST":
                return DorveFen.Apresentacao.Clicker.Learn(data.ValueKind == JsonValueKind.Object && data.TryGetProperty("func", out var learnFunc) ? learnFunc.GetString() ?? "" : "");
            case "apres/clicker/use" when method == "POST":
                return DorveFen.Apresentacao.Clicker.Use(data.ValueKind == JsonValueKind.Object && data.TryGetProperty("key", out var useKeyOrder) ? useKeyOrder.GetString() ?? "" : "");
            case "apres/clicker/forget" when method == "POST":
                return DorveFen.Apresentacao.Clicker.Forget();

            case "mapping/mostrar":
            case "mapping/fechar":
                return MappingJanela.Rota(method, path, data);

            case "motionspout" when method == "GET": return MotionSpout.Status();
            case "open-download" when method == "POST":
                return Do(() => OpenExternal(Versions.LastUrl ?? "https://dorvefen.example/download"), () => new { ok = 1 });

            default:
                if (path.StartsWith("apres/fontes"))
                    return DorveFen.Apresentacao.Fontes.Rota(method, path, data);
                if (path.StartsWith("apres/midias"))
                    return DorveFen.Apresentacao.Midias.Rota(method, path, data);
                if (path.StartsWith("palco/"))
                    return Palco.Rota(method, path, data);
                if (path.StartsWith("deck/"))
                    return Deck.Rota(method, path, data);
                if (path.StartsWith("dmx/"))
                    return DmxRede.Rota(method, path, data);
                if (path.StartsWith("agenda/"))
                    return AgendaRede.Rota(method, path, data);
                if (path.StartsWith("tc/"))
                    return TimecodeRede.Rota(method, path, data);
                if (path.StartsWith("osc/"))
                    return OscRede.Rota(method, path, data);
                if (path.StartsWith("plateia/"))
                    return Plateia.Rota(method, path, data);
                if (path.StartsWith("mesa/"))
                    return Mesa(method, path, data);
                if (path.StartsWith("rznuvem")) return ResolumeNuvem.Rota(method, path, data);
                return null;
        }
    }

    static object PickPresentation() {
        using var ofd = new OpenFileDialog {
            Filter = "Apresentações (*.pptx;*.ppt;*.ppsx;*.pps;*.pdf)|*.pptx;*.ppt;*.ppsx;*.pps;*.pdf",
            Title = "Escolher a apresentação",
        };
        var owner = _ui;
        if (owner != null && !owner.IsDisposed) {
            try { owner.Activate(); owner.BringToFront(); } catch { }
        }
        // The dialog gets the main window as its owner when one exists, after bringing that window
        // forward.
        var r = owner != null && !owner.IsDisposed ? ofd.ShowDialog(owner) : ofd.ShowDialog();
        return r == DialogResult.OK ? new { ok = true, path = ofd.FileName } : new { ok = false, path = "" };
    }

    static object LicenseInfo() {
        var c = License.Current;
        if (c == null) return new { logged = 0 };
        return new {
            logged = 1, c.Email, c.Name, c.Role,
            exp = c.Exp, licExp = c.LicExp,
            machine = Environment.MachineName, exe = Application.ProductVersion.Split('+')[0], pack = Pack.Build,
        };
    }

    static object Do(Action a, Func<object> then) { a(); return then(); }

    /// Revalida a licença a cada 6h; se falhar, sai da conta e fecha o app.
    System.Windows.Forms.Timer licTimer;
    void StartLicenseTimer() {
        RevalidarLicenca();
        // 6 × 3600 × 1000 = 21,600,000 ms, which fits in an int. The first check runs at once,
        // before the timer starts.
        licTimer = new System.Windows.Forms.Timer { Interval = 6 * 3600 * 1000 };
        licTimer.Tick += (_, _) => RevalidarLicenca();
        licTimer.Start();
    }

    /// Estado da janela (tela cheia ou não) entre uma execução e outra.
    static string TelaCheiaArq => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorveFen", "telacheia.txt");

    static bool TelaCheiaGuardada() {
        // Only a file whose trimmed text is "0" means windowed, so " 0\n" counts as windowed. A
        // missing or unreadable file counts as full screen, so the first run opens in full screen.
        try { return !File.Exists(TelaCheiaArq) || File.ReadAllText(TelaCheiaArq).Trim() != "0"; }
        catch { return true; }
    }

    /// Liga/desliga a tela cheia do app; ao sair, a janela volta maximizada.
    void AppTelaCheia(bool on, bool salvar = true) {
        if (Verificacao.Ativo) return;
        // Asking for the current state does nothing and saves nothing.
        if (on == appFs) return;
        if (on) {
            FullScreen(true);
            appFs = true;
        } else {
            appFs = false;
            FullScreen(false);
            // Leaving always ends maximized, whatever state the window had before.
            if (WindowState != FormWindowState.Maximized) WindowState = FormWindowState.Maximized;
        }
        if (!salvar) return;
        try {
            // Guarda para a próxima abertura.
            Directory.CreateDirectory(Path.GetDirectoryName(TelaCheiaArq)!);
            // The state is stored as "1" or "0", and write failures are ignored.
            File.WriteAllText(TelaCheiaArq, on ? "1" : "0");
        } catch { }
    }

    /// Alterna a tela cheia da janela principal (thread de UI).
    public static void AlternarTelaCheia() => OnUi(() => _ui?.AppTelaCheia(!_ui.appFs));

    /// Liga ou desliga a tela cheia da janela principal (thread de UI).
    public static void DefinirTelaCheia(bool on, bool salvar) => OnUi(() => _ui?.AppTelaCheia(on, salvar));

    /// Antes de a janela principal estar no ar, cai em false.
    public static bool EmTelaCheia => _ui?.appFs ?? false;

    /// F11 pede a saída da tela cheia, quando a janela principal está nela.
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
        // F11 is taken only by the main window, and only when SaidaTelaCheia accepts the request.
        // Otherwise the key goes on to normal processing.
        if (keyData == Keys.F11 && saida != null && SaidaTelaCheia.DeveAtender(!popup, Verificacao.Ativo) && saida.Pedir("F11"))
            return true;
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// Espera na thread de UI, para o que o código de saída faz esperar.
    void Agendar(int ms, Action a) {
        var t = new System.Windows.Forms.Timer { Interval = ms };
        t.Tick += (_, _) => {
            // The timer is one-shot and is disposed on its first tick.
            t.Stop(); t.Dispose();
            // Quem fechou o app antes da espera não tem mais nada para destravar.
            if (!IsDisposed) a();
        };
        t.Start();
    }

    /// Saída de emergência do F11: a página não respondeu, e a janela volta com borda,
    /// maximizada.
    void ForcarSaidaTelaCheia() {
        if (Verificacao.Ativo || popup) return;
        appFs = false;
        if (FormBorderStyle == FormBorderStyle.None) {
            // Estado guardado sem borda ou minimizado não serve para voltar.
            if (preFsBorder == FormBorderStyle.None || !Enum.IsDefined(preFsBorder)) preFsBorder = FormBorderStyle.Sizable;
            if (preFsState == FormWindowState.Minimized || !Enum.IsDefined(preFsState)) preFsState = FormWindowState.Maximized;
            FullScreen(false);
        }
        if (WindowState != FormWindowState.Maximized) WindowState = FormWindowState.Maximized;
        Log("tela cheia: saída forçada pelo F11 (a página não respondeu)");
    }

    /// Tela cheia = janela sem borda, maximizada no monitor onde ela está.
    void FullScreen(bool on) {
        if (Verificacao.Ativo) return;   // tela cheia toma o monitor inteiro — numa verificação isso é sequestro
        // Já está cheio: não repete.
        if (on && FormBorderStyle == FormBorderStyle.None) return;
        if (on) {
            preFsState = WindowState;
            preFsBorder = FormBorderStyle;
            // Volta ao normal antes de maximizar, para a janela sem borda cobrir o monitor.
            FormBorderStyle = FormBorderStyle.None;
            WindowState = FormWindowState.Normal;
            WindowState = FormWindowState.Maximized;
        } else {
            // The state goes back to Normal first, so the border change applies before the saved
            // state is restored.
            WindowState = FormWindowState.Normal;
            FormBorderStyle = preFsBorder;
            WindowState = preFsState;
        }
    }

    /// Janela principal (Controle); a mesma referência de Principal.
    public static Form? Janela => _ui;

    /// Empurra uma mensagem para a página da janela principal (PostWebMessageAsJson).
    public static void AvisarMesa(string json) => OnUi(() => {
        try { _ui?.web.CoreWebView2?.PostWebMessageAsJson(json); } catch { }
    });

    /// Entra na thread de UI da janela principal. Sem janela ainda, simplesmente não faz nada.
    public static void OnUi(Action a) {
        // BeginInvoke queues the action without waiting, so this can be called from any thread,
        // and failures are swallowed.
        var f = _ui; if (f == null || f.IsDisposed) return;
        try { f.BeginInvoke(a); } catch { }
    }

    public static void Log(string msg) {
        // Lines carry only the time of day, and logging errors are ignored.
        try { File.AppendAllText(Path.Combine(Path.GetTempPath(), "dorvefen-desktop.log"), $"{DateTime.Now:HH:mm:ss} {msg}{Environment.NewLine}"); }
        catch { }
    }

    static void OpenExternal(string url) {
        // Only http and https URLs are opened; anything else is dropped without notice.
        if (url.StartsWith("http://") || url.StartsWith("https://"))
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
    }

    /// <summary>
    /// This is started from the UI thread, so after the await the message box and Application.Exit
    /// run on the UI thread as well.
    /// </summary>
    internal static async void RevalidarLicenca() {
        var r = await License.Refresh();
        if (!r.Ok) {
            License.Logout();
            MessageBox.Show(License.Message(r.Error) + Environment.NewLine + Environment.NewLine + "O DorveFen vai fechar.", "DorveFen", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            Application.Exit();
        }
    }
}
