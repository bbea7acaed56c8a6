/*
 * Answers the "novalct/..." requests. It first asks the shared NovaLctPrograma instance's common
 * routes, then launches NovaLCT elevated or in its own window, closes it only when this process
 * opened it, drives its Screen Configuration window through UI Automation, and lists devices on
 * USB. Before NovaLCT is started, DorveFen's own USB connection is closed. That connection is
 * found by reading Rotas' private static field "atual" through reflection and is closed through
 * the "nova/fechar" route. AbertoPeloDorveFen is the shared state: AbrirJanela sets it, and it is
 * cleared whenever no NovaLCT process is found.
 */
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using DorveFen.Nova;
using DorveFen.Nova.Classic;

namespace DorveFen;

/// <summary>
/// Rotas do NovaLCT no DorveFen: abrir, fechar, automatizar a Screen Configuration
/// e ler os aparelhos no USB.
/// </summary>
internal static class NovaLctEmbutido
{
    /// <summary>
    /// The single instance through which every route here finds, launches, checks and closes
    /// NovaLCT processes and windows.
    /// </summary>
    public static readonly NovaLctPrograma P = new();

    /// <summary>Lista os aparelhos no USB e identifica cada um (o que o DorveFen
    /// já tem conectado vem da própria conexão dele).</summary>
    private static class Usb
    {
        /// <summary>
        /// If listing the USB stamps throws, the answer is still ok=true, but with driver=false, no
        /// items and the exception message as the warning. The WMI presence check lets the client
        /// tell a missing device apart from a failed listing.
        /// </summary>
        public static object Ler()
        {
            var encontradas = new List<object>();
            var obs = new List<string>();
            List<string> carimbos;
            try { carimbos = TransporteUsb.Listar(); }
            catch (Exception ex) { return new { ok = true, driver = false, itens = encontradas, avisos = new[] { ex.Message }, wmi = UsbNovaStarPresente() }; }

            // Looked up once before the loop. It is null when DorveFen's connection is not USB or
            // the lookup fails, and then every stamp goes through the checks below.
            var ehNosso = ConexaoUsbDoDorveFen();
            // Read once, so one answer treats every stamp the same way. When it is true, no port
            // other than DorveFen's own is opened.
            var vendorAberto = TransporteUsb.NovaLctAberto();
            foreach (var carimbo in carimbos)
            {
                // DorveFen's own address is "USB@" plus the stamp. A match is reported from the
                // live connection instead of opening the port again.
                if (ehNosso != null && ehNosso.Endereco == "USB@" + carimbo)
                {
                    // This entry comes from the live connection's Info, so idModelo is 0 even
                    // though lido is true.
                    encontradas.Add(new { usb = carimbo, lido = true, idModelo = 0, modelo = ehNosso.Modelo, linha = ehNosso.Linha,
                        conhecido = true, serie = ehNosso.Serie, nome = ehNosso.Nome, origem = "conexão do DorveFen" });
                    continue;
                }
                // These entries carry lido=false and empty identity fields. Only the origem text
                // says why.
                if (vendorAberto)
                {
                    // O NovaLCT está com o USB: não abrir aqui.
                    encontradas.Add(new { usb = carimbo, lido = false, idModelo = 0, modelo = "", linha = "", conhecido = false, serie = "", nome = "", origem = "NovaLCT segura o USB" });
                    continue;
                }
                try
                {
                    // Each port is opened, identified within 5 seconds and disposed in the finally
                    // block, even when identification throws. Any exception becomes an entry with
                    // lido=false and the message as origem, so one bad port does not stop the
                    // listing.
                    var cli = new ClienteClassico(TransporteUsb.Abrir(carimbo));
                    try
                    {
                        using var cts = new CancellationTokenSource(5000);
                        var id = ProcessadorClassico.Identificar(cli, cts.Token).GetAwaiter().GetResult();
                        var m = id.Modelo;
                        // The ModelosNova table is consulted only when Identificar returned no
                        // model. For example, with Modelo null and a table name found, modelo
                        // takes that name, conhecido is true, and linha is "pro" only if EhPro
                        // says so.
                        var porTabela = m is null ? ModelosNova.Nome(id.IdModelo) : null;
                        encontradas.Add(new
                        {
                            usb = carimbo, lido = true, idModelo = (int)id.IdModelo,
                            modelo = m?.Nome ?? porTabela ?? "", linha = m?.Linha ?? (ModelosNova.EhPro(id.IdModelo) ? "pro" : ""),
                            conhecido = m is not null || porTabela is not null,
                            serie = id.Serie, nome = id.Nome, origem = "lido agora pelo DorveFen"
                        });
                    }
                    finally { cli.DisposeAsync().AsTask().GetAwaiter().GetResult(); }
                }
                catch (Exception ex) { encontradas.Add(new { usb = carimbo, lido = false, idModelo = 0, modelo = "", linha = "", conhecido = false, serie = "", nome = "", origem = ex.Message }); }
            }
            // The warning is added only when NovaLCT holds the USB and at least one stamp was
            // listed.
            if (vendorAberto && carimbos.Count > 0)
                obs.Add(TransporteUsb.MsgNovaLct);
            return new { ok = true, driver = true, itens = encontradas, avisos = obs, marsServer = vendorAberto, wmi = UsbNovaStarPresente() };
        }
    }

    /// <summary>A conexão atual do DorveFen, se for por USB; senão null.</summary>
    private static Aparelho ConexaoUsbDoDorveFen()
    {
        try
        {
            // Reflection on Rotas' private static "atual". If that field is absent or holds
            // something that is not an IProcessador, the result is null and this returns null
            // without error.
            var atual = typeof(Rotas).GetField("atual", BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null) as IProcessador;
            // The case-insensitive "USB@" prefix is what separates USB connections from IP ones,
            // which are never returned.
            if (atual != null && atual.Info.Endereco.StartsWith("USB@", StringComparison.OrdinalIgnoreCase))
                return atual.Info;
        }
        catch { }
        return null;
    }

    /// <summary>Soltar o USB do DorveFen (fechar a conexão dele) para o programa da
    /// empresa poder abrir. Não mexe em conexão de IP. Devolve se soltou algo.</summary>
    public static bool SoltarUsbDoDorveFen()
    {
        try
        {
            // Same lookup as ConexaoUsbDoDorveFen, but here a match closes the connection through
            // the "nova/fechar" route.
            var atual = typeof(Rotas).GetField("atual", BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null) as IProcessador;
            if (atual != null && atual.Info.Endereco.StartsWith("USB@", StringComparison.OrdinalIgnoreCase))
            {
                Rotas.Executar("POST", "nova/fechar", default);
                // True means the close was requested, whatever Rotas.Executar answered. Exceptions
                // are logged and give false.
                return true;
            }
        }
        catch (Exception ex) { MainForm.Log("novalct: soltar USB: " + ex.Message); }
        return false;
    }

    /// <summary>Há no Windows um dispositivo USB com VID 0x0483/PID 0x5720?</summary>
    public static bool UsbNovaStarPresente()
    {
        try
        {
            // Any WMI failure is treated as no device present.
            using var s = new System.Management.ManagementObjectSearcher(@"SELECT DeviceID FROM Win32_PnPEntity WHERE DeviceID LIKE '%VID_0483&PID_5720%'");
            return s.Get().Count > 0;
        }
        catch { return false; }
    }

    public static object Rota(string method, string rota, JsonElement d)
    {
        try
        {
            // rota is expected to begin with "novalct/". sub is what remains after that prefix,
            // and it is checked against the refused names and passed to RotaComum.
            var sub = rota["novalct/".Length..];
            // With "Só DorveFen" on, every POST that would start or drive NovaLCT is refused. The
            // other routes pass through.
            if (method == "POST" && DorveFen.Nova.UsbAuto.SoDorveFen
                && (sub == "abrir" || sub == "abrir-janela" || sub == "admin" || sub == "levar" || sub == "recarregar"))
                return new { ok = false, soDorveFen = true, erro = "A preferência \"Só DorveFen (não usar o NovaLCT)\" está ligada: o DorveFen não abre o NovaLCT. Use o envio direto, ou desligue a opção em Preferências." };
            // This runs only for "abrir" when P is not embedded, and it comes before RotaComum so
            // the USB is already free when that route starts NovaLCT.
            if (method == "POST" && sub == "abrir" && !P.Encaixado && SoltarUsbDoDorveFen())
                MainForm.Log("novalct: DorveFen soltou o USB antes de abrir o NovaLCT");
            // RotaComum goes first, and any non-null answer wins. The switch below matches the
            // full rota, and an unknown one returns null.
            var comum = P.RotaComum(method, sub, d);
            if (comum != null) return comum;
            return (method, rota) switch
            {
                ("POST", "novalct/admin") => AbrirAdmin(),
                ("POST", "novalct/abrir-janela") => AbrirJanela(),
                ("GET", "novalct/situacao") => Automacao.Situacao(),
                ("POST", "novalct/levar") => Automacao.Levar(ProgramaEmbutido.Str(d, "scrBase64"), ProgramaEmbutido.Str(d, "nome"), ProgramaEmbutido.Str(d, "acao"), ProgramaEmbutido.Str(d, "caminho")),
                ("POST", "novalct/fechar-se-abri") => FecharSeAbri(),
                ("GET", "novalct/usb") => Usb.Ler(),
                _ => null
            };
        }
        catch (Exception ex) { MainForm.Log("novalct: " + ex); return new { ok = false, erro = ex.Message }; }
    }

    private static object AbrirAdmin()
    {
        var exe = NovaLctPrograma.Original();
        if (exe == null) return new { ok = false, erro = "O NovaLCT não está instalado neste computador." };
        var w = P.AcharJanela();
        // There are three cases. An open window that is not elevated is refused, an elevated one
        // is reported as jaAberto, and otherwise the USB is released and the exe is started
        // through the shell with the "runas" verb.
        if (w != nint.Zero && !P.Elevada(w))
            return new { ok = false, aberto = true, erro = "O NovaLCT já está aberto sem administrador. Feche-o primeiro (botão Fechar) e tente de novo." };
        if (w != nint.Zero) return new { ok = true, jaAberto = true }; // já aberto como administrador
        SoltarUsbDoDorveFen();
        try
        {
            // The "runas" verb only takes effect with UseShellExecute true. The working directory
            // is set to the exe's folder.
            System.Diagnostics.Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, Verb = "runas", WorkingDirectory = Path.GetDirectoryName(exe) });
            return new { ok = true };
        }
        catch (System.ComponentModel.Win32Exception w32) when (w32.NativeErrorCode == 1223)
        { return new { ok = false, cancelado = true, erro = "O pedido de administrador foi cancelado." }; }
    }

    /// <summary>Se o NovaLCT aberto foi aberto pelo DorveFen nesta sessão (fechar o
    /// dele, não o que já estava aberto na máquina do usuário).</summary>
    public static bool AbertoPeloDorveFen { get; private set; }

    /// <summary>Abre o NovaLCT em janela própria, soltando antes o USB do DorveFen.</summary>
    private static object AbrirJanela()
    {
        // Clears a flag left true by an instance that has since exited, so a NovaLCT the user
        // started later is not treated as DorveFen's.
        if (P.Processos().Length == 0) AbertoPeloDorveFen = false;
        var soltouUsb = SoltarUsbDoDorveFen();
        var resp = P.AbrirSolto();
        // Only abriuAgora=true sets the flag, so a NovaLCT that was already running stays marked
        // as not opened by DorveFen.
        var j = JsonSerializer.SerializeToElement(resp);
        if (j.TryGetProperty("abriuAgora", out var ab) && ab.ValueKind == JsonValueKind.True) AbertoPeloDorveFen = true;
        MainForm.Log($"novalct: abrir em janela própria (DorveFen abriu: {AbertoPeloDorveFen}; soltou o USB: {soltouUsb})");
        // resp must serialize with a boolean "ok" property. GetProperty throws otherwise, and Rota
        // turns that into an error answer.
        return new { ok = j.GetProperty("ok").GetBoolean(), resultado = resp, abertoPeloDorveFen = AbertoPeloDorveFen, soltouUsb };
    }

    /// <summary>Fecha o NovaLCT só se foi o DorveFen que o abriu. Se o NovaLCT já
    /// estava aberto antes, deixa.</summary>
    private static object FecharSeAbri()
    {
        // No NovaLCT process counts as success and resets the flag.
        if (P.Processos().Length == 0) { AbertoPeloDorveFen = false; return new { ok = true, fechado = true, jaFechado = true }; }
        if (!AbertoPeloDorveFen) return new { ok = true, fechado = false, naoFoiODorveFen = true, aviso = "O NovaLCT já estava aberto antes: o DorveFen não fecha." };
        var r = P.Fechar();
        // The flag is cleared only if no process is left after Fechar, so a NovaLCT that survived
        // stays marked and a later call can try again.
        if (P.Processos().Length == 0) AbertoPeloDorveFen = false;
        return r;
    }

    private static class Automacao
    {
        /// <summary>
        /// Each list holds the same label in several UI languages. Titles are matched as
        /// case-insensitive substrings by EhConfig, and the other lists are matched as control
        /// names by Achar and SelecionarAba.
        /// </summary>
        private static readonly string[] TitulosConfig = { "Screen Configuration", "Screen Config", "显示屏配置", "Configuración de pantalla", "Configuração de tela" };
        private static readonly string[] NomesAba = { "Screen Connection", "显示屏连接", "Conexión de pantalla" };
        private static readonly string[] NomesCarregar = { "Load from File", "Load From File", "Load", "从文件加载" };
        private static readonly string[] NomesEnviar = { "Send to HW", "Send To HW", "发送到硬件" };
        private static readonly string[] NomesSalvar = { "Save", "固化" };

        private static List<int> Pids() => NovaLctEmbutido.P.Processos().Select(p => p.Id).ToList();

        private static bool EhConfig(string titulo) => TitulosConfig.Any(t => titulo.Contains(t, StringComparison.OrdinalIgnoreCase));

        private static System.Windows.Automation.AutomationElement JanelaConfig(List<int> pids)
        {
            // JanelasDe yields tuples, so FirstOrDefault gives a default tuple whose Hwnd is zero
            // when nothing matches, and then the result is null.
            var j = ProgramaEmbutido.JanelasDe(pids).FirstOrDefault(x => EhConfig(x.Titulo));
            return j.Hwnd == nint.Zero ? null : System.Windows.Automation.AutomationElement.FromHandle(j.Hwnd);
        }

        /// <summary>
        /// The first pass tries each name in order as an exact, case-insensitive match and skips
        /// disabled or offscreen controls. With exato false, a second pass takes the first
        /// descendant whose name starts with any candidate; for example, "Load" then matches a
        /// control named "Load from File...". With exato true, "Save" does not match "Save As".
        /// </summary>
        private static System.Windows.Automation.AutomationElement Achar(System.Windows.Automation.AutomationElement raiz, string[] nomes, bool exato)
        {
            foreach (var n in nomes)
            {
                var el = raiz.FindFirst(System.Windows.Automation.TreeScope.Descendants,
                    new System.Windows.Automation.PropertyCondition(System.Windows.Automation.AutomationElement.NameProperty, n, System.Windows.Automation.PropertyConditionFlags.IgnoreCase));
                if (el != null && el.Current.IsEnabled && !el.Current.IsOffscreen) return el;
            }
            if (exato) return null;
            foreach (System.Windows.Automation.AutomationElement el in raiz.FindAll(System.Windows.Automation.TreeScope.Descendants, System.Windows.Automation.Condition.TrueCondition))
            {
                var nome = el.Current.Name ?? "";
                if (nomes.Any(n => nome.StartsWith(n, StringComparison.OrdinalIgnoreCase)) && el.Current.IsEnabled && !el.Current.IsOffscreen) return el;
            }
            return null;
        }

        private static void Clicar(System.Windows.Automation.AutomationElement el)
        {
            // Invoke runs on a new background STA thread and Clicar returns at once. Callers rely
            // on their own pauses and polling for the click to take effect. Controls without
            // InvokePattern are ignored, and errors are only logged.
            var t = new Thread(() => { try { if (el.TryGetCurrentPattern(System.Windows.Automation.InvokePattern.Pattern, out var p)) ((System.Windows.Automation.InvokePattern)p).Invoke(); } catch (Exception ex) { MainForm.Log("novalct: clique: " + ex.Message); } }) { IsBackground = true };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
        }

        private static bool SelecionarAba(System.Windows.Automation.AutomationElement janela)
        {
            foreach (var nome in NomesAba)
            {
                var el = janela.FindFirst(System.Windows.Automation.TreeScope.Descendants,
                    new System.Windows.Automation.AndCondition(
                        new System.Windows.Automation.PropertyCondition(System.Windows.Automation.AutomationElement.ControlTypeProperty, System.Windows.Automation.ControlType.TabItem),
                        new System.Windows.Automation.PropertyCondition(System.Windows.Automation.AutomationElement.NameProperty, nome, System.Windows.Automation.PropertyConditionFlags.IgnoreCase)));
                // Selecting is followed by a 600 ms pause for the tab's content to appear. Callers
                // ignore the false result and carry on with whatever tab is showing.
                if (el != null && el.TryGetCurrentPattern(System.Windows.Automation.SelectionItemPattern.Pattern, out var p))
                { ((System.Windows.Automation.SelectionItemPattern)p).Select(); Thread.Sleep(600); return true; }
            }
            return false;
        }

        private static string PreencherAbrir(List<int> pids, string caminho)
        {
            System.Windows.Automation.AutomationElement dlg = null;
            var fim = DateTime.Now.AddSeconds(10);
            // Polls every 250 ms, for up to 10 seconds, for a window of class "#32770" among
            // NovaLCT's windows.
            while (dlg == null && DateTime.Now < fim)
            { var td = ProgramaEmbutido.JanelasDe(pids).FirstOrDefault(x => x.ClasseJanela == "#32770"); if (td.Hwnd != nint.Zero) dlg = System.Windows.Automation.AutomationElement.FromHandle(td.Hwnd); else Thread.Sleep(250); }
            if (dlg == null) return "A janela de escolher arquivo não apareceu.";
            // The Edit with automation id "1148" is tried first. If there is none, the first Edit
            // anywhere in the dialog is used.
            var edit = dlg.FindFirst(System.Windows.Automation.TreeScope.Descendants,
                       new System.Windows.Automation.AndCondition(new System.Windows.Automation.PropertyCondition(System.Windows.Automation.AutomationElement.AutomationIdProperty, "1148"), new System.Windows.Automation.PropertyCondition(System.Windows.Automation.AutomationElement.ControlTypeProperty, System.Windows.Automation.ControlType.Edit)))
                    ?? dlg.FindFirst(System.Windows.Automation.TreeScope.Descendants, new System.Windows.Automation.PropertyCondition(System.Windows.Automation.AutomationElement.ControlTypeProperty, System.Windows.Automation.ControlType.Edit));
            if (edit == null || !edit.TryGetCurrentPattern(System.Windows.Automation.ValuePattern.Pattern, out var vp)) return "Não achei o campo Nome do arquivo.";
            ((System.Windows.Automation.ValuePattern)vp).SetValue(caminho); Thread.Sleep(200);
            var btn = dlg.FindFirst(System.Windows.Automation.TreeScope.Children, new System.Windows.Automation.AndCondition(new System.Windows.Automation.PropertyCondition(System.Windows.Automation.AutomationElement.AutomationIdProperty, "1"), new System.Windows.Automation.PropertyCondition(System.Windows.Automation.AutomationElement.ControlTypeProperty, System.Windows.Automation.ControlType.Button)));
            if (btn == null) return "Não achei o botão Abrir.";
            Clicar(btn);
            // Waits up to 6 seconds for the dialog to go away. A ProcessId of 0, or an exception
            // reading it, counts as gone. The wait's result is not checked, so null is returned
            // either way.
            Esperar(() => { try { return dlg.Current.ProcessId == 0; } catch { return true; } }, 6000);
            return null;
        }

        private static bool Esperar(Func<bool> c, int ms)
        {
            var fim = DateTime.Now.AddMilliseconds(ms);
            while (DateTime.Now < fim) { if (c()) return true; Thread.Sleep(150); }
            // One last check after the deadline, so a condition that turns true during the final
            // sleep still counts.
            return c();
        }

        private static List<string> Mensagens(List<int> pids)
        {
            var msgs = new List<string>();
            foreach (var (hwnd, classe, titulo) in ProgramaEmbutido.JanelasDe(pids))
            {
                // Skips NovaLCT's main window and the configuration window, so only pop-ups and
                // other windows are reported.
                if (hwnd == NovaLctEmbutido.P.Janela || EhConfig(titulo)) continue;
                if (classe.StartsWith("WindowsForms10.Window", StringComparison.Ordinal) && titulo.StartsWith("NovaLCT", StringComparison.OrdinalIgnoreCase)) continue;
                try
                {
                    var textos = System.Windows.Automation.AutomationElement.FromHandle(hwnd)
                        .FindAll(System.Windows.Automation.TreeScope.Descendants, new System.Windows.Automation.PropertyCondition(System.Windows.Automation.AutomationElement.ControlTypeProperty, System.Windows.Automation.ControlType.Text))
                        .Cast<System.Windows.Automation.AutomationElement>().Select(x => x.Current.Name).Where(x => !string.IsNullOrWhiteSpace(x)).Take(4);
                    // Joins the title with up to four non-blank texts, then trims spaces and
                    // colons. For example, "Error" with "Send failed" gives "Error: Send failed",
                    // while an empty title with no texts trims to "" and is dropped.
                    var msg = (titulo + ": " + string.Join(" ", textos)).Trim(' ', ':');
                    if (msg != "") msgs.Add(msg);
                }
                catch { }
            }
            return msgs;
        }

        public static object Situacao()
        {
            var pids = Pids();
            var aberta = false;
            var msgs = new List<string>();
            if (pids.Count > 0)
            {
                // Each probe is guarded on its own, so a UI Automation failure leaves false or an
                // empty list instead of failing the whole status.
                try { aberta = ProgramaEmbutido.JanelasDe(pids).Any(x => EhConfig(x.Titulo)); } catch { }
                try { msgs = Mensagens(pids); } catch { }
            }
            var janela = pids.Count > 0 ? NovaLctEmbutido.P.AcharJanela() : IntPtr.Zero;
            return new
            {
                ok = true,
                instalado = NovaLctPrograma.Original() != null || NovaLctPrograma.SemAdmin() != null,
                rodando = pids.Count > 0,
                janela = janela != 0,
                elevado = NovaLctEmbutido.P.Elevada(janela),
                telaConfig = aberta,
                mensagens = msgs,
                marsServer = System.Diagnostics.Process.GetProcessesByName("MarsServerProvider").Length > 0,
                abertoPeloDorveFen = NovaLctEmbutido.AbertoPeloDorveFen
            };
        }

        public static object Levar(string b64, string nome, string acao, string caminhoAnterior)
        {
            string caminho = null;
            var copiado = false;
            // Only "arquivo" and "carregar" save the base64 content to a file and try to copy its
            // path. For "enviar" and "salvar", caminho stays null.
            if (acao == "arquivo" || acao == "carregar")
            {
                caminho = ArquivoTela.Salvar(b64, nome);
                copiado = ArquivoTela.Copiar(caminho);
            }
            // These manual steps accompany most failure answers, together with manual=true, so the
            // client can guide the user by hand.
            var passos = new[]
            {
                "No NovaLCT: User › Advanced Synchronous System User Login (senha do NovaLCT; a de fábrica costuma ser “admin”).",
                "Settings › Screen Configuration › escolha a porta de comunicação (a processadora) › Next.",
                "Aba Screen Connection › Load from File › cole o caminho com Ctrl+V no campo Nome do arquivo › Abrir.",
                "Confira o desenho. Só então: Send to HW (manda para a processadora) e depois Save (grava nas receptoras)."
            };
            // "arquivo" stops here without touching NovaLCT.
            if (acao == "arquivo")
                return new { ok = true, caminho, copiado, passos };

            var pids = Pids();
            // Both checks, a running NovaLCT and then an open Screen Configuration window, happen
            // before the action is looked at. So even an unknown acao gets these errors first.
            if (pids.Count == 0)
                return new { ok = false, manual = true, caminho, copiado, passos, erro = "O NovaLCT não está aberto." };

            var janela = JanelaConfig(pids);
            if (janela == null)
                return new { ok = false, manual = true, caminho, copiado, passos,
                    erro = "A janela Screen Configuration do NovaLCT não está aberta. Ela pede o login avançado do NovaLCT (senha digitada por você) e uma processadora conectada. Abra pelos passos abaixo e clique de novo." };

            try
            {
                if (acao == "carregar")
                {
                    SelecionarAba(janela);
                    var botao = Achar(janela, NomesCarregar, false);
                    if (botao == null) return new { ok = false, manual = true, caminho, copiado, passos, erro = "Não achei o botão “Load from File” na aba Screen Connection." };
                    Clicar(botao);
                    // Runs after Clicar returns at once, so this polling is what waits for the
                    // file dialog that the click opens.
                    var erroDlg = PreencherAbrir(pids, caminho);
                    // The pause lets NovaLCT react to the chosen file. Messages are then collected
                    // even when filling the dialog failed, so NovaLCT's own error pop-ups reach
                    // the client.
                    Thread.Sleep(800);
                    var msgs = Mensagens(pids);
                    if (erroDlg != null) return new { ok = false, manual = true, caminho, copiado, passos, erro = erroDlg, mensagens = msgs };
                    MainForm.Log("novalct: .scr carregado no Screen Configuration: " + caminho);
                    return new { ok = true, caminho, copiado, mensagens = msgs, proximo = "Confira o desenho no NovaLCT. Se estiver certo, use “Enviar ao aparelho (Send to HW)” e depois “Gravar (Save)”." };
                }
                if (acao == "enviar" || acao == "salvar")
                {
                    SelecionarAba(janela);
                    // Exact names only, so a control whose name merely begins with "Save" or "Send
                    // to HW" is never clicked.
                    var botao = Achar(janela, acao == "enviar" ? NomesEnviar : NomesSalvar, true);
                    if (botao == null) return new { ok = false, manual = true, passos, erro = acao == "enviar" ? "Não achei o botão “Send to HW”." : "Não achei o botão “Save”." };
                    Clicar(botao);
                    // Gives NovaLCT 1.5 seconds to show a result window before Mensagens reads it,
                    // since Clicar does not wait.
                    Thread.Sleep(1500);
                    MainForm.Log("novalct: clicou " + (acao == "enviar" ? "Send to HW" : "Save") + " (pedido do usuário)");
                    return new { ok = true, mensagens = Mensagens(pids) };
                }
                return new { ok = false, erro = "Ação inválida." };
            }
            catch (Exception ex)
            {
                // Any UI Automation failure, such as a control vanishing mid-step, falls back to
                // the manual steps.
                return new { ok = false, manual = true, caminho, copiado, passos, erro = "A automação falhou: " + ex.Message };
            }
        }
    }
}
