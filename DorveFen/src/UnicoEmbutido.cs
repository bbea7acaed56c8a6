using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;

namespace DorveFen
{
    // Unico embutido: o DorveFen fala com a processadora pelo serviço UCenter (porta 19999) e guarda as telas prontas
    // para o Unico importar. A página do aparelho (web do próprio produto) é mostrada NO DorveFen, dentro de um recorte
    // do programa (WebView2).
    internal static class UnicoEmbutido
    {
        /// <summary>
        /// Set on the first Rota call so the close and watch handlers below are attached only once
        /// per process.
        /// </summary>
        static bool ligado;
        public static object Rota(string method, string rota, JsonElement d)
        {
            try
            {
                // The watch handler hides the page when it is visible and no Mover call has
                // refreshed UltimoSinal for more than 3000 ms, so the UI must keep sending
                // "unico/web/mover" while the page should stay shown.
                if (!ligado) { ligado = true; ProgramaEmbutido.AoFecharDorveFen += () => Web.Fechar(); ProgramaEmbutido.AoVigiar += () => { if (Web.Visivel && (DateTime.Now - Web.UltimoSinal).TotalMilliseconds > 3000) Web.Esconder(); }; }
                // Assumes the route starts with "unico/"; for example "unico/web/abrir" gives
                // "web/abrir". A shorter route throws here and ends in the catch below as an error
                // result.
                var b = rota["unico/".Length..];
                // When the "Só DorveFen" preference is on, POST routes that open or drive Unico are
                // refused before any other handling.
                if (method == "POST" && DorveFen.Nova.UsbAuto.SoDorveFen && b is "abrir" or "admin" or "levar" or "abrir-janela" or "recarregar" or "web/abrir" or "ucenter/iniciar")
                    return new { ok = false, soDorveFen = true, erro = "A preferência \"Só DorveFen (não usar o NovaLCT nem o Unico)\" está ligada: o DorveFen não abre o Unico. Use o controle pela rede (Configurar processadora), ou desligue a opção em Preferências." };
                // Shared routes from P take precedence: any non-null result returns at once, so
                // such a route never reaches the switch below.
                var comum = P.RotaComum(method, b, d); if (comum != null) return comum;
                // This switch matches the full route, not the trimmed b; any method/route pair not
                // listed yields null.
                object? r = (method, rota) switch
                {
                    ("GET", "unico/ucenter") => UCenter.Estado(),
                    ("POST", "unico/ucenter/iniciar") => UCenter.Iniciar(ProgramaEmbutido.Bool(d, "admin", false)),
                    ("POST", "unico/levar") => Levar(ProgramaEmbutido.Str(d, "scrBase64"), ProgramaEmbutido.Str(d, "nome")),
                    ("POST", "unico/web/sondar") => Web.Sondar(ProgramaEmbutido.Str(d, "ip")),
                    ("POST", "unico/web/abrir") => Web.Abrir(ProgramaEmbutido.Str(d, "url"), P.Area(d)),
                    ("POST", "unico/web/mover") => ProgramaEmbutido.Ui(() => Web.Mover(P.Area(d), ProgramaEmbutido.Bool(d, "visivel", true))),
                    ("POST", "unico/web/fechar") => ProgramaEmbutido.Ui(() => Web.Fechar()),
                    _ => null,
                };
                return r;
            }
            catch (Exception e) { MainForm.Log("unico: " + e); return new { ok = false, erro = e.Message }; }
        }

        // Levar pela rede / importar pelo Unico: grava o .scr e copia o caminho. Daí, escolher o arquivo no Unico —
        // instruções na página "Importar pelo Unico".
        static object Levar(string b64, string nome)
        {
            // Salvar returns the saved path, which is then handed to Copiar; its result is
            // reported as copiado.
            var caminho = ArquivoTela.Salvar(b64, nome);
            var copiado = ArquivoTela.Copiar(caminho);
            MainForm.Log("unico: .scr salvo para importar no Unico: " + caminho);
            // pasta is the folder of the saved file, and passos is the instruction text shown to
            // the user.
            return new { ok = true, caminho, copiado, pasta = Path.GetDirectoryName(caminho), passos = new[] {
                "No Unico, entre no projeto do aparelho (Online Projects › Enter) — ou num projeto de simulação, para conferir antes.",
                "Abra a página Screen (Tela) e escolha a tela LED.",
                "Clique em Import (Importar) e escolha arquivo de topologia (.scr / .uscr).",
                "Na janela de arquivo, clique no campo Nome do arquivo, cole com Ctrl+V (o caminho já está copiado) e clique em Abrir.",
                "Se o Unico avisar que o gabinete do arquivo é diferente do detectado, confira antes de confirmar. Depois confira a tela com o padrão de teste." } };
        }

        // ---- UCenter: servidor local da NovaStar (dispositivos) na porta 19999 ----
        static class UCenter
        {
            /// <summary>
            /// The proxy is bypassed because the only target is the loopback UCenter; the 3 s
            /// timeout bounds how long Estado can block when the service is up but silent.
            /// </summary>
            static readonly HttpClient http = new(new HttpClientHandler { UseProxy = false }) { Timeout = TimeSpan.FromSeconds(3) };
            /// <summary>
            /// Looks up the service named UCenter through WMI and returns the first match's State
            /// and StartMode; no match or a WMI error gives (false, "", ""), and errors are only
            /// logged.
            /// </summary>
            static (bool instalado, string estado, string iniciar) Servico()
            {
                try
                {
                    using var s = new System.Management.ManagementObjectSearcher("SELECT State,StartMode FROM Win32_Service WHERE Name='UCenter'");
                    // Returning inside the loop means only the first returned object is read.
                    foreach (System.Management.ManagementObject o in s.Get()) using (o) return (true, o["State"]?.ToString() ?? "", o["StartMode"]?.ToString() ?? "");
                }
                catch (Exception e) { MainForm.Log("unico: ucenter wmi: " + e.Message); }
                return (false, "", "");
            }
            // Estado do serviço + dispositivos que o UCenter conhece (quando está rodando)
            public static object Estado()
            {
                // An HTTP failure does not fail the call: ok stays true and the message goes to
                // erro, so the service state is reported either way.
                var (instalado, estado, iniciar) = Servico();
                var disp = new List<object>(); string? erroDados = null; bool respondeu = false;
                try
                {
                    // Blocks the calling thread synchronously, for up to the client's 3 s timeout.
                    var json = http.GetStringAsync("http://127.0.0.1:19999/unico/v1/ucenter/device-list?clientType=0").GetAwaiter().GetResult();
                    respondeu = true;
                    using var doc = JsonDocument.Parse(json);
                    // Only an array at data.list is read; any other shape leaves aparelhos empty
                    // while responde is still true.
                    if (doc.RootElement.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Object &&
                        data.TryGetProperty("list", out var lista) && lista.ValueKind == JsonValueKind.Array)
                        foreach (var d in lista.EnumerateArray())
                        {
                            // Returns the first listed key whose value is a non-empty string or
                            // number, else ""; for example {"SN":123} makes S("sn","SN") return
                            // "123".
                            string S(params string[] ks) { foreach (var k in ks) if (d.TryGetProperty(k, out var v) && v.ValueKind is JsonValueKind.String or JsonValueKind.Number && v.ToString() is { Length: > 0 } s) return s; return ""; }
                            var portas = new List<int>();
                            // Ports come from protocol entries whose port is an integer; other
                            // entries are skipped.
                            if (d.TryGetProperty("protocols", out var prot) && prot.ValueKind == JsonValueKind.Array)
                                foreach (var p in prot.EnumerateArray()) if (p.TryGetProperty("port", out var pp) && pp.TryGetInt32(out var porta)) portas.Add(porta);
                            var sn = S("sn", "SN"); var modelId = S("modelId", "modelID");
                            var modelName = S("modelName", "deviceModel", "model", "moduleName", "productName", "deviceType");
                            // ModelosNova is consulted only when no name field was found and
                            // modelId parses as an integer.
                            if (modelName == "" && int.TryParse(modelId, out var midN)) modelName = ModelosNova.Nome(midN) ?? "";
                            // A device counts as simulated when its serial starts with "virtual",
                            // ignoring case.
                            disp.Add(new { modelo = modelName, modelId, nome = S("deviceName", "name", "aliasName"), ip = S("ip", "IP"), sn, portas, simulado = sn.StartsWith("virtual", StringComparison.OrdinalIgnoreCase) });
                        }
                }
                catch (Exception e) { erroDados = e.InnerException?.Message ?? e.Message; }
                // Any installed state other than Running counts as stopped, so a pending start
                // also gets the stopped hint.
                var parado = instalado && !estado.Equals("Running", StringComparison.OrdinalIgnoreCase);
                return new
                {
                    ok = true, servico = instalado, estado, inicio = iniciar, parado, responde = respondeu, aparelhos = disp, erro = erroDados,
                    dica = !instalado ? "O serviço UCenter não está instalado: reinstale o Unico (ele instala o UCenter junto)."
                        : parado ? "O serviço UCenter está parado: o Unico não acha nenhuma processadora sem ele. Clique em “Iniciar o UCenter”. O Windows só deixa iniciar esse serviço com permissão de administrador: vai aparecer o pedido do Windows (UAC). Também dá para iniciar em Serviços do Windows › UCenter › Iniciar."
                        : !respondeu ? "O serviço UCenter está rodando, mas não respondeu em 127.0.0.1:19999. Espere alguns segundos (ele demora a subir depois de ligar o PC) ou reinicie o computador." : ""
                };
            }
            // Inicia o serviço. admin=false: tenta direto pelo WMI e, se o Windows negar, responde precisaAdmin=true.
            // admin=true: `sc start` com o verbo runas (pedido de administrador do Windows).
            public static object Iniciar(bool admin)
            {
                // State is read again on every call; a service that is already Running returns
                // jaRodava without any start attempt.
                var (instalado, estado, _) = Servico();
                if (!instalado) return new { ok = false, erro = "O serviço UCenter não está instalado: reinstale o Unico." };
                if (estado.Equals("Running", StringComparison.OrdinalIgnoreCase)) return new { ok = true, jaRodava = true };
                if (!admin)
                {
                    try
                    {
                        using var s = new System.Management.ManagementObjectSearcher("SELECT * FROM Win32_Service WHERE Name='UCenter'");
                        foreach (System.Management.ManagementObject o in s.Get())
                            using (o)
                            {
                                // Return codes 0 and 10 count as started, and code 2 is flagged
                                // precisaAdmin so the UI can retry with admin=true; any other code
                                // is reported as codigo.
                                var r = Convert.ToInt32(o.InvokeMethod("StartService", null));
                                if (r == 0 || r == 10) return new { ok = true, iniciou = true };
                                return new { ok = false, precisaAdmin = r == 2, codigo = r, erro = r == 2 ? "O Windows só deixa iniciar o UCenter com permissão de administrador." : $"O Windows não iniciou o UCenter (código {r})." };
                            }
                    }
                    catch (Exception e) { return new { ok = false, precisaAdmin = true, erro = e.Message }; }
                    // Reached only when the WMI query returned no service object.
                    return new { ok = false, erro = "Serviço não encontrado." };
                }
                try
                {
                    // UseShellExecute is needed for the "runas" verb, which brings up the Windows
                    // elevation prompt.
                    var p = new ProcessStartInfo("sc.exe", "start UCenter") { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
                    // Waits up to 20 s for sc.exe and then 1.5 s more so the service state has
                    // time to change before it is read again.
                    Process.Start(p)?.WaitForExit(20000);
                    Thread.Sleep(1500);
                    var (_, est, _) = Servico();
                    // A state starting with "Start" also counts as success, since the service may
                    // still be coming up.
                    return new { ok = est.Equals("Running", StringComparison.OrdinalIgnoreCase) || est.StartsWith("Start", StringComparison.OrdinalIgnoreCase), estado = est };
                }
                catch (System.ComponentModel.Win32Exception e) when (e.NativeErrorCode == 1223) { return new { ok = false, cancelado = true, erro = "O pedido de administrador foi cancelado." }; }
            }
        }

        // ---- Web: mostra a página do aparelho dentro do DorveFen (WebView2 recortado na área do programa) ----
        static class Web
        {
            /// <summary>
            /// Visivel and UltimoSinal are read by the watch handler attached in Rota to decide
            /// when to hide the page.
            /// </summary>
            public static bool Visivel;
            public static DateTime UltimoSinal = DateTime.MinValue;
            /// <summary>
            /// Created once and reused, so a control recreated after Fechar uses the same profile
            /// folder.
            /// </summary>
            static CoreWebView2Environment? env;
            /// <summary>
            /// A separate client that follows redirects, with a 2.5 s limit for each probed port.
            /// </summary>
            static readonly HttpClient http = new(new HttpClientHandler { AllowAutoRedirect = true }) { Timeout = TimeSpan.FromSeconds(2.5) };
            // Acha no IP a página HTTP da processadora; devolve a que cita Unico/NovaStar como principal
            public static object Sondar(string ip)
            {
                // A null IP becomes "", which fails the parse; only IPv4 addresses are accepted.
                ip = (ip ?? "").Trim();
                if (!IPAddress.TryParse(ip, out var ipa) || ipa.AddressFamily != AddressFamily.InterNetwork) return new { ok = false, erro = "Endereço IP inválido." };
                var portas = new List<int> { 80, 8088, 8080, 19999 }; // portas conhecidas de web de processadora NovaStar
                try
                { // + portas que o próprio UCenter viu ter esse dispositivo abertas (protocolos com linkType http)
                    using var doc = JsonDocument.Parse(http.GetStringAsync("http://127.0.0.1:19999/unico/v1/ucenter/device-list?clientType=0").GetAwaiter().GetResult());
                    if (doc.RootElement.TryGetProperty("data", out var data) && data.TryGetProperty("list", out var lista))
                        foreach (var d in lista.EnumerateArray())
                            if (d.TryGetProperty("ip", out var di) && di.GetString() == ip && d.TryGetProperty("protocols", out var prot))
                                foreach (var p in prot.EnumerateArray())
                                    if (p.TryGetProperty("linkType", out var lt) && lt.GetString() == "http" && p.TryGetProperty("port", out var pp) && pp.TryGetInt32(out var porta) && !portas.Contains(porta)) portas.Add(porta);
                }
                catch { }
                // Ports are probed in parallel, but AsOrdered keeps results in list order, so if
                // ports 80 and 8080 both look like Unico, FirstOrDefault picks 80.
                var res = portas.AsParallel().AsOrdered().Select(porta =>
                {
                    var url = $"http://{ip}:{porta}/";
                    try
                    {
                        using var r = http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult();
                        var tipo = r.Content.Headers.ContentType?.MediaType ?? ""; var html = "";
                        // At most 64 KiB of the body is read, and only when the content type
                        // contains "html"; the bytes are decoded as UTF-8.
                        if (tipo.Contains("html")) { using var st = r.Content.ReadAsStream(); var buf = new byte[64 * 1024]; int n = 0, k; while (n < buf.Length && (k = st.Read(buf, n, buf.Length - n)) > 0) n += k; html = System.Text.Encoding.UTF8.GetString(buf, 0, n); }
                        var titulo = Regex.Match(html, "<title[^>]*>([^<]*)</title>", RegexOptions.IgnoreCase).Groups[1].Value.Trim();
                        // A page counts as HTML only with a status below 400 and an HTML content
                        // type; the Unico match is a case-insensitive text search in that body.
                        var ehHtml = (int)r.StatusCode < 400 && tipo.Contains("html");
                        var ehUnico = ehHtml && Regex.IsMatch(html, @"unico|novastar|nova star", RegexOptions.IgnoreCase);
                        // url is the final request address after any redirects, falling back to
                        // the probed address.
                        return new { porta, url = r.RequestMessage?.RequestUri?.ToString() ?? url, status = (int)r.StatusCode, tipo, html = ehHtml, unico = ehUnico, titulo, erro = "" };
                    }
                    catch (Exception e) { return new { porta, url, status = 0, tipo = "", html = false, unico = false, titulo = "", erro = e.InnerException?.Message ?? e.Message }; }
                }).ToList();
                var unico = res.FirstOrDefault(x => x.unico);
                // pagina is empty when no port matched; outras lists the other HTML pages found.
                return new { ok = true, ip, portas = res, pagina = unico?.url ?? "", outras = res.Where(x => x.html && !x.unico).Select(x => x.url).ToList() };
            }
            // Mostra a página no recorte do DorveFen (cria o controle na 1ª vez; a pasta do WebView2 fica em LocalApplicationData)
            public static object Abrir(string url, Rectangle area)
            {
                // Only absolute http or https addresses are accepted.
                if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || (u.Scheme != "http" && u.Scheme != "https")) return new { ok = false, erro = "Endereço inválido (use http://IP:porta/)." };
                ProgramaEmbutido.PrepararForm();
                var tcs = new TaskCompletionSource<object>();
                var f = ProgramaEmbutido.Form() ?? throw new InvalidOperationException("Janela do DorveFen não encontrada.");
                // The control work runs on the form's UI thread, and the calling thread waits on
                // tcs until the async lambda sets a result, either success or the error message.
                f.BeginInvoke(new Action(async () =>
                {
                    try
                    {
                        // The control is created lazily and recreated after Fechar has disposed
                        // it.
                        if (webAparelho is null || webAparelho.IsDisposed)
                        {
                            var perfil = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorveFen", "WebView2-processadora");
                            env ??= await CoreWebView2Environment.CreateAsync(null, perfil, new CoreWebView2EnvironmentOptions());
                            // The control starts hidden; the Mover call below shows it at the
                            // requested area.
                            var wv = new WebView2 { Visible = false, DefaultBackgroundColor = System.Drawing.Color.FromArgb(24, 24, 26) };
                            webAparelho = wv; f.Controls.Add(webAparelho);
                            await webAparelho.EnsureCoreWebView2Async(env);
                            var cw = webAparelho.CoreWebView2;
                            cw.Settings.IsStatusBarEnabled = false;
                            // Pop-up requests are cancelled and, when the address starts with
                            // "http", opened in this same control instead; other addresses are
                            // dropped.
                            cw.NewWindowRequested += (_, a) => { a.Handled = true; if (a.Uri.StartsWith("http")) cw.Navigate(a.Uri); }; // janela nova vira na mesma área
                        }
                        webAparelho.CoreWebView2.Navigate(u.ToString());
                        // Passing true shows the control and also refreshes UltimoSinal, so the
                        // watch handler does not hide it straight away.
                        Mover(area, true);
                        tcs.SetResult(new { ok = true, url = u.ToString() });
                    }
                    catch (Exception e) { tcs.SetResult(new { ok = false, erro = e.Message }); }
                }));
                return tcs.Task.GetAwaiter().GetResult();
            }
            public static object Mover(Rectangle area, bool ver)
            {
                // UltimoSinal is refreshed even when no control exists.
                UltimoSinal = DateTime.Now;
                if (webAparelho is null || webAparelho.IsDisposed) return new { ok = false, aberto = false };
                var r = ProgramaEmbutido.NaJanelaRet(area);
                // The control is shown only when the area converted to window coordinates is
                // larger than 40 px both ways; for example 300×40 hides it.
                var mostrar = ver && r.Width > 40 && r.Height > 40;
                // Bounds and Visible are written only when they change; BringToFront keeps the
                // page above the other controls.
                if (mostrar) { if (webAparelho.Bounds != r) webAparelho.Bounds = r; if (!webAparelho.Visible) webAparelho.Visible = true; webAparelho.BringToFront(); }
                else if (webAparelho.Visible) webAparelho.Visible = false;
                Visivel = mostrar;
                return new { ok = true, aberto = true, visivel = mostrar, url = webAparelho.Source?.ToString() ?? "" };
            }
            /// <summary>
            /// Hides the page but keeps the control and its loaded page, unlike Fechar, which
            /// disposes it.
            /// </summary>
            public static void Esconder() { if (webAparelho is not null && !webAparelho.IsDisposed) webAparelho.Visible = false; Visivel = false; }
            public static object Fechar()
            {
                // The field is cleared before disposal so later Mover or Esconder calls see no
                // control.
                if (webAparelho is not null && !webAparelho.IsDisposed) { var x = webAparelho; webAparelho = null; x.Parent?.Controls.Remove(x); x.Dispose(); }
                Visivel = false; return new { ok = true };
            }
        }
        public const string Download = "https://www.novastar.tech/download/download.html?catid=7";
        /// <summary>
        /// The single device-page control shared by the Web methods; Fechar sets it back to null.
        /// </summary>
        static WebView2? webAparelho;
        /// <summary>
        /// The shared UnicoPrograma instance that Rota asks first and that Web uses to read page
        /// areas from requests.
        /// </summary>
        public static readonly UnicoPrograma P = new();
    }
}
