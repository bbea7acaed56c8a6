/*
 * Runs a small HTTP server for phones on the local network: each request is accepted on its own
 * task, answered once by Rota, and the connection is closed. The desk pushes its state with
 * DefinirEstado and its screen JPEGs with DefinirImagem. Phones poll /deck/estado or /deck/mesa,
 * fetch images and post button presses. Each accepted press becomes a Comando in a bounded queue
 * that the desk drains with Retirar, prompted by the NovoComando event. Iniciar must run before
 * anything is served; Parar stops the listener and forgets devices, pending confirmations and
 * images, but keeps the queue, the state and the error counts.
 */
#nullable enable
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace DorveFen;

/// <summary>
/// Deck virtual por web na rede local. Cada botão apertado no aparelho vira
/// um comando na fila que a mesa retira. A tela e os arquivos estáticos vão
/// sem código; o resto só sai quando o código do evento confere.
/// </summary>
public sealed class DeckServidor : IDisposable
{
    /// <summary>
    /// Page served for /deck when no code is sent. The stylesheet and script it loads are both in
    /// Estaticos, so they are fetched without a code.
    /// </summary>
    public const string Html = "<!doctype html><html lang=\"pt-BR\"><head><meta charset=\"utf-8\">"
        + "<meta name=\"viewport\" content=\"width=device-width,initial-scale=1,viewport-fit=cover,user-scalable=no\">"
        + "<meta name=\"referrer\" content=\"no-referrer\">"
        + "<meta name=\"theme-color\" content=\"#000000\">"
        + "<meta name=\"mobile-web-app-capable\" content=\"yes\">"
        + "<meta name=\"apple-mobile-web-app-capable\" content=\"yes\">"
        + "<title>DorveFen · Deck</title>"
        + "<link rel=\"stylesheet\" href=\"css/deck.css\"></head>"
        + "<body class=\"dk-page\"><div id=\"deck\" class=\"dk-root\" data-auto=\"1\"></div>"
        + "<script src=\"js/deck-tela.js\"></script></body></html>";

    /// <summary>
    /// Upper bound on remembered devices, enforced in Visto by evicting the least recently seen
    /// one.
    /// </summary>
    public const int MaxAparelhos = 50;
    /// <summary>
    /// Enfileirar answers 503 once the queue holds this many commands, until Retirar drains it.
    /// </summary>
    public const int MaxFila = 200;
    /// <summary>
    /// Only these exact relative paths are handed to the file callback; any other path outside
    /// /deck gets a 404.
    /// </summary>
    private static readonly string[] Estaticos =
    {
        "css/deck.css", "js/deck-tela.js", "js/lang/deck-keys.json",
    };
    /// <summary>
    /// Both routes share the API checks in Rota: POST only, a JSON content type, no code in the
    /// query and a JSON object body.
    /// </summary>
    private static readonly string[] RotasAcao = { "/deck/acao", "/deck/api/acao" };
    /// <summary>
    /// Time between the two presses of a confirmed button; /deck/acao also returns it to the phone
    /// as janela, in milliseconds (3000).
    /// </summary>
    public static readonly TimeSpan JanelaDuplo = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Podar drops a device whose last visit is older than this.
    /// </summary>
    public static readonly TimeSpan Esquecer = TimeSpan.FromMinutes(1);

    /// <summary>Comando que um aparelho mandou e a mesa ainda vai executar.</summary>
    public sealed record Comando(
        long Seq, string Acao, string ArgJson, string De, string Botao,
        DateTime Quando, string Ev = "");

    /// <summary>Um aparelho visto. Nome e deck são o que a pessoa escolheu
    /// pra se identificar; o IP sozinho não diz nada numa mesa com cinco.</summary>
    public sealed record Aparelho(DateTime Visto, string Ip, string Nome, string Deck, int Ms);

    /// <summary>Por quanto tempo um pedido de imagem conta como vivo.</summary>
    public static readonly TimeSpan ImagemViva = TimeSpan.FromSeconds(3);

    /// <summary>Limite do JPEG aceito.</summary>
    public const int MaxImagem = 600 * 1024;

    /// <summary>
    /// Maps a relative path from Estaticos to its bytes, or null when the file is not available,
    /// which Rota turns into a 404.
    /// </summary>
    private readonly Func<string, byte[]?> arquivo;
    private readonly IPAddress bind;
    private TcpListener? lis;
    private CancellationTokenSource? cts;
    /// <summary>
    /// Counters and timestamps in ticks, always read and written through Interlocked: command
    /// sequence, image version, last image request, last image notice and the time of the last
    /// accepted DefinirEstado (0 until one arrives).
    /// </summary>
    private long seq, imgSeq, imgPedidaTicks, imgAvisoTicks, estadoTicks;
    private readonly ConcurrentDictionary<string, Aparelho> aparelhos = new();
    /// <summary>
    /// Per IP: wrong codes counted and when the current one-minute window began; read by Bloqueado,
    /// written by Errou.
    /// </summary>
    private readonly ConcurrentDictionary<string, (int erros, DateTime comeco)> erros = new();
    /// <summary>
    /// Per device: the button armed by a first press and the deadline for the second.
    /// </summary>
    private readonly ConcurrentDictionary<string, (string botao, DateTime ate)> armado = new();
    private readonly ConcurrentQueue<Comando> fila = new();
    /// <summary>
    /// Full JSON last accepted by DefinirEstado; estadoMesa is the same object without decks. Each
    /// is replaced as a whole string.
    /// </summary>
    private volatile string estado = "{}";
    private volatile string estadoMesa = "{}";
    private readonly ConcurrentDictionary<string, (byte[] jpg, long v)> imgs = new();
    /// <summary>
    /// Built as new dictionaries in DefinirEstado and then swapped in, so a request reads either
    /// the old map or the new one and never a half-filled one.
    /// </summary>
    private volatile Dictionary<string, (string acao, string arg, bool duplo)> botoes = new();
    private volatile Dictionary<string, bool> catalogo = new();

    /// <summary>Disparado quando um aparelho volta a pedir imagem.</summary>
    public event Action? PedidoImagem;

    /// <summary>Relógio pra teste do esquecimento de aparelho.</summary>
    public Func<DateTime> Relogio { get; set; } = () => DateTime.UtcNow;

    /// <summary>Porta efetiva: a pedida, ou a que o SO der quando ela estava ocupada.</summary>
    public int Porta { get; private set; }
    /// <summary>
    /// Shared code that every /deck request other than the bare page must carry, compared in
    /// CodigoConfere.
    /// </summary>
    public string Codigo { get; }
    public bool Ligado => lis != null;
    /// <summary>
    /// "porta" when the port is taken, "acesso" when permission is denied, otherwise the socket
    /// error message; null after a successful start.
    /// </summary>
    public string? Erro { get; private set; }

    /// <summary>Chamado a cada comando novo na fila. Quem assina deve ser rápido.</summary>
    public event Action? NovoComando;

    public DeckServidor(int porta, string codigo, Func<string, byte[]?> arquivo, IPAddress? bind = null)
    {
        Porta = porta;
        // A code that PalcoServidor.CodigoValido rejects is replaced by PalcoServidor.NovoCodigo,
        // so Codigo is never the raw argument unless it passed that check.
        Codigo = PalcoServidor.CodigoValido(codigo) ? codigo : PalcoServidor.NovoCodigo();
        this.arquivo = arquivo;
        // Without an address the listener binds every local interface; remote addresses are still
        // filtered per request in Atender.
        this.bind = bind ?? IPAddress.Any;
    }

    /// <summary>Confere o que a mesa manda e guarda o mapa id→(ação,arg). O
    /// bridge percorre todas as páginas de todos os decks; aqui o mapa é
    /// achatado por "deckId/botaoId" pra resolver o botão sem ambiguidade.
    /// No formato antigo (uma página só, sem paginas[]) os botões do "deck"
    /// único valem pras duas metades — retrocompatível até o bridge novo subir.</summary>
    public bool DefinirEstado(string json)
    {
        // Input over 512 KiB characters is refused before parsing, and the previous state stays in
        // place.
        if (json.Length > 512 * 1024) return false;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var r = doc.RootElement;
            // A root that is valid JSON but not an object, such as an array, is rejected the same
            // way as a parse error.
            if (r.ValueKind != JsonValueKind.Object) return false;
            var cat = new Dictionary<string, bool>(StringComparer.Ordinal);
            // The action catalog is read before the buttons because a button inherits the double
            // press from an action marked perigo.
            if (r.TryGetProperty("acoes", out var acoes) && acoes.ValueKind == JsonValueKind.Array)
                foreach (var a in acoes.EnumerateArray())
                {
                    var id = Str(a, "id");
                    // Ids that are empty or over 60 characters are skipped; perigo counts only
                    // when it is the JSON literal true, and a repeated id keeps the last entry.
                    if (id.Length > 0 && id.Length <= 60)
                        cat[id] = a.TryGetProperty("perigo", out var p)
                            && p.ValueKind == JsonValueKind.True;
                }
            var bot = new Dictionary<string, (string acao, string arg, bool duplo)>(StringComparer.Ordinal);
            // Formato antigo (single-deck): o "deck" do topo tem botoes[]
            // direto, sem paginas[]. Tratado como um único deck sintético
            // de id "" — assim o mesmo DEFINIR serve pros dois bridges sem
            // baixar versão. Bridge novo manda decks[] com paginas[].
            void BuscarBotoesEm(JsonElement container, string deckId)
            {
                // A page or root without a botoes array adds no buttons.
                if (!container.TryGetProperty("botoes", out var bs)
                    || bs.ValueKind != JsonValueKind.Array) return;
                foreach (var b in bs.EnumerateArray())
                {
                    var id = Str(b, "id");
                    var ac = Str(b, "acao");
                    // Buttons missing either id or acao are skipped silently.
                    if (id.Length == 0 || ac.Length == 0) continue;
                    // The argument is kept as raw JSON text; an absent or null arg is stored as
                    // the literal null.
                    var arg = b.TryGetProperty("arg", out var ag)
                        && ag.ValueKind != JsonValueKind.Null
                        && ag.ValueKind != JsonValueKind.Undefined
                            ? ag.GetRawText() : "null";
                    // Example: a button without duplo whose acao is "x" becomes double-press when
                    // the catalog lists "x" with perigo true.
                    var duplo = (b.TryGetProperty("duplo", out var d)
                        && d.ValueKind == JsonValueKind.True)
                        || (cat.TryGetValue(ac, out var pg) && pg);
                    // Key is deckId plus "/" plus the button id, e.g. deck "d1" and button "b7"
                    // give "d1/b7"; in the old single-deck format the key is "/b7". A later
                    // duplicate overwrites the earlier one.
                    bot[deckId + "/" + id] = (ac, arg, duplo);
                }
            }
            // If decks is missing or is not an array, the root is read as the old single-deck
            // format. A deck without a paginas array contributes no buttons.
            if (r.TryGetProperty("decks", out var decks)
                && decks.ValueKind == JsonValueKind.Array)
                foreach (var d in decks.EnumerateArray())
                {
                    var deckId = Str(d, "id");
                    if (d.TryGetProperty("paginas", out var paginas)
                        && paginas.ValueKind == JsonValueKind.Array)
                        foreach (var pg in paginas.EnumerateArray())
                            BuscarBotoesEm(pg, deckId);
                }
            else
                BuscarBotoesEm(r, "");
            // The new values are published only after parsing has finished; estadoTicks goes last
            // so /deck/mesa can report the age of this state.
            catalogo = cat;
            botoes = bot;
            estado = json;
            estadoMesa = SemDecks(r);
            Interlocked.Exchange(ref estadoTicks, Relogio().Ticks);
            return true;
        }
        catch (JsonException) { return false; }
    }

    /// <summary>O estado sem a lista de decks, que a tela da mesa não usa.</summary>
    private static string SemDecks(JsonElement r)
    {
        // Rewrites the top-level object property by property, skipping only decks. The writer is
        // disposed before ToArray so that its output is flushed into the stream.
        using var ms = new MemoryStream();
        using (var w = new Utf8JsonWriter(ms))
        {
            w.WriteStartObject();
            foreach (var p in r.EnumerateObject())
                if (p.Name != "decks") p.WriteTo(w);
            w.WriteEndObject();
        }
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    /// <summary>Guarda o JPEG de uma das telas ("pv" ou "pg"), até
    /// MaxImagem. Rejeita o que não é JPEG ou não cabe; devolve false.</summary>
    public bool DefinirImagem(string q, byte[] jpg)
    {
        // Only the two screen names are accepted.
        if (q != "pv" && q != "pg") return false;
        // Requires the JPEG start-of-image marker 0xFF 0xD8 at the start and a size between 4
        // bytes and MaxImagem.
        if (jpg.Length < 4 || jpg.Length > MaxImagem || jpg[0] != 0xFF || jpg[1] != 0xD8)
            return false;
        // Both screens share one version counter, so each stored image gets a higher number than
        // any image stored before it, whichever screen it belongs to.
        imgs[q] = (jpg, Interlocked.Increment(ref imgSeq));
        return true;
    }

    /// <summary>Se algum aparelho pediu imagem nos últimos segundos.</summary>
    public bool ImagemQuerida =>
        Relogio() - new DateTime(Interlocked.Read(ref imgPedidaTicks), DateTimeKind.Utc) < ImagemViva;
    /// <summary>Versão da imagem guardada; 0 quando não há.</summary>
    public long ImagemSeq(string q) => imgs.TryGetValue(q, out var d) ? d.v : 0L;
    /// <summary>
    /// Called for each /deck/img request. It records the time and raises PedidoImagem only when no
    /// image was wanted during the last ImagemViva and more than one second (10,000,000 ticks) has
    /// passed since the last notice.
    /// </summary>
    private void PediuImagem()
    {
        var agora = Relogio();
        // Read before the timestamp is updated; otherwise the request would always look as if
        // images were already wanted.
        bool tinha = ImagemQuerida;
        Interlocked.Exchange(ref imgPedidaTicks, agora.Ticks);
        if (!tinha && agora.Ticks - Interlocked.Read(ref imgAvisoTicks) > 10_000_000)
        {
            Interlocked.Exchange(ref imgAvisoTicks, agora.Ticks);
            // Exceptions thrown by a subscriber are swallowed so that the HTTP request still gets
            // its answer.
            try { PedidoImagem?.Invoke(); } catch { }
        }
    }

    /// <summary>
    /// Returns "" when o is not an object, the key is missing or the value is not a string, so
    /// callers only need to check the length.
    /// </summary>
    private static string Str(JsonElement o, string k)
        => o.ValueKind == JsonValueKind.Object
            && o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? "" : "";

    /// <summary>Tira e devolve todos os comandos da fila.</summary>
    public List<Comando> Retirar()
    {
        // Drains until the queue is empty; with nothing queued the result is an empty list.
        var l = new List<Comando>();
        while (fila.TryDequeue(out var c)) l.Add(c);
        return l;
    }

    public int NaFila => fila.Count;

    /// <summary>Tenta ligar; devolve false e anota <see cref="Erro"/> se não deu
    /// pela porta que se escolheu.</summary>
    public bool Iniciar()
    {
        // Calling it again while already running changes nothing and reports success.
        if (lis != null) return true;
        try
        {
            var l = new TcpListener(bind, Porta);
            // Exclusive use makes a port held by another socket fail here with AddressAlreadyInUse
            // instead of being shared.
            l.ExclusiveAddressUse = true;
            l.Start(16);
            lis = l;
            // Reads the port back from the bound socket, so a request for port 0 leaves Porta
            // holding the port the OS chose.
            Porta = ((IPEndPoint)l.LocalEndpoint).Port;
            Erro = null;
            cts = new CancellationTokenSource();
            // The accept loop runs in the background with this listener and token; Parar cancels
            // the token and clears lis, which also ends the loop.
            _ = Task.Run(() => Aceitar(l, cts.Token));
            return true;
        }
        catch (SocketException x)
        {
            // Only SocketException is caught and turned into Erro; other exceptions reach the
            // caller.
            Erro = x.SocketErrorCode == SocketError.AddressAlreadyInUse ? "porta"
                 : x.SocketErrorCode == SocketError.AccessDenied ? "acesso" : x.Message;
            lis = null;
            return false;
        }
    }

    public void Parar()
    {
        // lis is cleared before the listener is stopped, so the accept loop sees lis != l when
        // accepting fails and exits instead of retrying.
        var l = lis; lis = null;
        try { cts?.Cancel(); } catch { }
        try { l?.Stop(); } catch { }
        // The command queue, the rate-limit counts and the desk state are left untouched.
        aparelhos.Clear(); armado.Clear(); imgs.Clear();
    }

    public void Dispose() => Parar();

    /// <summary>Quem falou com a tela nos últimos seis segundos.</summary>
    public List<(string Ip, Aparelho Dados)> Conectados()
    {
        // Devices seen within the last six seconds count as connected; the list is sorted by
        // display name, ignoring case.
        var lim = Relogio().AddSeconds(-6);
        // Sem isso, um celular que entrou uma vez ficava na lista pra sempre
        // com o tempo parado, e o próximo aparelho no mesmo IP herdava os dados.
        Podar();
        return aparelhos.Where(kv => kv.Value.Visto >= lim)
            .OrderBy(kv => kv.Value.Nome, StringComparer.CurrentCultureIgnoreCase)
            .Select(kv => (kv.Key, kv.Value)).ToList();
    }

    /// <summary>Aparelhos ainda lembrados, não só os do momento. Pra saber se
    /// alguém passou pelo link, que a lista da janela zera após seis segundos.</summary>
    public int Guardados => aparelhos.Count;

    /// <summary>Apaga o que já não veio, e as confirmações vencidas.
    /// Sem isso o visto de cada celular nunca saía.</summary>
    private void Podar()
    {
        // Devices are aged with Relogio, so tests can move the clock; armed confirmations are
        // checked against the real UTC time.
        var lim = Relogio() - Esquecer;
        foreach (var kv in aparelhos)
            if (kv.Value.Visto < lim) aparelhos.TryRemove(kv.Key, out _);
        foreach (var kv in armado)
            if (kv.Value.ate < DateTime.UtcNow) armado.TryRemove(kv.Key, out _);
    }

    /// <summary>
    /// Records a visit from a device id, which is the id query value or the IP. Only a device not
    /// seen before triggers pruning and eviction.
    /// </summary>
    private void Visto(string id, Aparelho a)
    {
        if (!aparelhos.ContainsKey(id))
        {
            Podar();
            // Example: with 50 devices stored, a new id removes the least recently seen one (49
            // left) and is then added, so there are 50 again. The loop also stops if removal
            // fails, so it cannot spin.
            while (aparelhos.Count >= MaxAparelhos)
            {
                var velho = aparelhos.OrderBy(kv => kv.Value.Visto).FirstOrDefault();
                if (velho.Key == null || !aparelhos.TryRemove(velho.Key, out _)) break;
            }
        }
        aparelhos[id] = a;
    }

    private async Task Aceitar(TcpListener l, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient c;
            // A failed accept retries after 50 ms unless shutdown was requested or this listener
            // is no longer the current one.
            try { c = await l.AcceptTcpClientAsync(ct); }
            catch
            {
                if (ct.IsCancellationRequested || lis != l) break;
                await Task.Delay(50, CancellationToken.None);
                continue;
            }
            // Each connection is served on its own task so that a slow client does not hold up the
            // accept loop.
            _ = Task.Run(() => Atender(c));
        }
    }

    /// <summary>
    /// Serves exactly one request per connection; the client is always disposed, and any exception
    /// simply ends the connection without an answer.
    /// </summary>
    private async Task Atender(TcpClient c)
    {
        using (c)
        try
        {
            c.NoDelay = true;
            var ip = (c.Client.RemoteEndPoint as IPEndPoint)?.Address ?? IPAddress.None;
            // IPv4-mapped addresses are converted to plain IPv4, so the privacy check and the
            // per-IP error counts see the same form.
            if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
            var s = c.GetStream();
            // Five-second read and write timeouts limit how long a silent client keeps its task
            // busy.
            s.ReadTimeout = 5000; s.WriteTimeout = 5000;
            // Addresses rejected by PalcoServidor.Privado get a 403 before the request is even
            // read.
            if (!PalcoServidor.Privado(ip))
            { await MiniHttp.Responder(s, 403, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("Só na rede local."), false); return; }
            var p = await MiniHttp.Ler(s);
            if (p == null) { await MiniHttp.Responder(s, 400, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("Pedido inválido."), false); return; }
            bool head = p.Metodo == "HEAD";
            if (p.Metodo != "GET" && p.Metodo != "POST" && !head)
            { await MiniHttp.Responder(s, 405, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("Método não aceito."), head); return; }
            var (r, q) = PalcoServidor.Separar(p.Alvo);
            // HEAD is routed as GET so it gets the same status and type; the head flag is passed
            // on to Responder. A 302 carries /deck as its target.
            var (st, tipo, corpo) = Rota(head ? "GET" : p.Metodo, r, q, p.Corpo, ip.ToString(), p.Cab);
            await MiniHttp.Responder(s, st, tipo, corpo, head, st == 302 ? "/deck" : null);
        }
        catch { }
    }

    /// <summary>
    /// Builds a JSON response tuple; the overload taking an object serializes it first.
    /// </summary>
    private static (int, string, byte[]) J(int st, string json) =>
        (st, Json, Encoding.UTF8.GetBytes(json));
    private static (int, string, byte[]) J(int st, object o) =>
        J(st, JsonSerializer.Serialize(o));
    private const string Json = "application/json; charset=utf-8";

    /// <summary>Código do evento no cabeçalho (o padrão das chamadas);
    /// o '?c=' na URL fica pros botões do deck, que não armam cabeçalho.</summary>
    public const string CabCodigo = "X-Deck-Codigo";
    /// <summary>Outro nome aceito pro mesmo cabeçalho do código.</summary>
    public const string CabCodigo2 = "X-DorveFen-Codigo";

    /// <summary>
    /// Answer to /deck when a code is present but wrong, in the same three languages as its text.
    /// </summary>
    private const string SemCodigo = "<!doctype html><html lang=\"pt-BR\"><head><meta charset=\"utf-8\">"
        + "<meta name=\"viewport\" content=\"width=device-width,initial-scale=1\"><title>DorveFen · Deck</title></head>"
        + "<body style=\"margin:0;min-height:100vh;display:grid;place-items:center;background:#000;color:#ddd;"
        + "font:18px system-ui,sans-serif;text-align:center\"><div style=\"padding:24px\">"
        + "<b style=\"font-size:24px;color:#fff\">Código errado ou faltando</b>"
        + "<p>Peça ao operador o link do deck (ou leia o QR da mesa: Evento › Deck virtual).</p>"
        + "<p style=\"color:#888\">Código incorrecto o faltante: pida el enlace al operador."
        + "<br>Wrong or missing code: ask the operator for the link.</p></div></body></html>";

    /// <summary>
    /// Returns status, content type and body for one request. Any /deck path checks the rate limit
    /// first, then the API rules, then the code, and only after that reaches the route itself; all
    /// other paths may only fetch the static files.
    /// </summary>
    public (int, string, byte[]) Rota(string metodo, string rota,
        IReadOnlyDictionary<string, string> q, string corpo, string ip,
        IReadOnlyDictionary<string, string>? cab = null)
    {
        cab ??= MiniHttp.SemCab;
        // Trailing slashes are dropped, so "/" becomes "" and is redirected, and "/deck/" is
        // handled as "/deck".
        rota = rota.TrimEnd('/');
        if (rota == "") return (302, "text/plain", Array.Empty<byte>());
        if (rota == "/deck" || rota.StartsWith("/deck/"))
        {
            // The block is checked before the code, so a blocked IP gets 429 even when it sends
            // the right code.
            if (Bloqueado(ip))
                return (429, "text/plain; charset=utf-8",
                    Encoding.UTF8.GetBytes("Muitas tentativas. Espere 1 minuto."));
            bool porApi = RotasAcao.Contains(rota);
            JsonElement api = default;
            if (porApi)
            {
                if (metodo != "POST") return J(405, "{\"ok\":false,\"erro\":\"metodo\"}");
                if (!PedidoHttp.EhJson(cab.TryGetValue("Content-Type", out var ct) ? ct : null))
                    return J(415, "{\"ok\":false,\"erro\":\"tipo\"}");
                if (q.ContainsKey("c"))
                    return J(400, "{\"ok\":false,\"erro\":\"codigo_na_url\"}");
                try
                {
                    // An empty or whitespace body is read as an empty object. Clone keeps the
                    // element usable after the document is disposed.
                    using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(corpo) ? "{}" : corpo);
                    api = doc.RootElement.Clone();
                }
                catch (JsonException) { return J(400, "{\"ok\":false,\"erro\":\"corpo\"}"); }
                if (api.ValueKind != JsonValueKind.Object)
                    return J(400, "{\"ok\":false,\"erro\":\"corpo\"}");
            }
            // The code is looked for in this order: the header under either name, then field c of
            // an API body, then the c query value for routes that are not API.
            string? cod = cab.TryGetValue(CabCodigo, out var c0) ? c0
                        : cab.TryGetValue(CabCodigo2, out var c2) ? c2 : null;
            if (cod == null && porApi)
            {
                var v = Str(api, "c");
                if (v.Length > 0) cod = v;
            }
            if (cod == null && !porApi) q.TryGetValue("c", out cod);
            // The bare /deck page needs no code; any other /deck route without a code, or with a
            // wrong one, counts as an error for the IP.
            if (rota == "/deck" && cod == null)
                return (200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(Html));
            if (!CodigoConfere(cod))
            {
                Errou(ip);
                return rota == "/deck"
                    ? (403, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(SemCodigo))
                    : J(403, "{\"ok\":false,\"erro\":\"codigo\"}");
            }
            q.TryGetValue("id", out var id);
            // An id of 1 to 40 characters names the device; anything else falls back to the IP, so
            // devices behind the same IP share one identity.
            string de = (id != null && id.Length > 0 && id.Length <= 40) ? id : ip;
            switch (rota)
            {
                case "/deck/acao":
                    var dId = Str(api, "d");
                    var bId = Str(api, "b");
                    // d and b come from the JSON body. On a non-API route api stays default, Str
                    // returns "" for both, and the lookup fails with 404.
                    if (!botoes.TryGetValue(dId + "/" + bId, out var bInfo))
                        return J(404, "{\"ok\":false,\"erro\":\"botao\"}");
                    // The first press of a double-press button arms it and asks for confirmation;
                    // a second press of the same button within JanelaDuplo queues the command.
                    if (bInfo.duplo && !Confirmou(de, dId + "/" + bId))
                        return J(200, new { ok = false, confirmar = true,
                            janela = (int)JanelaDuplo.TotalMilliseconds });
                    // Pressing a plain button cancels any confirmation that device had armed.
                    if (!bInfo.duplo) armado.TryRemove(de, out _);
                    return Enfileirar(bInfo.acao, bInfo.arg, de, bId);
                case "/deck/api/acao":
                    {
                        var acao = Str(api, "acao");
                        // Only actions in the catalog from the last DefinirEstado are accepted.
                        if (!catalogo.TryGetValue(acao, out bool perigo))
                            return J(404, "{\"ok\":false,\"erro\":\"acao\"}");
                        // Confirmation counts as given for true, the number 1 or the string "1";
                        // any other value, or its absence, does not.
                        bool conf = api.TryGetProperty("confirmar", out var cnf)
                            && (cnf.ValueKind == JsonValueKind.True
                                || (cnf.ValueKind == JsonValueKind.Number && cnf.GetDouble() == 1)
                                || (cnf.ValueKind == JsonValueKind.String && cnf.GetString() == "1"));
                        if (perigo && !conf)
                            return J(200, new { ok = false, confirmar = true });
                        string argB = "null";
                        if (api.TryGetProperty("arg", out var ag)
                            && ag.ValueKind != JsonValueKind.Null)
                        {
                            argB = ag.GetRawText();
                            // The raw JSON of the argument is capped at 2000 characters.
                            if (argB.Length > 2000)
                                return J(400, "{\"ok\":false,\"erro\":\"arg\"}");
                        }
                        // The origin is the device id only when an id was sent and that device is
                        // known; otherwise it is "api:" plus at most 30 characters of the id or
                        // IP.
                        return Enfileirar(acao, argB,
                            id != null && id.Length > 0 && aparelhos.ContainsKey(de)
                                ? de : "api:" + Corta(de, 30), "");
                    }
                case "/deck/mesa":
                    q.TryGetValue("n", out var nn);
                    // The client latency is clamped to 0–99999; -1 means absent or not an integer.
                    int mns = q.TryGetValue("ms", out var mr) && int.TryParse(mr, out var mv)
                        ? Math.Clamp(mv, 0, 99999) : -1;
                    // The desk screen is recorded with the fixed deck name "operar".
                    Visto(de, new Aparelho(Relogio(), ip, Corta(nn, 40), "operar", mns));
                    var emT = Interlocked.Read(ref estadoTicks);
                    // Age of the state in milliseconds, never negative, or -1 when no state has
                    // been accepted yet.
                    long idade = emT == 0 ? -1
                        : (long)Math.Max(0, (Relogio() - new DateTime(emT, DateTimeKind.Utc))
                            .TotalMilliseconds);
                    // The reply holds the server time, the queue length, the state age, the
                    // current image versions (0 when missing) and the state without decks.
                    return J(200, "{\"ok\":true,\"agora\":" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                        + ",\"fila\":" + fila.Count
                        + ",\"idade\":" + idade
                        + ",\"img\":{\"pv\":" + ImagemSeq("pv")
                        + ",\"pg\":" + ImagemSeq("pg") + "},\"e\":" + estadoMesa + "}");
                case "/deck/estado":
                    q.TryGetValue("n", out var nm);
                    q.TryGetValue("d", out var dk);
                    int ms = q.TryGetValue("ms", out var mt) && int.TryParse(mt, out var mw)
                        ? Math.Clamp(mw, 0, 99999) : -1;
                    // The deck chosen by the phone and its name are trimmed to 40 characters
                    // before they are stored.
                    Visto(de, new Aparelho(Relogio(), ip, Corta(nm, 40), Corta(dk, 40), ms));
                    // Phones get the full state, decks included.
                    return J(200, "{\"ok\":true,\"agora\":" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                        + ",\"fila\":" + fila.Count + ",\"e\":" + estado + "}");
                case "/deck":
                    return (200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(Html));
                case "/deck/img":
                    q.TryGetValue("q", out var wh);
                    if (wh != "pv" && wh != "pg") return J(400, "{\"ok\":false,\"erro\":\"q\"}");
                    // The request is recorded before checking whether an image exists, so a first
                    // request can get 404 while its notice prompts the desk to send one.
                    PediuImagem();
                    if (!imgs.TryGetValue(wh, out var im)) return J(404, "{\"ok\":false,\"erro\":\"sem_imagem\"}");
                    return (200, "image/jpeg", im.jpg);
                case "/deck/api/acoes":
                    return J(200, "{\"ok\":true,\"acoes\":" + Catalogo() + "}");
            }
            return J(404, "{\"ok\":false,\"erro\":\"rota\"}");
        }
        // Outside /deck the path, without its leading slash, must match an Estaticos entry
        // exactly.
        string a = rota.TrimStart('/');
        if (Estaticos.Contains(a))
        {
            var arq = arquivo(a);
            if (arq != null) return (200, MiniHttp.Tipo(a), arq);
        }
        return (404, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("Não encontrado."));
    }

    /// <summary>
    /// Null becomes empty; longer strings are cut to their first n characters.
    /// </summary>
    private static string Corta(string? s, int n)
    {
        s ??= string.Empty;
        return s.Length <= n ? s : s[..n];
    }

    /// <summary>
    /// Example: the first press of "d1/b7" stores ("d1/b7", now + 3 s) and returns false; a second
    /// press of the same key within that window removes the entry and returns true. Pressing a
    /// different button first re-arms with that button.
    /// </summary>
    private bool Confirmou(string aparelho, string botao)
    {
        var agora = DateTime.UtcNow;
        if (armado.TryGetValue(aparelho, out var a) && a.botao == botao && a.ate >= agora)
        {
            armado.TryRemove(aparelho, out _);
            return true;
        }
        armado[aparelho] = (botao, agora + JanelaDuplo);
        return false;
    }

    /// <summary>
    /// The response carries the new sequence number and the queue length after enqueueing;
    /// exceptions from NovoComando subscribers are swallowed.
    /// </summary>
    private (int, string, byte[]) Enfileirar(string acao, string arg, string de, string botao)
    {
        if (fila.Count >= MaxFila)
            return J(503, "{\"ok\":false,\"erro\":\"fila\"}");
        var c = new Comando(Interlocked.Increment(ref seq), acao, arg, de, botao, DateTime.UtcNow);
        fila.Enqueue(c);
        try { NovoComando?.Invoke(); } catch { }
        return J(200, new { ok = true, seq = c.Seq, fila = fila.Count });
    }

    /// <summary>
    /// Re-parses the stored state and returns the raw acoes array, or "[]" when it is missing, is
    /// not an array or cannot be parsed.
    /// </summary>
    private string Catalogo()
    {
        try
        {
            using var doc = JsonDocument.Parse(estado);
            return doc.RootElement.TryGetProperty("acoes", out var a)
                && a.ValueKind == JsonValueKind.Array ? a.GetRawText() : "[]";
        }
        catch { return "[]"; }
    }

    /// <summary>
    /// The lengths must match before FixedTimeEquals, which requires spans of equal length; null
    /// never matches.
    /// </summary>
    private bool CodigoConfere(string? c) =>
        c != null && c.Length == Codigo.Length
        && System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(c), Encoding.ASCII.GetBytes(Codigo));

    // Vinte códigos errados de um IP dentro de um minuto bloqueiam ele até
    // esse minuto fechar.
    private bool Bloqueado(string ip) =>
        erros.TryGetValue(ip, out var e) && e.erros >= 20
        && DateTime.UtcNow - e.comeco < TimeSpan.FromMinutes(1);

    /// <summary>
    /// The first error opens a window; errors within a minute are added to it, and after more than
    /// a minute the count restarts at 1. Example: 20 errors starting at t0 block the IP until t0 +
    /// 60 s.
    /// </summary>
    private void Errou(string ip) => erros.AddOrUpdate(ip,
        _ => (1, DateTime.UtcNow),
        (_, e) => DateTime.UtcNow - e.comeco > TimeSpan.FromMinutes(1)
            ? (1, DateTime.UtcNow) : (e.erros + 1, e.comeco));
}
