/*
 * A minimal read-only HTTP server for stage monitors on phones, built directly on TcpListener.
 * Iniciar opens the port and starts a background accept loop, and each connection is handled on
 * its own task. That task rejects non-private addresses before reading anything, reads a single
 * request line and accepts only GET and HEAD. Rota then turns the path and query into a status,
 * type and body, checking the 6-digit code and a per-IP lockout, and Responder writes the reply
 * and the connection closes. Calls to the state endpoint also record devices, which Conectados
 * counts; Parar stops the loop and forgets every device.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
namespace DorveFen;

/// <summary>Palco: servidor HTTP mínimo para monitores de palco em celulares. Expõe o estado do palco atrás de um
/// código de 6 dígitos, só para a rede privada e só leitura.</summary>
public sealed class PalcoServidor : IDisposable
{
    /// <summary>
    /// Set from the constructor, then overwritten in Iniciar with the port actually bound, so
    /// asking for port 0 ends up showing the port the OS chose.
    /// </summary>
    public int Porta { get; private set; }
    public string Codigo { get; }
    public bool Ligado => lis != null;
    /// <summary>
    /// Iniciar clears this to null on success and sets it only when binding fails.
    /// </summary>
    public string Erro { get; private set; } // porta | acesso | mensagem do socket | null (motivo de não ter subido)
    /// <summary>Aparelhos que já pediram o estado do monitor, com o último instante visto e o IP.</summary>
    readonly System.Collections.Concurrent.ConcurrentDictionary<string, (DateTime seen, string ip)> aparelhos = new();
    /// <summary>
    /// Visto enforces this cap only when it admits an id it has not seen before; an id that is
    /// already present just gets its timestamp refreshed.
    /// </summary>
    public const int MaxAparelhos = 50; // acima disso o mais parado cai — nunca crescimento ilimitado de memória pública
    void Visto(string id, string ip)
    {
        if (!aparelhos.ContainsKey(id))
        {
            // aparelho ainda não visto entra aqui — antes de admitir: expirados (>60 s) saem, e se ainda sobrar o
            // teto sai o mais parado.
            var cutoff = Relogio().AddMinutes(-1);
            foreach (var kv in aparelhos)
                if (kv.Value.seen < cutoff) aparelhos.TryRemove(kv.Key, out _);
            // Example: 50 fresh entries and a new id arrive, so the least recently seen entry is
            // removed (leaving 49) before the new one is written (back to 50).
            while (aparelhos.Count >= MaxAparelhos)
            {
                var kv = aparelhos.OrderBy(kv => kv.Value.seen).FirstOrDefault();
                // Stops if the dictionary is empty or another thread removed that key first, so
                // the loop cannot keep spinning on a key it fails to remove.
                if (kv.Key == null || !aparelhos.TryRemove(kv.Key, out _)) break;
            }
        }
        aparelhos[id] = (Relogio(), ip);
    }
    /// <summary>Relógio do "aparelho visto": injetável para testar a janela de 6 s e a de 1 minuto.</summary>
    public Func<DateTime> Relogio { get; set; } = () => DateTime.UtcNow;
    /// <summary>
    /// Includes stale entries that Visto or Conectados have not removed yet.
    /// </summary>
    public int Guardados => aparelhos.Count;
    /// <summary>Conta os aparelhos vistos nos últimos 6 s e quantos deles são da própria máquina
    /// (127.0.0.1 ou ::1) — esses são o visor embutido, não um celular de verdade.</summary>
    public (int total, int embutido) Conectados()
    {
        // Entries older than 6 s are removed here, not just skipped, so calling this also lowers
        // Guardados.
        var cutoff = Relogio().AddSeconds(-6);
        int total = 0, emb = 0;
        foreach (var kv in aparelhos)
        {
            if (kv.Value.seen < cutoff) { aparelhos.TryRemove(kv.Key, out _); continue; }
            total++;
            // This is a plain string comparison; it works because Atender converts IPv4-mapped
            // addresses to IPv4 before Rota passes on ip.ToString().
            if (kv.Value.ip == "127.0.0.1" || kv.Value.ip == "::1") emb++;
        }
        return (total, emb);
    }

    /// <summary>
    /// Given one of the Estaticos names, returns that file's bytes, or null, which makes Rota
    /// answer 404.
    /// </summary>
    readonly Func<string, byte[]> arquivo;
    /// <summary>
    /// Produces the JSON text returned by /palco/estado, and is called once for each accepted
    /// request.
    /// </summary>
    readonly Func<string> estado;
    readonly IPAddress bind;
    TcpListener lis;
    CancellationTokenSource cts;

    public PalcoServidor(int porta, string codigo, Func<string, byte[]> arquivo, Func<string> estado, IPAddress? bind = null)
    {
        Porta = porta;
        // An invalid code is silently replaced with a random one, so callers must read Codigo to
        // learn the code actually in use.
        Codigo = CodigoValido(codigo) ? codigo : NovoCodigo();
        this.arquivo = arquivo;
        this.estado = estado;
        this.bind = bind ?? IPAddress.Any;
    }

    public static bool CodigoValido(string c) => c != null && c.Length == 6 && c.All(char.IsAsciiDigit);
    /// <summary>
    /// The upper bound is exclusive, so the range is 0 to 999999; "D6" pads with zeros, so 42
    /// becomes "000042".
    /// </summary>
    public static string NovoCodigo() => RandomNumberGenerator.GetInt32(0, 1000000).ToString("D6");

    public bool Iniciar()
    {
        // Calling this a second time while the server is running does nothing and reports success.
        if (lis != null) return true;
        try
        {
            var l = new TcpListener(bind, Porta);
            // Stops another socket from binding the same port, so a conflict shows up here as
            // AddressAlreadyInUse.
            l.ExclusiveAddressUse = true;
            l.Start(16);
            lis = l;
            Porta = ((IPEndPoint)l.LocalEndpoint).Port;
            Erro = null;
            cts = new CancellationTokenSource();
            _ = Task.Run(() => Aceitar(l, cts.Token));
            return true;
        }
        catch (SocketException e)
        {
            // The two common failures become the short keys "porta" and "acesso"; any other error
            // keeps the socket's own message.
            Erro = e.SocketErrorCode == SocketError.AddressAlreadyInUse ? "porta" : e.SocketErrorCode == SocketError.AccessDenied ? "acesso" : e.Message;
            lis = null;
            return false;
        }
    }

    public void Parar()
    {
        // lis is cleared before Stop, so when the pending accept fails, Aceitar sees lis != l and
        // leaves the loop instead of retrying.
        var l = lis;
        lis = null;
        try { cts?.Cancel(); } catch { }
        try { l?.Stop(); } catch { }
        aparelhos.Clear(); // ninguém conectado depois de desligar
    }

    public void Dispose() => Parar();

    async Task Aceitar(TcpListener l, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient c;
            try { c = await l.AcceptTcpClientAsync(ct); }
            catch
            {
                // The loop ends once it is cancelled or once this listener is no longer the
                // current one; any other failure counts as transient.
                if (ct.IsCancellationRequested || lis != l) break;
                await Task.Delay(50, CancellationToken.None); // falha transitória: não gira em loop seco
                continue;
            }
            // The accept loop does not wait for the request; each client is served on its own
            // task.
            _ = Task.Run(() => Atender(c));
        }
    }

    async Task Atender(TcpClient c)
    {
        using (c)
        {
            try
            {
                c.NoDelay = true;
                var ip = (c.Client.RemoteEndPoint as IPEndPoint)?.Address ?? IPAddress.None;
                // Converts dual-stack addresses of the form ::ffff:a.b.c.d to plain IPv4, so that
                // Privado and the loopback check in Conectados see the usual form.
                if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
                var s = c.GetStream();
                s.ReadTimeout = 5000; s.WriteTimeout = 5000;
                // Outside peers get a 403 before a single byte of their request is read.
                if (!Privado(ip)) { await Responder(s, 403, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("Só na rede local."), false); return; }
                var pedido = await LerPedido(s);
                // A malformed request line or a timeout closes the connection without any
                // response.
                if (pedido == null) return;
                var (metodo, alvo) = pedido.Value;
                var head = metodo == "HEAD";
                if (metodo != "GET" && !head) { await Responder(s, 405, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("Só leitura."), head); return; }
                var (rota, q) = Separar(alvo);
                var (st, tipo, corpo) = Rota(rota, q, ip.ToString());
                await Responder(s, st, tipo, corpo, head);
            }
            catch { /* peer sumiu no meio: nada a fazer */ }
        }
    }

    /// <summary>Lógica de resposta sem I/O (testável direto): bloqueio por tentativas erradas, código, páginas e api.</summary>
    public (int st, string tipo, byte[] corpo) Rota(string rota, IReadOnlyDictionary<string, string> q, string ip)
    {
        // Trimming makes "/palco/" equal to "/palco", and turns "/" into "", which redirects to
        // /palco.
        rota = rota.TrimEnd('/');
        if (rota == "") return (302, "text/plain", Array.Empty<byte>());
        if (rota == "/palco" || rota == "/palco/estado")
        {
            // The lockout is checked before the code, so a blocked IP gets 429 even when it sends
            // the correct code.
            if (Bloqueado(ip)) return (429, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("Muitas tentativas. Espere 1 minuto."));
            q.TryGetValue("c", out var c);
            if (!CodigoConfere(c))
            {
                // A missing code counts as a failed attempt, just like a wrong one.
                Errou(ip);
                if (rota == "/palco") return (403, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(SemCodigo));
                return (403, "application/json", Encoding.UTF8.GetBytes("{\"ok\":false,\"erro\":\"codigo\"}"));
            }
            if (rota == "/palco") return (200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(Html));
            // Accepts an id of 1 to 40 characters; anything else falls back to the IP, which keeps
            // keys short and groups devices that send no id by address.
            var id = q.TryGetValue("id", out var sid) && sid.Length is > 0 and <= 40 ? sid : ip; // cada aparelho se diz por id
            Visto(id, ip);
            return (200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(estado()));
        }
        var nome = rota.TrimStart('/');
        // Only these three exact names ever reach arquivo; every other path, or a null result,
        // falls through to 404.
        if (Estaticos.Contains(nome)) { var b = arquivo(nome); if (b != null) return (200, Tipo(nome), b); }
        return (404, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("Não encontrado."));
    }

    static readonly string[] Estaticos = { "css/palco.css", "js/palco-tela.js", "js/lang/palco-keys.json" };

    /// <summary>
    /// The length is checked first; FixedTimeEquals then compares the bytes in time that does not
    /// depend on where they differ.
    /// </summary>
    bool CodigoConfere(string c) => c != null && c.Length == Codigo.Length
                                    && CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(c), Encoding.ASCII.GetBytes(Codigo));
    /// <summary>
    /// Uses DateTime.UtcNow directly, not Relogio. Example: 20 failures starting at 0:00 keep the
    /// IP blocked until 1:00, because the window is measured from its first failure.
    /// </summary>
    bool Bloqueado(string ip) => erros.TryGetValue(ip, out var e) && e.n >= 20 && DateTime.UtcNow - e.at < TimeSpan.FromMinutes(1);
    void Errou(string ip)
    {
        // A failure more than 1 minute after the window began starts a new window with count 1;
        // otherwise the count goes up and the start time stays the same.
        erros.AddOrUpdate(ip, _ => (1, DateTime.UtcNow),
            (_, e) => DateTime.UtcNow - e.at > TimeSpan.FromMinutes(1) ? (1, DateTime.UtcNow) : (e.n + 1, e.at));
    }

    readonly System.Collections.Concurrent.ConcurrentDictionary<string, (int n, DateTime at)> erros = new();

    /// <summary>
    /// Served at /palco, the relative links resolve to /css/palco.css and /js/palco-tela.js, both
    /// of which are in Estaticos.
    /// </summary>
    public const string Html = @"<!doctype html><html lang=""pt-BR""><head><meta charset=""utf-8""><meta name=""viewport"" content=""width=device-width,initial-scale=1,viewport-fit=cover""><meta name=""referrer"" content=""no-referrer""><meta name=""theme-color"" content=""#000000""><title>DorveFen · Palco</title><link rel=""stylesheet"" href=""css/palco.css""></head><body class=""pl-page""><div id=""palco"" class=""pl-root"" data-auto=""1""></div><script src=""js/palco-tela.js""></script></body></html>";
    const string SemCodigo = @"<!doctype html><html lang=""pt-BR""><head><meta charset=""utf-8""><meta name=""viewport"" content=""width=device-width,initial-scale=1""><title>DorveFen · Palco</title></head><body style=""margin:0;min-height:100vh;display:grid;place-items:center;background:#000;color:#ddd;font:18px system-ui,sans-serif;text-align:center""><div style=""padding:24px""><b style=""font-size:24px;color:#fff"">Código errado ou faltando</b><p>Peça ao operador o link do monitor de palco (ou leia o QR da mesa).</p><p style=""color:#888"">Código incorrecto o faltante: pida el enlace al operador.<br>Wrong or missing code: ask the operator for the link.</p></div></body></html>";

    static async Task<(string metodo, string alvo)?> LerPedido(NetworkStream s)
    {
        // The request header is capped at 8 KB; anything beyond that is not read, and only the
        // first line is used.
        var buf = new byte[8192];
        int n = 0;
        // deadline REAL entre todas as leituras — o ReadTimeout do NetworkStream não vale para ReadAsync assíncrono
        // (peer aberto e mudo prenderia a task para sempre, um por conexão).
        using var to = new CancellationTokenSource(5000);
        while (n < buf.Length)
        {
            // The shared 5 s token limits the total time across all reads; when it expires, the
            // read throws and Atender's catch ends the connection.
            int r = await s.ReadAsync(buf.AsMemory(n), to.Token);
            if (r <= 0) break;
            n += r;
            if (Encoding.ASCII.GetString(buf, 0, n).Contains("\r\n\r\n")) break;
        }
        var first = Encoding.ASCII.GetString(buf, 0, n).Split("\r\n", 2)[0].Split(' ');
        // Example: "GET /palco?c=123456 HTTP/1.1" yields ("GET", "/palco?c=123456"); a line with
        // fewer than three parts returns null.
        if (first.Length < 3 || !first[2].StartsWith("HTTP/")) return null;
        return (first[0], first[1]);
    }

    public static (string rota, Dictionary<string, string> q) Separar(string alvo)
    {
        // Keys are case-sensitive, so "C" does not count as the code parameter; with duplicate
        // keys, the last one wins.
        var q = new Dictionary<string, string>(StringComparer.Ordinal);
        var qi = alvo.IndexOf('?');
        var rota = qi < 0 ? alvo : alvo[..qi];
        if (qi >= 0)
            foreach (var par in alvo[(qi + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var kv = par.Split('=', 2);
                // '+' becomes a space only in values; a key with no '=' is stored with an empty
                // value.
                try { q[Uri.UnescapeDataString(kv[0])] = kv.Length > 1 ? Uri.UnescapeDataString(kv[1].Replace('+', ' ')) : ""; }
                catch { /* par malformado não derruba o pedido inteiro */ }
            }
        // The path is decoded only after the split at '?', so an encoded %3F stays part of the
        // path.
        try { rota = Uri.UnescapeDataString(rota); }
        catch { /* rota malformada cai no 404, sem derrubar a conexão */ }
        return (rota, q);
    }

    static async Task Responder(NetworkStream s, int st, string tipo, byte[] corpo, bool head)
    {
        // Any status not listed here gets the reason phrase "OK".
        var reason = st switch { 200 => "OK", 302 => "Found", 403 => "Forbidden", 404 => "Not Found", 405 => "Method Not Allowed", 429 => "Too Many Requests", _ => "OK" };
        var sb = new StringBuilder();
        sb.Append("HTTP/1.1 ").Append(st).Append(' ').Append(reason).Append("\r\n");
        if (st == 302) sb.Append("Location: /palco\r\n");
        sb.Append("Content-Type: ").Append(tipo).Append("\r\n");
        // The full body length is sent even for HEAD, while the body itself is skipped further
        // down.
        sb.Append("Content-Length: ").Append(corpo.Length).Append("\r\n");
        // Connection: close matches Atender, which handles one request per connection and then
        // disposes the client.
        sb.Append("Cache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\nReferrer-Policy: no-referrer\r\nX-Frame-Options: DENY\r\nConnection: close\r\n\r\n");
        var head_b = Encoding.ASCII.GetBytes(sb.ToString());
        await s.WriteAsync(head_b);
        if (!head && corpo.Length > 0) await s.WriteAsync(corpo);
        await s.FlushAsync();
    }

    static string Tipo(string p) => Path.GetExtension(p) switch
    {
        ".css" => "text/css; charset=utf-8",
        ".js" => "text/javascript; charset=utf-8",
        ".json" => "application/json; charset=utf-8",
        _ => "application/octet-stream"
    };

    /// <summary>Rede privada/na máquina: loopback, RFC1918, link-local (169.254) e CGNAT (100.64/10).
    /// Qualquer outro endereço é recusado na porta.</summary>
    public static bool Privado(IPAddress ip)
    {
        if (IPAddress.IsLoopback(ip)) return true; // inclui ::1 e 127/8
        if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
        {
            if (ip.IsIPv4MappedToIPv6) return Privado(ip.MapToIPv4()); // ::ffff:a.b.c.d do dual-stack
            // Masking the first byte with 0xFE matches both fc and fd; for example fd12:: gives
            // 0xFD & 0xFE = 0xFC.
            return (ip.GetAddressBytes()[0] & 0xFE) == 0xFC || ip.IsIPv6LinkLocal; // ULA fc00::/7 e link-local
        }
        var b = ip.GetAddressBytes();
        // Covers 10/8, 172.16/12 (second byte 16 to 31), 192.168/16, 169.254/16 and 100.64/10
        // (second byte 64 to 127).
        return b[0] == 10
            || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
            || (b[0] == 192 && b[1] == 168)
            || (b[0] == 169 && b[1] == 254)
            || (b[0] == 100 && b[1] >= 64 && b[1] <= 127);
    }

    /// <summary>Endereços IPv4 locais e privados das interfaces ativas, para o celular da equipe alcançar.
    /// Prioridade: ethernet/wifi físicos e com gateway > os sem gateway > virtuais (Hyper-V/vEthernet/VMware/VPN).</summary>
    public static List<(string ip, string iface, bool gateway)> IpsLocais()
    {
        var achados = new List<(string ip, string iface, bool gateway, int prior)>();
        try
        {
            foreach (var ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (ni.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
                var tipo = ni.NetworkInterfaceType;
                if (tipo == System.Net.NetworkInformation.NetworkInterfaceType.Loopback || tipo == System.Net.NetworkInformation.NetworkInterfaceType.Tunnel) continue;
                var p = ni.GetIPProperties();
                bool gateway = p.GatewayAddresses.Any(g => g.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !g.Address.Equals(System.Net.IPAddress.Any));
                var nomeDesc = (ni.Description + " " + ni.Name).ToLowerInvariant();
                // Virtual interfaces are detected only by these substrings in the lower-cased
                // description and name.
                bool virtual_ = nomeDesc.Contains("virtual") || nomeDesc.Contains("vethernet") || nomeDesc.Contains("vmware") || nomeDesc.Contains("hyper-v") || nomeDesc.Contains("wsl") || nomeDesc.Contains("vpn");
                foreach (var addr in p.UnicastAddresses)
                {
                    if (addr.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork || !Privado(addr.Address) || IPAddress.IsLoopback(addr.Address)) continue;
                    var b = addr.Address.GetAddressBytes();
                    // Lower sorts first. Examples: wired Ethernet with a gateway = 0; Wi-Fi with a
                    // gateway = 1; a virtual Wi-Fi without a gateway = 10+20+1 = 31; a 169.254
                    // address adds 40.
                    int prior = (gateway ? 0 : 10) + (virtual_ ? 20 : 0) + (b[0] == 169 ? 40 : 0) + (ni.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Ethernet ? 0 : 1);
                    achados.Add((addr.Address.ToString(), ni.Name, gateway, prior));
                }
            }
        }
        catch { }
        // OrderBy is stable, so entries with equal priority stay in enumeration order.
        return achados.OrderBy(x => x.prior).Select(x => (x.ip, x.iface, x.gateway)).ToList();
    }
}
