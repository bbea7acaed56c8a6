/*
 * Runs a small HTTP service for the audience over a raw TcpListener, with three roles: the public
 * question page, queue moderation and the Diretor view. Iniciar binds the listener and starts
 * Aceitar. Each connection goes to Atender, which turns away non-private addresses, parses the
 * request with MiniHttp and hands it to Rota. Rota is a pure routing step that checks the per-IP
 * lockout and the role's access code, records device heartbeats in vistos, and reads or changes
 * the shared PlateiaFila, raising Mudou after changes. Codes live in codigos under lkCod, and
 * TrocarCodigos replaces them and clears the heartbeats. Question submissions are throttled per IP
 * and per room by Limite.
 */
namespace DorveFen;

using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

/// <summary>Serviço da plateia (perguntas ao palco, moderação da fila,
/// Diretor), só na rede local. Cada papel tem o seu código de acesso, que
/// pode ser trocado a qualquer momento. Errar o código 20 vezes em um minuto
/// bloqueia o aparelho por 1 minuto.</summary>
public sealed class PlateiaServidor : IDisposable
{
    /// <summary>
    /// Returns the bytes of a static relative path, or null when there is none; Rota then answers
    /// 404.
    /// </summary>
    private readonly Func<string, byte[]?> arquivo;
    /// <summary>
    /// Yields a raw JSON fragment that is spliced into /diretor/estado as field "e" without
    /// re-serialization, so it must already be valid JSON.
    /// </summary>
    private readonly Func<string> diretor;
    private readonly IPAddress bind;
    /// <summary>
    /// One code per role, read and written only under lkCod.
    /// </summary>
    private readonly Dictionary<string, string> codigos = new();
    private readonly object lkCod = new();
    private readonly PlateiaFila fila;
    private TcpListener? lis;
    private CancellationTokenSource? cts;
    /// <summary>
    /// Per role, device id to its last heartbeat; the constructor creates an inner dictionary for
    /// every role in Papeis, so indexing with any other role throws.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, Aparelho>> vistos = new();
    /// <summary>Os três usos da plateia: a página do público (pergunta), a
    /// de moderar e o Diretor.</summary>
    public static readonly string[] Papeis = { "pergunta", "moderar", "diretor" };
    /// <summary>
    /// Only these relative paths are served through arquivo; any other path outside the roles gets
    /// a plain 404.
    /// </summary>
    private static readonly string[] Estaticos = { "css/plateia.css", "js/plateia-tela.js", "js/lang/plateia-keys.json" };
    /// <summary>
    /// Action routes: POST with a JSON body only.
    /// </summary>
    private static readonly string[] RotasAcao = { "/pergunta/enviar", "/moderar/acao" };
    /// <summary>
    /// Read routes: GET (or HEAD, routed as GET) only.
    /// </summary>
    private static readonly string[] RotasLeitura = { "/pergunta/info", "/moderar/fila", "/diretor/estado" };
    /// <summary>Aparelho: a última batida, o IP de onde veio e o nome do dono.</summary>
    public sealed record Aparelho(DateTime Visto, string Ip, string? Nome);
    /// <summary>
    /// Per IP: wrong-code count and the start of its current one-minute window.
    /// </summary>
    private readonly ConcurrentDictionary<string, (int N, DateTime Quando)> erros = new();
    /// <summary>
    /// Per IP: times of accepted questions still inside JanelaIp.
    /// </summary>
    private readonly ConcurrentDictionary<string, List<DateTime>> enviosIp = new();
    /// <summary>
    /// Room-wide times of accepted questions in the last hour; also the outer lock in Limite.
    /// </summary>
    private readonly List<DateTime> enviosSala = new();
    /// <summary>Relógio do serviço (testes; na vida, o da máquina).</summary>
    public Func<DateTime> Relogio { get; set; } = () => DateTime.UtcNow;
    /// <summary>Idioma da sala.</summary>
    public string Lang { get; set; } = "pt-BR";
    /// <summary>Se a plateia pode mandar perguntas agora.</summary>
    public bool PerguntaLigada { get; set; }
    /// <summary>
    /// Requested port until Iniciar succeeds, then the port actually bound, so 0 becomes a
    /// system-chosen port.
    /// </summary>
    public int Porta { get; private set; }
    public bool Ligado => lis != null;
    /// <summary>
    /// "porta" when the address is in use, "acesso" when access is denied, otherwise the exception
    /// message; cleared on a successful start.
    /// </summary>
    public string? Erro { get; private set; }
    /// <summary>A fila mudou por uma ação vinda da rede.</summary>
    public event Action? Mudou;
    /// <summary>Quem está conectado agora, por papel (batida nos últimos 40 s
    /// na pergunta, 8 s nos outros; quem some por 2 min sai da lista).</summary>
    public List<(string Ip, Aparelho A)> Conectados(string papel)
    {
        var agora = Relogio();
        // Example: at 12:00:00 a moderator seen at 11:59:55 is listed, one seen at 11:59:50 is
        // not, yet it stays stored until more than 2 minutes old.
        var limite = agora.AddSeconds(papel == "pergunta" ? -40 : -8);
        var d = vistos[papel];
        // Pruning happens on every call; removing while enumerating a ConcurrentDictionary does
        // not throw.
        foreach (var k in d) if (k.Value.Visto < Relogio().AddMinutes(-2)) d.TryRemove(k.Key, out _);
        return d.Where(kv => kv.Value.Visto >= limite).OrderBy(kv => kv.Value.Nome, StringComparer.CurrentCultureIgnoreCase)
            .Select(kv => (kv.Key, kv.Value)).ToList();
    }
    /// <summary>
    /// Only stores settings and codes; nothing listens until Iniciar.
    /// </summary>
    public PlateiaServidor(int porta, PlateiaFila fila, Func<string> diretor,
        Func<string, byte[]?> arquivo,
        string? codPergunta = null, string? codModerar = null, string? codDiretor = null,
        IPAddress? bind = null)
    {
        Porta = porta; this.fila = fila; this.diretor = diretor; this.arquivo = arquivo;
        this.bind = bind ?? IPAddress.Any;
        // Example: codPergunta "12345" has 5 digits, fails the length check for 6, so a fresh
        // random 6-digit code is used.
        codigos["pergunta"] = CodigoValido(codPergunta, 6) ? codPergunta! : NovoCodigo(6);
        codigos["moderar"] = CodigoValido(codModerar, 8) ? codModerar! : NovoCodigo(8);
        codigos["diretor"] = CodigoValido(codDiretor, 8) ? codDiretor! : NovoCodigo(8);
        foreach (var p in Papeis) vistos[p] = new();
    }
    /// <summary>6 dígitos na pergunta (alguém digita no celular), 8 nos outros.</summary>
    public static int Tamanho(string papel) => papel == "pergunta" ? 6 : 8;
    /// <summary>
    /// Example: "12a456" fails, as does a null or any length other than n.
    /// </summary>
    public static bool CodigoValido(string? c, int n) => c != null && c.Length == n
        && c.All(char.IsAsciiDigit);
    public static string NovoCodigo(int n)
    {
        var sb = new StringBuilder();
        // Each digit comes independently from the cryptographic generator; leading zeros are kept,
        // so the result is always exactly n characters.
        for (int i = 0; i < n; i++) sb.Append((char)('0' + RandomNumberGenerator.GetInt32(0, 10)));
        return sb.ToString();
    }
    public string Codigo(string papel)
    {
        // The lock keeps a reader from seeing a code mid-replacement by TrocarCodigos.
        lock (lkCod) return codigos[papel];
    }
    /// <summary>Código novo em cada papel (as páginas já abertas caem e voltam
    /// lendo o QR de novo).</summary>
    public void TrocarCodigos()
    {
        lock (lkCod)
            foreach (var p in Papeis)
            {
                string c;
                // Redraws until the new code differs from the role's previous one.
                do { c = NovoCodigo(Tamanho(p)); } while (c == codigos[p]);
                codigos[p] = c;
            }
        // Devices only reappear once they call again with a valid new code.
        foreach (var d in vistos.Values) d.Clear();
    }
    public bool Iniciar()
    {
        // A second call while running returns true without opening another listener.
        if (lis != null) return true;
        try
        {
            var l = new TcpListener(bind, Porta);
            l.ExclusiveAddressUse = true; // dois servidores não dividem a porta
            l.Start(32);
            lis = l;
            // Read after Start so a requested port 0 resolves to the real one.
            Porta = ((IPEndPoint)l.LocalEndpoint).Port;
            Erro = null;
            cts = new CancellationTokenSource();
            // The accept loop runs in the background with this start's token.
            _ = Task.Run(() => Aceitar(l, cts.Token));
            return true;
        }
        catch (SocketException e)
        {
            Erro = e.SocketErrorCode == SocketError.AddressAlreadyInUse ? "porta"
                 : e.SocketErrorCode == SocketError.AccessDenied ? "acesso" : e.Message;
            // Leaves Ligado false after a failed start.
            lis = null;
            return false;
        }
    }
    public void Parar()
    {
        var l = lis;
        // Cleared before stopping so Aceitar, seeing lis != l after its accept fails, exits
        // instead of retrying.
        lis = null;
        // Failures are ignored so Parar can run on a stopped or half-started service, including
        // through Dispose.
        try { cts?.Cancel(); } catch { }
        try { l?.Stop(); } catch { }
        foreach (var d in vistos.Values) d.Clear();
    }
    public void Dispose() => Parar();
    /// <summary>Registra a batida de um aparelho; com a lista cheia (500 na
    /// pergunta, 50 nos outros), sai o mais antigo.</summary>
    void Visto(string papel, string id, string ip, string? nome)
    {
        var d = vistos[papel];
        var max = papel == "pergunta" ? 500 : 50;
        // Eviction only for a new id on a full list; a known id is just refreshed. Example: a 51st
        // moderator device drops the one with the oldest Visto.
        if (!d.ContainsKey(id) && d.Count >= max)
        {
            var velho = d.OrderBy(kv => kv.Value.Visto).FirstOrDefault();
            if (velho.Key != null) d.TryRemove(velho.Key, out _);
        }
        // Replaces IP and name with the latest values as well as the time.
        d[id] = new Aparelho(Relogio(), ip, nome);
    }
    // ---- conexão ----

    async Task Aceitar(TcpListener l, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient c;
            try { c = await l.AcceptTcpClientAsync(ct); }
            catch { if (ct.IsCancellationRequested || lis != l) return; await Task.Delay(50); continue; }
            // Each client gets its own task so a slow one does not hold up accepting.
            _ = Task.Run(() => Atender(c));
        }
    }
    /// <summary>Atende a conexão com o MiniHttp; só aceita a rede privada.</summary>
    async Task Atender(TcpClient c)
    {
        // The client is disposed after the single response written below.
        using (c)
            try
            {
                c.NoDelay = true;
                var remoto = c.Client.RemoteEndPoint as IPEndPoint;
                var ip = remoto?.Address ?? IPAddress.None;
                // Normalizing IPv4-mapped addresses makes the privacy check, lockout and rate
                // limits see one address per IPv4 client.
                if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
                var stream = c.GetStream();
                // Bounds how long a stalled client can hold its task.
                stream.ReadTimeout = 5000; stream.WriteTimeout = 5000;
                // Addresses rejected by PalcoServidor.Privado get 403 before any request bytes are
                // read.
                if (!PalcoServidor.Privado(ip))
                { await MiniHttp.Responder(stream, 403, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("Só na rede local."), false, null); return; }
                // 8192 is passed to MiniHttp.Ler as its limit; a null result is answered as a bad
                // request.
                var ped = await MiniHttp.Ler(stream, 8192);
                if (ped is null)
                { await MiniHttp.Responder(stream, 400, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("Pedido inválido."), false, null); return; }
                var head = ped.Metodo == "HEAD";
                if (ped.Metodo != "GET" && ped.Metodo != "POST" && !head)
                { await MiniHttp.Responder(stream, 405, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("Método não aceito."), head, null); return; }
                var (rota, q) = PalcoServidor.Separar(ped.Alvo);
                // HEAD is routed exactly as GET; the head flag goes to Responder instead.
                var (st, tipo, corpo) = Rota(head ? "GET" : ped.Metodo, rota, q, ped.Corpo, ip.ToString(), ped.Cab);
                // The "/pergunta" location is sent only with 302, which Rota returns for the root
                // path.
                await MiniHttp.Responder(stream, st, tipo, corpo, head, st == 302 ? "/pergunta" : null);
            }
            catch { /* navegador que corta é de rotina */ }
    }
    /// <summary>
    /// J serializes an object; Jr sends JSON already built as a string.
    /// </summary>
    static (int, string, byte[]) J(int st, object o) => (st, Json, Encoding.UTF8.GetBytes(JsonSerializer.Serialize(o)));
    static (int, string, byte[]) Jr(int st, string json) => (st, Json, Encoding.UTF8.GetBytes(json));
    const string Json = "application/json; charset=utf-8";
    /// <summary>Cabeçalho do código de acesso.</summary>
    public const string CabCodigo = "X-DorveFen-Codigo";
    /// <summary>
    /// HTML shown when a page request carries a wrong code.
    /// </summary>
    const string SemCodigo = "<!doctype html><html lang=\"pt-BR\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\"><title>DorveFen</title></head><body style=\"margin:0;min-height:100vh;display:grid;place-items:center;background:#121214;color:#ddd;font:18px system-ui,sans-serif;text-align:center\"><div style=\"padding:24px\"><b style=\"font-size:24px;color:#fff\">Código errado ou trocado</b><p>Leia o QR de novo ou peça o link novo ao operador.</p><p style=\"color:#888\">Código incorrecto o cambiado: lea el QR de nuevo.<br>Wrong or changed code: scan the QR code again.</p></div></body></html>";
    /// <summary>A página do papel: o mesmo shell para todos, o JS descobre o estado.</summary>
    public static string Pagina(string papel) =>
        "<!doctype html><html lang=\"pt-BR\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1,viewport-fit=cover\"><meta name=\"referrer\" content=\"no-referrer\"><meta name=\"theme-color\" content=\"#121214\"><title>DorveFen</title><link rel=\"stylesheet\" href=\"css/plateia.css\"></head><body class=\"pt-page\"><div id=\"pt\" class=\"pt-root\" data-papel=\"" + papel + "\"></div><script src=\"js/plateia-tela.js\"></script></body></html>";
    /// <summary>Roteamento puro (testável sem rede): método + caminho + query
    /// → (status, tipo, corpo). Os POST carregam o código no cabeçalho ou no
    /// corpo JSON (campo "c").</summary>
    public (int, string, byte[]) Rota(string metodo, string rota, IReadOnlyDictionary<string, string> q, string corpo, string ip,
        IReadOnlyDictionary<string, string>? cab = null)
    {
        cab ??= MiniHttp.SemCab;
        // Trailing slashes are trimmed, so "/pergunta/" equals "/pergunta" and "/" becomes "" and
        // redirects.
        rota = rota.TrimEnd('/');
        if (rota == "") return (302, "text/plain", Array.Empty<byte>());
        // Matches "/role" exactly or "/role/..." only, so "/perguntas" matches no role.
        var papel = Papeis.FirstOrDefault(p => rota == "/" + p || rota.StartsWith("/" + p + "/"));
        if (papel != null)
        {
            // Lockout applies to role routes only; static files are still served.
            if (Bloqueado(ip)) return (429, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("Muitas tentativas. Espere 1 minuto."));
            // GET da página: sempre o shell — o JS descobre o estado.
            var pagina = rota == "/" + papel;
            bool acao = RotasAcao.Contains(rota);
            // Paths under a role but outside the three lists get a JSON 404.
            if (!pagina && !acao && !RotasLeitura.Contains(rota)) return J(404, new { ok = false, erro = "rota" });
            JsonElement o = default;
            if (acao)
            {
                if (metodo != "POST") return J(405, new { ok = false, erro = "metodo" });
                if (!PedidoHttp.EhJson(cab.TryGetValue("Content-Type", out var tp) ? tp : null))
                    return J(415, new { ok = false, erro = "tipo" });
                // Actions reject a code in the query string.
                if (q.ContainsKey("c")) return J(400, new { ok = false, erro = "codigo_na_url" });
                try
                {
                    // An empty body is read as "{}"; Clone keeps the element valid after the
                    // document is disposed.
                    using var d = JsonDocument.Parse(string.IsNullOrWhiteSpace(corpo) ? "{}" : corpo);
                    o = d.RootElement.Clone();
                }
                catch (JsonException) { return J(400, new { ok = false, erro = "corpo" }); }
                if (o.ValueKind != JsonValueKind.Object) return J(400, new { ok = false, erro = "corpo" });
            }
            else if (metodo != "GET") return J(405, new { ok = false, erro = "metodo" });
            // Code sources in order: header, then the JSON field "c" for actions (empty string
            // ignored), then query "c" for pages only.
            var enviado = cab.TryGetValue(CabCodigo, out var cabCod) ? cabCod : null;
            if (enviado == null && acao)
            {
                var cb = Str(o, "c");
                if (cb.Length > 0) enviado = cb;
            }
            if (enviado == null && pagina && q.TryGetValue("c", out var e)) enviado = e;
            // A page request with no code gets the shell with 200 and counts no error.
            if (pagina && enviado == null) return (200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(Pagina(papel)));
            // A wrong or missing code counts toward the lockout; API routes get JSON 403, pages
            // get HTML.
            if (!Confere(papel, enviado))
            {
                Errou(ip);
                if (!pagina) return J(403, new { ok = false, erro = "codigo" });
                return (403, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(SemCodigo));
            }
            if (pagina) return (200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(Pagina(papel)));
            q.TryGetValue("id", out var id);
            q.TryGetValue("n", out var nome);
            // Example: an id of 1 to 40 characters is used as the device key; a longer or empty
            // one falls back to the IP.
            var aparelho = id is { Length: > 0 and <= 40 } ? id : ip;
            var aparelhoNorm = PlateiaFila.Limpar(nome, PlateiaFila.MaxNome);
            // Server time in Unix milliseconds, sent to clients as "agora".
            long agora = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            switch (rota)
            {
                case "/pergunta/info":
                    Visto("pergunta", aparelho, ip, aparelhoNorm);
                    return J(200, new { ok = true, aberta = PerguntaLigada, titulo = fila.Titulo,
                        lang = Lang, max = PlateiaFila.MaxTexto });
                case "/pergunta/enviar":
                    // When open, break falls through to the submission code below the switch.
                    if (!PerguntaLigada) return J(410, new { ok = false, erro = "fechada" });
                    break;
                case "/moderar/fila":
                    Visto("moderar", aparelho, ip, aparelhoNorm);
                    return J(200, new { ok = true, agora, aberta = fila.Aberta, titulo = fila.Titulo,
                        moderacao = fila.Moderacao, lang = Lang, versao = fila.Versao,
                        perguntas = fila.Json(true) });
                case "/moderar/acao":
                    var pid = Str(o, "id");
                    var st = Str(o, "status");
                    // The status is checked before the lookup; an unknown question id gives 404.
                    if (!PlateiaFila.EstadoValido(st)) return J(400, new { ok = false, erro = "status" });
                    string? texto = o.TryGetProperty("texto", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString() : null;
                    if (fila.Achar(pid) == null) return J(404, new { ok = false, erro = "pergunta" });
                    // Recorded as "moderador", plus " · " and the cleaned name when one was sent.
                    fila.Mudar(pid, st, texto, "moderador" + (aparelhoNorm.Length > 0 ? " · " + aparelhoNorm : ""));
                    Avisar();
                    return J(200, new { ok = true });
                case "/diretor/estado":
                    Visto("diretor", aparelho, ip, aparelhoNorm);
                    // Built by hand so the diretor() fragment is inserted as raw JSON.
                    return Jr(200, "{\"ok\":true,\"agora\":" + agora +
                        ",\"lang\":" + JsonSerializer.Serialize(Lang) +
                        ",\"fila\":" + JsonSerializer.Serialize(fila.Contagem()) +
                        ",\"perguntas\":" + JsonSerializer.Serialize(fila.Json(false)) +
                        ",\"e\":" + diretor() + "}");
                default:
                    return J(404, new { ok = false, erro = "rota" });
            }
            // Text is cleaned and cut to MaxTexto; under 2 characters is rejected before Limite,
            // so rejected text uses no quota.
            var textoPergunta = PlateiaFila.Limpar(Str(o, "texto"), PlateiaFila.MaxTexto);
            if (textoPergunta.Length < 2) return J(400, new { ok = false, erro = "vazia" });
            var lim = Limite(ip);
            // espera is the seconds from Limite until a send is allowed again.
            if (lim > 0) return J(429, new { ok = false, erro = "limite", espera = lim });
            var pg = fila.Adicionar(textoPergunta, Str(o, "nome"), "rede", null, false, null, 0);
            // A null from Adicionar is answered as a full queue, 503.
            if (pg == null) return J(503, new { ok = false, erro = "cheia" });
            Avisar();
            return J(200, new { ok = true, id = pg.Id });
        }
        var f = rota.TrimStart('/');
        if (Estaticos.Contains(f))
        {
            var bytes = arquivo(f);
            if (bytes != null) return (200, MiniHttp.Tipo(f), bytes);
        }
        return (404, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("Não encontrado."));
    }
    /// <summary>
    /// Subscriber exceptions are swallowed so an applied change still returns success.
    /// </summary>
    void Avisar() { try { Mudou?.Invoke(); } catch { } }
    /// <summary>Envios por aparelho: 5 a cada 10 minutos por IP e 600 por
    /// hora na sala inteira. 0 = aceita; senão, os segundos até poder mandar
    /// de novo.</summary>
    public const int EnviosPorIp = 5;
    public static readonly TimeSpan JanelaIp = TimeSpan.FromMinutes(10);
    public const int EnviosPorHora = 600;
    /// <summary>
    /// Records a send only when both limits allow it, so refused attempts never count.
    /// </summary>
    int Limite(string ip)
    {
        var agora = Relogio();
        lock (enviosSala) // as conexões são atendidas em paralelo
        {
            // Drops room entries older than one hour.
            enviosSala.RemoveAll(x => x < agora.AddHours(-1));
            var lIp = enviosIp.GetOrAdd(ip, _ => new List<DateTime>());
            lock (lIp)
            {
                lIp.RemoveAll(x => x < agora - JanelaIp);
                if (lIp.Count >= EnviosPorIp)
                    return Math.Max(1, (int)Math.Ceiling((lIp[0] + JanelaIp - agora).TotalSeconds));
                // The room limit is checked only after the IP limit passes.
                if (enviosSala.Count >= EnviosPorHora)
                    return Math.Max(1, (int)Math.Ceiling((enviosSala[0].AddHours(1) - agora).TotalSeconds));
                lIp.Add(agora);
                enviosSala.Add(agora);
            }
            // With over 2000 IPs tracked, drops those that are empty or whose last send is older
            // than JanelaIp.
            if (enviosIp.Count > 2000)
                foreach (var kv in enviosIp)
                    lock (kv.Value)
                        if (kv.Value.Count == 0 || kv.Value[^1] < agora - JanelaIp)
                            enviosIp.TryRemove(kv.Key, out _);
        }
        return 0;
    }
    /// <summary>
    /// Returns "" when o is not an object or the key is missing or not a string.
    /// </summary>
    static string Str(JsonElement o, string k) =>
        o.ValueKind == JsonValueKind.Object && o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    /// <summary>Compara o código em tempo constante.</summary>
    bool Confere(string papel, string? c)
    {
        // Null or length mismatch fails at once; equal lengths are compared with FixedTimeEquals
        // on the ASCII bytes.
        var a = Codigo(papel);
        return c != null && c.Length == a.Length
            && CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(c), Encoding.ASCII.GetBytes(a));
    }
    /// <summary>
    /// Blocked while 20 or more errors lie within one minute of the first error of the window.
    /// </summary>
    bool Bloqueado(string ip) =>
        erros.TryGetValue(ip, out var e) && e.N >= 20 && DateTime.UtcNow - e.Quando < TimeSpan.FromMinutes(1);
    /// <summary>
    /// Example: the first error at 0 s opens a window; the 20th at 50 s blocks until 60 s; an error
    /// after 60 s restarts the count at 1.
    /// </summary>
    void Errou(string ip) => erros.AddOrUpdate(ip, _ => (1, DateTime.UtcNow),
        (_, e) => DateTime.UtcNow - e.Quando > TimeSpan.FromMinutes(1) ? (1, DateTime.UtcNow) : (e.N + 1, e.Quando));
}
