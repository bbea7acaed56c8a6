/*
 * Wraps one HttpClient that POSTs JSON bodies to routes under a base URL and returns every outcome
 * as a Resp record instead of throwing. Post serializes the body object, parses the reply as JSON
 * when it fits the size limit, and uses ErroDe to turn the HTTP status and an optional "erro"
 * string into a short error code. Abrir, Fila, Status, Adicionar and Fechar only build the body
 * and pick the route. Any exception, including a timeout, becomes status 0 with "sem_conexao".
 */
namespace DorveFen;

using System.Net.Http;
using System.Text;
using System.Text.Json;

/// <summary>Cliente HTTP da Plateia.</summary>
public sealed class PlateiaApi
{
    private readonly HttpClient http;
    private readonly string baseUrl;
    public PlateiaApi(string baseUrl, HttpMessageHandler? handler = null, TimeSpan? timeout = null)
    {
        // Trailing slashes are trimmed because every route starts with "/", so baseUrl + rota has
        // a single slash.
        this.baseUrl = baseUrl.TrimEnd('/');
        http = handler == null ? new HttpClient() : new HttpClient(handler);
        // Defaults to 10 s; a timeout throws inside Post and comes back as status 0.
        http.Timeout = timeout ?? TimeSpan.FromSeconds(10);
    }

    /// <summary>Código estável pro operador. 401 é chave errada; 400 carrega o motivo do servidor.</summary>
    public static string ErroDe(int st, JsonElement corpo)
    {
        // The server's own reason is used only when the body is an object with a string "erro";
        // otherwise it is null and the fixed codes apply.
        var m = corpo.ValueKind == JsonValueKind.Object && corpo.TryGetProperty("erro", out var e)
            && e.ValueKind == JsonValueKind.String ? e.GetString() : null;
        // The server reason is used for 400, 403 and unlisted codes; 401, 404, 410, 429 and 5xx
        // always map to fixed codes. For example, 418 with no "erro" gives "http_418".
        return st switch
        {
            0 => "sem_conexao",
            400 => string.IsNullOrEmpty(m) ? "invalido" : m,
            401 => "token",
            403 => string.IsNullOrEmpty(m) ? "proibido" : m,
            404 => "sala",
            410 => "fechada",
            429 => "limite",
            _ when st >= 500 => "servidor",
            _ => string.IsNullOrEmpty(m) ? "http_" + st : m,
        };
    }

    public async Task<Resp> Post(string rota, object corpo)
    {
        // The outer catch turns any failure (DNS, refused connection, timeout, serialization) into
        // status 0.
        try
        {
            using var conteudo = new StringContent(JsonSerializer.Serialize(corpo), Encoding.UTF8, "application/json");
            using var r = await http.PostAsync(baseUrl + rota, conteudo).ConfigureAwait(false);
            // A default JsonElement has ValueKind Undefined, and it stays that way when the body
            // is empty, too large or not JSON.
            JsonElement j = default;
            try
            {
                var texto = await r.Content.ReadAsStringAsync().ConfigureAwait(false);
                // Bodies of 2,000,000 characters or more are left unparsed.
                if (texto.Length > 0 && texto.Length < 2_000_000)
                {
                    using var doc = JsonDocument.Parse(texto);
                    // Clone is required because doc is disposed at the end of this block, and
                    // RootElement would otherwise point at released memory.
                    j = doc.RootElement.Clone();
                }
            }
            catch (JsonException) { }
            var b = (int)r.StatusCode;
            // Corpo de sucesso que não é objeto vira erro do servidor.
            if (b == 200 && j.ValueKind != JsonValueKind.Object)
                return new Resp(502, j, "servidor");
            // Only 200 counts as success, so a 204 reply gets the error "http_204".
            return new Resp(b, j, b == 200 ? null : ErroDe(b, j));
        }
        catch (Exception) { return new Resp(0, default, "sem_conexao"); }
    }

    public Task<Resp> Abrir(string licenca, string mid, string titulo, bool moderacao)
        => Post("/api/plateia/abrir", new { licenca, mid, titulo = titulo ?? "", moderacao });
    /// <summary>
    /// desde is sent only when it is positive; null or 0 leaves the field out of the body.
    /// </summary>
    public Task<Resp> Fila(string codigo, string token, long? desde)
        => desde is > 0 ? Post("/api/plateia/fila", new { codigo, token, desde = desde.Value })
                        : Post("/api/plateia/fila", new { codigo, token });
    /// <summary>
    /// A null texto leaves the field out of the body, while an empty string is sent as is.
    /// </summary>
    public Task<Resp> Status(string codigo, string token, string id, string status, string? texto)
        => texto == null ? Post("/api/plateia/status", new { codigo, token, id, status })
                         : Post("/api/plateia/status", new { codigo, token, id, status, texto });
    public Task<Resp> Adicionar(string codigo, string token, string texto, string nome)
        => Post("/api/plateia/adicionar", new { codigo, token, texto, nome = nome ?? "" });
    public Task<Resp> Fechar(string codigo, string token)
        => Post("/api/plateia/fechar", new { codigo, token });

    /// <summary>Resposta crua do servidor. Nunca assume o formato do corpo.</summary>
    public sealed record Resp(int Status, JsonElement Corpo, string? Erro)
    {
        public bool Ok => Status == 200;
        /// <summary>
        /// S returns null when the body is not an object or the key is missing or not a string.
        /// </summary>
        public string? S(string k) => Corpo.ValueKind == JsonValueKind.Object
            && Corpo.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        /// <summary>
        /// N returns 0 when the key is missing, is not a number, or does not fit in an Int64, for
        /// example 1.5.
        /// </summary>
        public long N(string k) => Corpo.ValueKind == JsonValueKind.Object
            && Corpo.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) ? n : 0;
    }
}
