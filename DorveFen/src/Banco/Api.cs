using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace DorveFen.Banco;

/// <summary>
/// O cliente do servidor do banco (<see cref="Config.Servidor"/>), com a licença como Bearer.
/// Falha de rede lança (HttpRequestException), tempo esgotado vira TimeoutException e o cancelamento passa;
/// uma resposta de erro, mesmo em HTML, volta como <see cref="Resposta"/> com o código.
/// </summary>
public static class Api
{
    static readonly TimeSpan Prazo = TimeSpan.FromSeconds(30);
    static readonly HttpClient Http = new() { Timeout = System.Threading.Timeout.InfiniteTimeSpan };

    /// <summary>A resposta crua: o código HTTP e o corpo, se for JSON (senão, indefinido).</summary>
    public sealed record Resposta(int Codigo, JsonElement Json)
    {
        public bool Ok => Codigo is >= 200 and < 300;
        public string? Erro => Texto("erro");
        /// <summary>Só um true de JSON conta.</summary>
        public bool Bool(string k) => Json.ValueKind == JsonValueKind.Object && Json.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.True;
        public string? Texto(string k) => Json.ValueKind == JsonValueKind.Object && Json.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    }

    public static Task<Resposta> Get(string rota, CancellationToken ct = default) => Enviar(HttpMethod.Get, rota, null, ct);

    public static Task<Resposta> Post(string rota, object corpo, CancellationToken ct = default) => Enviar(HttpMethod.Post, rota, corpo, ct);

    static async Task<Resposta> Enviar(HttpMethod metodo, string rota, object? corpo, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(metodo, Config.Servidor().TrimEnd('/') + rota);
        if (Config.Token() is { } token) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        req.Headers.UserAgent.TryParseAdd("DorveFen/" + Config.Versao);
        if (corpo != null) req.Content = new StringContent(JsonSerializer.Serialize(corpo), Encoding.UTF8, "application/json");
        using var prazo = CancellationTokenSource.CreateLinkedTokenSource(ct);
        prazo.CancelAfter(Prazo);
        try
        {
            using var r = await Http.SendAsync(req, prazo.Token).ConfigureAwait(false);
            var texto = await r.Content.ReadAsStringAsync(prazo.Token).ConfigureAwait(false);
            JsonElement j = default;
            try
            {
                if (texto.Length > 0) { using var doc = JsonDocument.Parse(texto); j = doc.RootElement.Clone(); }
            }
            catch (JsonException) { }   // página de erro do proxy etc.: fica só o código
            return new Resposta((int)r.StatusCode, j);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new TimeoutException("o servidor do banco não respondeu em " + Prazo.TotalSeconds + " s");
        }
    }

    /// <summary>Avisa o servidor de um evento (termo aceito, vídeo baixado, conferido...). Não espera e nunca lança.</summary>
    public static void Registrar(string id, string evento, string? detalhe = null)
    {
        _ = Task.Run(async () =>
        {
            try { await Post("/api/banco/registrar", new { id, evento, detalhe }).ConfigureAwait(false); }
            catch (Exception e) { Config.Log("banco: registrar " + evento + ": " + e.Message); }
        });
    }
}
