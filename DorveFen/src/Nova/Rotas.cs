/*
 * Handles the panel's nova/ routes. Executar blocks on Async, which reads the JSON body through
 * Str, Num and Bool and passes each request to the helpers here and to the current processor. All
 * shared state is static: the open processor in atual, a one-slot semaphore, and the mappingLigado
 * flag. Lembrar sets that flag on ok replies, and Soltar clears it when a connection closes.
 * Fechar always releases the processor first and then, when asked and pending, returns the card
 * inputs over USB. On a failed operation route over a dual connection, ComTentarUsb may move to
 * the USB reserve and tag the reply so the caller retries.
 */
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Forms;

namespace DorveFen.Nova;

/// <summary>Rotas /api/nova/* da DorveFen: o painel conversa na rota nova/ e a DorveFen
/// devolve JSON. O registro guardado no portador é da última conexão feita pela DorveFen.</summary>
public static partial class Rotas
{
    /// <summary>
    /// Holds the processor of the open connection, or null when there is none. Only Soltar clears
    /// it, and it does so before disposing.
    /// </summary>
    private static IProcessador? atual;
    /// <summary>
    /// Semaphore with a single slot, so at most one holder can be inside the guarded section at a
    /// time.
    /// </summary>
    private static readonly SemaphoreSlim trava = new(1, 1);
    /// <summary>
    /// True after a mapping-on reply came back with ok. Soltar reads it so that a closing
    /// connection turns mapping off once and then forgets it.
    /// </summary>
    private static bool mappingLigado;

    /// <summary>
    /// A static constructor runs once, before the first use of any member of Rotas, so both setups
    /// below happen exactly once per process.
    /// </summary>
    static Rotas()
    {
        // Registra o gravador clássico antes de qualquer rota de gravação/camada/giro chegar.
        DorveFen.Nova.Classic.GravadorClassico.RegistrarPadrao();
        // Liga o reconhecimento automático do aparelho conectado por USB.
        UsbWindows.Ligar();
    }

    /// <summary>O aparelho da conexão atual, quando há uma — o portador lê isto pra
    /// reconhecer quando a conexão vigiada sumiu.</summary>
    public static Aparelho? Conectado => atual?.Info;

    /// <summary>Última conexão feita pela DorveFen (mesmo que já tenha fechado).</summary>
    public static Aparelho? Ultimo { get; private set; }

    /// <summary>
    /// Only these routes can trigger the USB fallback in ComTentarUsb. Replies from every other
    /// route pass through unchanged.
    /// </summary>
    private static readonly HashSet<string> rotasDeOperacao = new()
    {
        "nova/enviar-tela", "nova/gravar-tela", "nova/camada", "nova/giro",
        "nova/rcfg", "nova/mapping",
    };

    /// <summary>Fecha a conexão atual sem devolver as entradas — pro encerramento da
    /// DorveFen. Limita o tempo de espera.</summary>
    public static void SoltarSemDevolver()
    {
        // Wait returns after 5 s without cancelling Fechar, which keeps running in the background.
        // A fault inside Fechar arrives here as an AggregateException and is swallowed.
        try { Task.Run(() => Fechar(devolver: false)).Wait(TimeSpan.FromSeconds(5)); }
        catch { /* fecha o que der em 5 s; não atrasa o app */ }
    }

    /// <summary>
    /// devolver defaults to true, so an ordinary disconnect also returns pending inputs. Both
    /// shutdown paths pass false.
    /// </summary>
    private static async Task Fechar(bool devolver = true)
    {
        // Reads atual once so the reason text below still knows a connection existed after Soltar
        // has cleared the field.
        var p = atual;
        if (p != null) await Soltar(p);
        // Com devolução pendente, devolve as entradas dos cartões; no encerramento do app
        // o portador passa devolver=false.
        if (devolver && DorveFen.Nova.Classic.DevolverUsb.Pendente)
            await Task.Run(() => DorveFen.Nova.Classic.DevolverUsb.Devolver(
                comAdmin: false, motivo: p != null ? "ao desconectar" : "sem conexão"));
    }

    /// <summary>
    /// Turns mapping off if needed, clears atual and then disposes the processor. Any caller of
    /// this method must treat p as unusable afterwards.
    /// </summary>
    private static async Task Soltar(IProcessador p)
    {
        // Mapping não fica ligado depois de fechar a conexão. O aviso fica no log também
        // quando o desligar falha.
        if (mappingLigado)
        {
            try
            {
                // Each processor family has its own Mapping(false), so the call is chosen by the
                // runtime type.
                if (p is DorveFen.Nova.Pro.ProProcessador pro) await pro.Mapping(false);
                else if (p is DorveFen.Nova.Classic.ProcessadorClassico cla) await cla.Mapping(false);
                MainForm.Log("nova: mapping desligado ao fechar a conexão");
            }
            catch (Exception e)
            {
                MainForm.Log("nova: não desligou o mapping ao fechar: " + e.Message);
            }
            mappingLigado = false; // mesmo que o desligar falhe, não repete em cada fechada
        }

        // Cleared before DisposeAsync, so Conectado already reports null while disposal runs or if
        // it throws.
        atual = null;
        await p.DisposeAsync();
    }

    public static void FecharAoSair()
    {
        DorveFen.Nova.Classic.DevolverUsb.AoFecharApp(() =>
            Task.Run(() => Fechar(devolver: false)).Wait(TimeSpan.FromSeconds(3)));
    }

    // ----- helpers de JSON -----

    private static string Str(JsonElement d, string k) =>
        d.ValueKind == JsonValueKind.Object && d.TryGetProperty(k, out var v) && v.ValueKind != JsonValueKind.String
            ? v.ToString()
            : (d.ValueKind == JsonValueKind.Object && d.TryGetProperty(k, out v) && v.ValueKind == JsonValueKind.String
                ? v.GetString() ?? ""
                : "");

    /// <summary>Número do JSON — def quando o campo falta ou não é número.</summary>
    private static double Num(JsonElement d, string k, double def = 0) =>
        d.ValueKind == JsonValueKind.Object && d.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number
            ? v.GetDouble()
            : def;

    /// <summary>
    /// Only JSON true or a non-zero number counts as true. For example, 1 gives true, while 0, "1",
    /// "true", null or a missing field give false.
    /// </summary>
    private static bool Bool(JsonElement d, string k) =>
        d.ValueKind == JsonValueKind.Object && d.TryGetProperty(k, out var v) &&
        (v.ValueKind == JsonValueKind.True || (v.ValueKind == JsonValueKind.Number && v.GetDouble() != 0));

    // ----- entrada -----

    public static object? Executar(string method, string rota, JsonElement d)
        => Async(method, rota, d).GetAwaiter().GetResult();

    /// <summary>Quando uma rota de operação falha, a rede caiu de fato e o processador tem
    /// o USB de reserva, assume o USB e marca a resposta com "podeTentarUsb" pro portador
    /// repetir. Já no USB ou com a rede respondendo, a resposta segue como veio.</summary>
    private static async Task<object?> ComTentarUsb(IProcessador p, string rota, object r)
    {
        // Only a classic processor that has a Duplo path qualifies, and only on an operation
        // route. Everything else returns r as it came.
        if (p is not DorveFen.Nova.Classic.ProcessadorClassico { Duplo: { } dup } || !rotasDeOperacao.Contains(rota)) return r;
        // The reply may be an anonymous object or a dictionary. Serializing it gives one uniform
        // way to read its "ok" field.
        var j = JsonSerializer.SerializeToElement(r);
        // Non-object replies, replies with ok true and replies already tagged are returned
        // untouched, so a reply is never tagged twice.
        if (j.ValueKind != JsonValueKind.Object || (j.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True) ||
            j.TryGetProperty("podeTentarUsb", out _)) return r; // "podeTentarUsb": o portador repete sem o cartão consumir, sem aviso
        // Already on USB means no switch. Otherwise only a drop confirmed by RedeCaiuAgora,
        // followed by a successful AssumirUsb, leads to tagging.
        bool naoTroca = dup.UsandoUsb;
        if (!naoTroca) naoTroca = !await dup.RedeCaiuAgora();
        if (naoTroca || !dup.AssumirUsb("rede caiu → USB")) return r;
        // Rebuilds the reply as a dictionary of JSON values so the extra key can be added while
        // every original field is kept.
        var dict = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(j.GetRawText())!;
        dict["podeTentarUsb"] = JsonSerializer.SerializeToElement(true);
        return dict;
    }

    /// <summary>
    /// A POST with acao "usb" asks to move to USB. Any other call only reports the path state,
    /// which is null for a connection without a dual path.
    /// </summary>
    private static async Task<object?> Caminho(IProcessador p, string method, JsonElement d)
    {
        var dup = (p as DorveFen.Nova.Classic.ProcessadorClassico)?.Duplo;
        if (method == "POST" && Str(d, "acao") == "usb")
        {
            if (dup is null) return new { ok = false, erro = "Esta conexão não tem o USB de reserva (Recursos em teste)." };
            bool u = dup.UsandoUsb;
            // The && short-circuits, so AssumirUsb is only called once the network drop is
            // confirmed. A network that still answers keeps u false.
            if (!u) u = await dup.RedeCaiuAgora() && dup.AssumirUsb("rede caiu → USB");
            // When the switch did not happen, erro tells the two causes apart: the reserve is
            // ready but the network answers, or the reserve is not ready.
            return new { ok = u, caminho = dup.Estado(),
                         erro = u ? "" : (dup.ReservaPronta ? "A rede está respondendo: continuo por ela." : "O USB de reserva não está pronto.") };
        }
        return new { ok = true, caminho = dup?.Estado() };
    }

    /// <summary>Guarda o estado do mapping quando a resposta vem com ok.</summary>
    private static object? Lembrar(bool on, object? r)
    {
        // Only an explicit true "ok" updates the flag. A failed or malformed reply leaves the
        // previous mapping state as it was.
        if (JsonSerializer.SerializeToElement(r!).TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
            mappingLigado = on;
        return r;
    }

    // Frame ajustado vindo do editor de giro: envia a imagem numa chamada só.
    private static async Task<object?> EnviarDireto(DorveFen.Nova.Classic.ProcessadorClassico p, JsonElement d)
    {
        byte[] buf;
        // Bad base64 makes FromBase64String throw, which becomes the invalid-file error. A missing
        // field decodes to an empty array and hits the check below.
        try { buf = Convert.FromBase64String(Str(d, "scrBase64")); }
        catch { return Resultado.Erro("Arquivo de tela inválido."); }
        if (buf.Length == 0) return Resultado.Erro("Arquivo de tela vazio.");
        // Reads the rotation requests from the "giros" field instead of the default "itens". An
        // empty list is later passed on as null.
        var pedidos = PedidosGiro(d, "giros");
        // A ordem confirmada ("ordemConfirmada": { porta: [ordem..] }) e as portas que
        // seguem a ordem do plano ("seguirOrdemPlano": [portas]).
        Dictionary<int, int[]>? confirmadas = null;
        // Keys must parse as port numbers and values must be arrays, otherwise the entry is
        // skipped. Non-integer items become -1 so positions keep their index: {"2":[1,"x",3]}
        // gives confirmadas[2] = [1,-1,3].
        if (d.ValueKind == JsonValueKind.Object && d.TryGetProperty("ordemConfirmada", out var oc) &&
            oc.ValueKind == JsonValueKind.Object)
        {
            confirmadas = new();
            foreach (var pr in oc.EnumerateObject())
                if (int.TryParse(pr.Name, out int porta) && pr.Value.ValueKind == JsonValueKind.Array)
                    confirmadas[porta] = pr.Value.EnumerateArray()
                        .Select(x => x.ValueKind == JsonValueKind.Number && x.TryGetInt32(out int o) ? o : -1).ToArray();
        }
        // Here non-integer items are dropped rather than marked, and duplicates collapse:
        // [1,1,"a",3] gives {1,3}.
        HashSet<int>? seguirPlano = null;
        if (d.ValueKind == JsonValueKind.Object && d.TryGetProperty("seguirOrdemPlano", out var sp)
            && sp.ValueKind == JsonValueKind.Array)
            seguirPlano = sp.EnumerateArray()
                .Where(x => x.ValueKind == JsonValueKind.Number && x.TryGetInt32(out _))
                .Select(x => x.GetInt32()).ToHashSet();
        return await p.EnviarTelaDireto(buf, pedidos.Count > 0 ? pedidos : null, Str(d, "confirmacaoGiro"), confirmadas, seguirPlano);
    }

    private static async Task<object?> EnviarTela(IProcessador p, JsonElement d)
    {
        byte[] buf;
        try { buf = Convert.FromBase64String(Str(d, "scrBase64")); }
        catch { return Resultado.Erro("Arquivo de tela inválido."); }
        if (buf.Length == 0) return Resultado.Erro("Arquivo de tela vazio.");
        // Assigned on every Pro send, so a request without "forcar" resets ForcarDiferenca to
        // false.
        if (p is DorveFen.Nova.Pro.ProProcessador pro) pro.ForcarDiferenca = Bool(d, "forcar");
        bool salvar = Bool(d, "salvar");
        if (salvar && !p.Cap.SalvarNoReceiver) salvar = false; // o aparelho não grava na placa
        return await p.EnviarTela(buf, salvar);
    }

    /// <summary>
    /// Chooses between two fixed messages by the connection line. The "pro-usb" line gets the USB
    /// message and every other line gets the general one.
    /// </summary>
    private static string SemCamadas(IProcessador p) => p.Info.Linha == "pro-usb"
        ? "Camadas da " + p.Info.Modelo + " só pela rede (Unico/API da linha Pro); pelo USB ainda não."
        : "A " + p.Info.Modelo + " não tem camadas ajustáveis pelo DorveFen. Funciona na linha VX Pro / VC Pro e na VX400 / VX600 / VX1000 clássica (camada principal e PIP); VC e VX16s ficam de fora até a confirmação no aparelho. Nela a imagem segue a entrada e o recorte feitos no NovaLCT ou no painel.";

    /// <summary>Por que o mapping não está disponível nesta conexão.</summary>
    private static string SemMapping(IProcessador p) => p.Info.Linha == "pro"
        ? "Mapping não disponível nesta processadora."
        : "Mapping pela conexão direta ainda não está confirmado para a " + p.Info.Modelo +
          " (linha clássica): use o \"Enable Mapping\" do NovaLCT ou o menu do painel (Screen Settings › Mapping), ou a imagem de mapping do DorveFen.";

    private static async Task<object?> Camada(DorveFen.Nova.Pro.ProProcessador p, JsonElement d)
    {
        // Defaults to -1 when missing, which the check below treats as "no layer".
        var layerId = (int)Num(d, "layerId", -1);
        // Arredonda o que chega: a posição vai inteira pra placa.
        int ix = (int)Math.Round(Num(d, "x")), iy = (int)Math.Round(Num(d, "y")),
            iw = (int)Math.Round(Num(d, "w")), ih = (int)Math.Round(Num(d, "h"));
        var acao = Str(d, "acao");
        // "criar" is the only action allowed without a layerId. Because this check comes before
        // the switch, an unknown action with no layerId reports the missing layerId.
        if (acao != "criar" && layerId < 0) return Resultado.Erro("Camada sem layerId.");
        return acao switch
        {
            "janela" => await p.CamadaJanela(layerId, ix, iy, iw, ih),
            "fonte" => await p.CamadaFonte(layerId, (int)Num(d, "fonte", -1)),
            "criar" => await p.CamadaCriar((int)Num(d, "fonte", -1), ix, iy, iw, ih),
            "apagar" => await p.CamadaApagar(layerId),
            "ordem" => await p.CamadaOrdem(layerId, Str(d, "ordem")),
            _ => Resultado.Erro("Ação de camada inválida.")
        };
    }

    /// <summary>scrBase64 opcional desta rota: sem ele o preview usa a tela gravada na
    /// placa; com ele, os ajustes do editor já aparecem.
    /// null = ausente; base64 ruim = vazio (o preview usa o gravado).</summary>
    private static byte[]? ScrOpcional(JsonElement d)
    {
        // A body that is not an object counts the same as one without the field.
        var b64 = d.ValueKind == JsonValueKind.Object ? Str(d, "scrBase64") : "";
        if (b64.Length == 0) return null;
        // Invalid base64 yields an empty array, not null, so "sent but invalid" stays distinct
        // from "not sent".
        try { return Convert.FromBase64String(b64); }
        catch { return Array.Empty<byte>(); }
    }

    /// <summary>"plano" para a conexão direta: {porta: placas} (objeto) ou
    /// uma lista [{porta, placas}]. null = ausente, inválido ou vazio.</summary>
    private static Dictionary<int, int>? PlanoPortas(JsonElement d, string campo = "plano")
    {
        // A missing field or a value that is neither an object nor an array gives null.
        if (d.ValueKind != JsonValueKind.Object || !d.TryGetProperty(campo, out var v)) return null;
        var plano = new Dictionary<int, int>();
        if (v.ValueKind == JsonValueKind.Object)
        {
            // Keys must be positive integers. Values that are not numbers become 0, negatives
            // clamp to 0 and fractions are truncated: {"1":3.7,"2":-1,"x":5} gives {1:3, 2:0}.
            foreach (var p in v.EnumerateObject())
                if (int.TryParse(p.Name, out int porta) && porta > 0)
                    plano[porta] = p.Value.ValueKind == JsonValueKind.Number ? Math.Max(0, (int)p.Value.GetDouble()) : 0;
        }
        else if (v.ValueKind == JsonValueKind.Array)
        {
            // Items without a positive porta are skipped, and a later duplicate overwrites an
            // earlier one: [{porta:1,placas:2},{porta:1,placas:4}] gives {1:4}.
            foreach (var p in v.EnumerateArray())
            {
                int porta = (int)Num(p, "porta");
                if (porta > 0) plano[porta] = Math.Max(0, (int)Num(p, "placas"));
            }
        }
        else return null;
        // An empty map becomes null, so callers only need a single "absent" case.
        return plano.Count > 0 ? plano : null;
    }

    /// <summary>Pedidos do helper/painel para o giro: itens [{porta, ordem, angulo}] com
    /// numeração 1-based como o operador vê; viram índice 0-based aqui.</summary>
    private static List<DorveFen.Nova.Classic.GiroClassico.Pedido> PedidosGiro(JsonElement d, string campo = "itens")
    {
        var pedidos = new List<DorveFen.Nova.Classic.GiroClassico.Pedido>();
        if (d.ValueKind == JsonValueKind.Object && d.TryGetProperty(campo, out var itens) && itens.ValueKind == JsonValueKind.Array)
            foreach (var it in itens.EnumerateArray())
                pedidos.Add(new((int)Num(it, "porta") - 1, (int)Num(it, "ordem") - 1, (int)Num(it, "angulo", -1)));
        return pedidos;
    }

    /// <summary>Grava a configuração desta receptora em arquivo. Com caminho vindo do
    /// painel, usa o caminho exato. Sem ele, abre o "Salvar como…" nativo do Windows
    /// numa thread STA própria. Cancelar → cancelado true.</summary>
    private static async Task<object?> SalvarRcfg(DorveFen.Nova.Classic.ProcessadorClassico p, JsonElement d)
    {
        // Converts to 0-based. A missing or zero field ends up as -1 and fails the check below.
        int porta = (int)Num(d, "porta") - 1, ordem = (int)Num(d, "ordem") - 1;
        if (porta < 0 || ordem < 0) return Resultado.Erro("Escolha a placa no desenho.");
        var caminho = Str(d, "caminho");
        if (caminho.Length == 0)
        {
            // Blocks here until the user closes the dialog. A null result means cancel.
            caminho = EscolherArquivoRcfg(p.NomeRcfg(porta, ordem)) ?? "";
            // Returns cancelado true with ok false, so the panel can tell a cancel apart from a
            // failed save.
            if (caminho.Length == 0) return new { ok = false, cancelado = true, erro = "cancelado" };
        }
        return await p.SalvarRcfg(porta, ordem, caminho);
    }

    /// <summary>Abre o "Salvar como…" numa pasta DorveFen dos Documentos, com a janela do
    /// app como dona. Devolve o caminho escolhido, ou null quando cancelado.</summary>
    private static string? EscolherArquivoRcfg(string sugestao)
    {
        // Written on the dialog thread and read only after Join, which orders the two accesses.
        string? caminho = null;
        // O diálogo fica modal da janela do app quando ela existe.
        nint h = DorveFen.Apresentacao.Focus.DorveFenWindow();
        // SaveFileDialog requires an STA thread. A dedicated thread makes this independent of the
        // caller's apartment.
        var t = new Thread(() =>
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "DorveFen");
            // If the DorveFen folder cannot be created, the dialog opens in Documents itself.
            try { Directory.CreateDirectory(dir); } catch { dir = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments); }
            using var dlg = new SaveFileDialog
            {
                Filter = "Configuração da receptora (*.json)|*.json",
                DefaultExt = "json", AddExtension = true, OverwritePrompt = true,
                FileName = sugestao, InitialDirectory = dir,
                Title = "Salvar a configuração da receptora"
            };
            // Dono wraps the raw handle as the owner. With no window, the dialog gets no owner.
            if (dlg.ShowDialog(h != IntPtr.Zero ? new Dono { Handle = h } : null) == DialogResult.OK)
                caminho = dlg.FileName;
        });
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        // Blocks the caller until the dialog thread ends.
        t.Join();
        return caminho;
    }

    /// <summary>Camadas na VX clássica são fixas: principal e PIP. Ajustar = janela/fonte;
    /// Restaurar carrega o arquivo indicado.</summary>
    private static async Task<object?> CamadaClassica(DorveFen.Nova.Classic.ProcessadorClassico p, JsonElement d)
    {
        // Unlike Camada, every action here, including the unsupported ones, needs a layerId.
        var layerId = (int)Num(d, "layerId", -1);
        int ix = (int)Math.Round(Num(d, "x")), iy = (int)Math.Round(Num(d, "y")),
            iw = (int)Math.Round(Num(d, "w")), ih = (int)Math.Round(Num(d, "h"));
        if (layerId < 0) return Resultado.Erro("Camada sem layerId.");
        // For "janela", ligada is passed only when it is a JSON boolean, and fonte only when it is
        // 0 or above. Otherwise both are null.
        return Str(d, "acao") switch
        {
            "janela" => await p.CamadaJanela(layerId, ix, iy, iw, ih, Bool(d, "doEnvio"),
                d.ValueKind == JsonValueKind.Object && d.TryGetProperty("ligada", out var lg) &&
                lg.ValueKind is JsonValueKind.True or JsonValueKind.False ? lg.GetBoolean() : null,
                Num(d, "fonte", -1) is var f && f >= 0 ? (int)f : null),
            // Com "vcan", só a camada principal troca de entrada em tempo real.
            "fonte" => Bool(d, "vcan") && layerId == 0
                ? await p.TrocarEntradaVcan((int)Num(d, "fonte", -1))
                : Bool(d, "vcan")
                    ? Resultado.Erro("Só a camada principal troca de entrada por aqui.")
                : await p.CamadaFonte(layerId, (int)Num(d, "fonte", -1)),
            "pip" => await p.CamadaPip(layerId, Bool(d, "on")),
            "restaurar" => await p.RestaurarCamada(Str(d, "arquivo")),
            "apagar" or "criar" or "ordem" => Resultado.NaoSuporta("Na VX clássica as camadas são fixas (principal e PIP): ligue ou desligue o PIP; a ordem fica no painel."),
            _ => Resultado.Erro("Ação de camada inválida.")
        };
    }

    /// <summary>Diagnóstico quando nada confirma a receptora: sondas TCP nas
    /// portas das duas famílias.</summary>
    private static async Task<string> Diagnostico(string end)
    {
        string host = end.Contains(':') ? end[..end.LastIndexOf(':')] : end;
        var abertas = new List<int>();
        // Probes the fixed port list in parallel, so the whole run takes about one 1.2 s timeout
        // rather than the sum of them.
        await Task.WhenAll(new[] { 8088, 8080, 19999, 80, 5200 }.Select(async porta =>
        {
            try
            {
                // Disposing the client at the end of the block also abandons a connect that is
                // still pending.
                using var t = new TcpClient();
                var c = t.ConnectAsync(host, porta);
                // WhenAny returns c only if the connect finished first. t.Connected then leaves
                // out a connect that finished with a failure.
                if (await Task.WhenAny(c, Task.Delay(1200)) == c && t.Connected)
                    lock (abertas) abertas.Add(porta);
            }
            catch { }
        }));
        if (abertas.Count == 0)
            return "Nada respondeu em " + host + ". Confira: cabo de rede na porta ETHERNET de controle da processadora (não nas portas de saída para os painéis), IP do notebook na mesma faixa (ex.: processadora 192.168.0.10 → notebook 192.168.0.20) e firewall/antivírus do notebook.";
        // Sorted because the probes finish in no fixed order.
        abertas.Sort();
        return host + " responde (portas " + string.Join(", ", abertas) +
               "), mas não como uma VX Pro conhecida. Se for VX clássica ou VC, use a linha certa; senão me mande este texto.";
    }

    // Dono da janela de seleção: o SaveFileDialog fica modal da janela cujo handle recebe.
    private sealed class Dono : System.Windows.Forms.IWin32Window
    {
        /// <summary>
        /// IWin32Window requires only this handle.
        /// </summary>
        public nint Handle { get; init; }
    }
}
