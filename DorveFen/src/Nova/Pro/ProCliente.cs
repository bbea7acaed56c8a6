using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DorveFen.Nova.Pro;

/// <summary>
/// Cliente da API REST da linha Pro (<c>/unico/v1/</c>): cada resposta vem como
/// <c>{code, msg, data}</c> e só <c>code = 0</c> vale. Pelo UCenter, o pedido vai ao proxy com
/// os cabeçalhos ip/port/protocol do aparelho. O certificado próprio da processadora é aceito
/// só em IP local.
/// </summary>
public sealed class ProCliente : IDisposable
{
    /// <summary>Falha da API. <see cref="Code"/>: o code da resposta (&gt; 0) ou, sem resposta da
    /// API, -2 certificado/login recusados, -3 outra falha, -4 porta fechada, -6 sem resposta no
    /// prazo, -7 o outro lado não fala TLS, -8 HTTP numa porta HTTPS, -9 conexão cortada.</summary>
    public sealed class ErroApi(int code, string msg, Exception? inner = null) : Exception(msg, inner)
    {
        public int Code { get; } = code;
    }

    private static readonly Queue<string> erros = new();

    /// <summary>Os últimos erros de comando (o que a processadora respondeu), do mais antigo ao mais novo.</summary>
    public static string[] UltimosErros() { lock (erros) return erros.ToArray(); }

    private static void Anotar(string linha)
    {
        lock (erros)
        {
            erros.Enqueue($"{DateTime.Now:HH:mm:ss} {linha}");
            while (erros.Count > 30) erros.Dequeue();
        }
    }

    /// <summary>IP desta rede local (privado, loopback ou link-local): lá o certificado próprio do aparelho vale.</summary>
    public static bool IpLocal(string? host)
    {
        if (!IPAddress.TryParse(host, out var ip)) return false;
        if (IPAddress.IsLoopback(ip)) return true;
        if (ip.AddressFamily != AddressFamily.InterNetwork) return ip.IsIPv6LinkLocal || ip.IsIPv6UniqueLocal;
        var b = ip.GetAddressBytes();
        return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168) || (b[0] == 169 && b[1] == 254);
    }

    private readonly HttpClient http;
    private string? token;
    public RotaPro Rota { get; }

    public ProCliente(string host, int porta, string proto) : this(new RotaPro(proto, host, porta)) { }

    public ProCliente(RotaPro rota)
    {
        Rota = rota;
        http = new HttpClient(new HttpClientHandler
        {
            UseProxy = false,
            ServerCertificateCustomValidationCallback = (req, cert, chain, err) =>
                err == System.Net.Security.SslPolicyErrors.None || IpLocal(req.RequestUri?.Host),
        }) { Timeout = Timeout.InfiniteTimeSpan };
    }

    public Task<JsonNode?> Get(string caminho, int timeoutS) => Pedir(HttpMethod.Get, caminho, null, timeoutS);

    public Task<JsonNode?> Put(string caminho, object corpo, int timeoutS = 5) => Pedir(HttpMethod.Put, caminho, corpo, timeoutS);

    public Task<JsonNode?> Post(string caminho, object corpo, int timeoutS = 5) => Pedir(HttpMethod.Post, caminho, corpo, timeoutS);

    /// <summary>Entra com a senha do aparelho; o token vale para os pedidos seguintes. Senha
    /// recusada é o código -2.</summary>
    public async Task Entrar(string senha, int timeoutS = 5)
    {
        JsonNode? d;
        try { d = await Post("user/login", new { username = "admin", password = senha }, timeoutS); }
        catch (ErroApi e) when (e.Code > 0) { throw new ErroApi(-2, "A processadora recusou a senha: " + e.Message, e); }
        token = d?["token"]?.ToString() ?? d?["accessToken"]?.ToString();
    }

    private async Task<JsonNode?> Pedir(HttpMethod metodo, string caminho, object? corpo, int timeoutS)
    {
        using var req = new HttpRequestMessage(metodo, Rota.Base + caminho.TrimStart('/'));
        req.Headers.TryAddWithoutValidation("ClientType", "0");
        if (token != null) req.Headers.TryAddWithoutValidation("token", token);
        if (Rota.ProxyHost != null)
        {
            // O UCenter encaminha ao aparelho que estes cabeçalhos apontam.
            req.Headers.TryAddWithoutValidation("ip", Rota.Host);
            req.Headers.TryAddWithoutValidation("port", Rota.Porta.ToString());
            req.Headers.TryAddWithoutValidation("protocol", Rota.Proto);
        }
        if (corpo != null) req.Content = new StringContent(JsonSerializer.Serialize(corpo), Encoding.UTF8, "application/json");
        var oque = $"{metodo} {Rota.Endereco} {caminho}";
        using var prazo = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutS));
        string txt;
        HttpStatusCode status;
        try
        {
            using var r = await http.SendAsync(req, prazo.Token);
            status = r.StatusCode;
            txt = await r.Content.ReadAsStringAsync(prazo.Token);
        }
        catch (OperationCanceledException e) { throw Falhou(oque, -6, $"sem resposta em {timeoutS} s", e); }
        catch (HttpRequestException e) { throw Falhou(oque, Codigo(e), e.InnerException?.Message ?? e.Message, e); }
        if (status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            throw Falhou(oque, -2, $"acesso recusado (HTTP {(int)status})", null);
        if (status == HttpStatusCode.BadRequest && txt.Contains("HTTPS", StringComparison.OrdinalIgnoreCase))
            throw Falhou(oque, -8, "a porta fala HTTPS", null);
        JsonNode? j;
        try { j = JsonNode.Parse(txt); }
        catch (System.Text.Json.JsonException) { j = null; }
        if (j is not JsonObject o || o["code"] is null)
            throw Falhou(oque, -3, $"HTTP {(int)status}: resposta que não é da API", null);
        var code = int.TryParse(o["code"]!.ToString(), out var c) ? c : -3;
        if (code != 0)
        {
            var msg = o["msg"]?.ToString() ?? o["message"]?.ToString() ?? "";
            throw Falhou(oque, code, $"a processadora respondeu code {code}{(msg == "" ? "" : ": " + msg)}", null);
        }
        return o["data"];
    }

    /// <summary>O código da falha de transporte.</summary>
    private static int Codigo(HttpRequestException e)
    {
        if (e.InnerException is SocketException { SocketErrorCode: SocketError.ConnectionRefused }) return -4;
        if (e.InnerException is AuthenticationException a && (a.Message.Contains("certificate", StringComparison.OrdinalIgnoreCase) || a.InnerException is not null && a.InnerException.Message.Contains("certificate", StringComparison.OrdinalIgnoreCase)))
            return -2;
        return e.HttpRequestError switch
        {
            HttpRequestError.SecureConnectionError => -7,
            HttpRequestError.InvalidResponse => -7,
            HttpRequestError.ResponseEnded => -9,
            HttpRequestError.ConnectionError when e.InnerException is IOException => -9,
            _ => -3,
        };
    }

    private static ErroApi Falhou(string oque, int code, string msg, Exception? e)
    {
        Anotar($"{oque}: {msg} ({code})");
        return new ErroApi(code, msg, e);
    }

    public void Dispose() => http.Dispose();
}
