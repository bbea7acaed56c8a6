/*
 * Exposes timecode control as request routes: every route works on one shared TimecodeControle,
 * built with delegates that read the deck's published state, queue external actions on the deck,
 * write to the log and report whether timecode may be used (engine channel plus test features on).
 * Rota picks a handler by method and route; N, S and B read body fields leniently, so a wrong or
 * missing field becomes a default instead of an error. Deixas runs its optional steps in a fixed
 * order (preview and install, clear, rewind, offset, arm) and always answers with the current
 * status.
 */
using System.Text.Json;
using DorveFen;

namespace DorveFen;

static class TimecodeRede
{
    /// <summary>
    /// AoFechar and all the routes use this one instance. The fourth delegate is the same gate that
    /// Dispositivos and Deixas check themselves.
    /// </summary>
    static readonly TimecodeControle ctl = new(
        () => Deck.EstadoPublicado,
        (acao, arg, de, ev) => Deck.EnfileirarExterno(acao, arg, de, ev),
        MainForm.Log,
        () => Canal.Motor && RecursosTeste.Ligado,
        new PlacaAudioWindows(), new PlacaMidiWindows());

    /// <summary>
    /// Status and device listing accept GET or POST. An unknown pair returns ok=false with erro
    /// "rota" and never throws.
    /// </summary>
    public static object? Rota(string method, string rota, JsonElement d) => (method, rota) switch
    {
        ("POST", "tc/rede") => Rede(d),
        ("GET", "tc/status") or ("POST", "tc/status") => ctl.Status(),
        ("GET", "tc/dispositivos") or ("POST", "tc/dispositivos") => Dispositivos(),
        ("POST", "tc/deixas") => Deixas(d),
        _ => new { ok = false, erro = "rota" },
    };
    /// <summary>
    /// A body that is not an object, a missing key or a non-number gives 0. Numbers are rounded, so
    /// 2.6 becomes 3.
    /// </summary>
    static int N(JsonElement d, string k) => d.ValueKind == JsonValueKind.Object && d.TryGetProperty(k, out var v)
        && v.ValueKind == JsonValueKind.Number ? (int)Math.Round(v.GetDouble()) : 0;
    static string S(JsonElement d, string k) => d.ValueKind == JsonValueKind.Object && d.TryGetProperty(k, out var v)
        && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    /// <summary>
    /// Returns null when the key is absent or not a boolean, so callers can tell "not sent" apart
    /// from false.
    /// </summary>
    static bool? B(JsonElement d, string k) => d.ValueKind == JsonValueKind.Object && d.TryGetProperty(k, out var v)
        && v.ValueKind is JsonValueKind.True or JsonValueKind.False ? v.ValueKind == JsonValueKind.True : null;

    static object Rede(JsonElement d)
    {
        // Any body without on=true, including one with no "on" at all, switches timecode off.
        if (!B(d, "on").GetValueOrDefault()) { ctl.Desligar(); return ctl.Status(); }
        var r = ctl.Ligar(new TimecodeControle.Config(S(d, "fonte"), S(d, "dispositivo"),
            N(d, "canal"), S(d, "offset")));
        // On failure the status is still included next to the error text and code.
        return r.Ok ? ctl.Status() : new { ok = false, erro = r.ErroTexto, codigo = r.Erro, status = ctl.Status() };
    }

    static object Dispositivos()
    {
        // When the gate is closed, no devices are enumerated: ok stays true, podeLigar is false
        // and both lists are empty.
        if (!(Canal.Motor && RecursosTeste.Ligado)) return new { ok = true, podeLigar = false, audio = Array.Empty<object>(), midi = Array.Empty<object>() };
        return new
        {
            ok = true, podeLigar = true,
            audio = ctl.DispositivosAudio().Select(x => new { id = x.Id, nome = x.Nome }).ToArray(),
            midi = ctl.DispositivosMidi().Select(x => new { id = x.Id, nome = x.Nome }).ToArray(),
        };
    }

    /// <summary>Taxa: 24, 25, 30 ou “30df”. Vazio ou outra coisa vira 25.</summary>
    static TcTaxa Taxa(string s) => s.Trim().ToLowerInvariant() switch
    {
        "24" => TcTaxa.F24,
        "30" => TcTaxa.F30,
        "30df" or "df" or "29.97" or "2997" => TcTaxa.F30Df,
        _ => TcTaxa.F25,
    };

    static object Deixas(JsonElement d)
    {
        // Só no canal de teste, com os recursos em teste ligados.
        if (!(Canal.Motor && RecursosTeste.Ligado))
            return new { ok = false, erro = TimecodeControle.TextoCanal, codigo = "canal" };
        object? preview = null;
        bool gravou = false;
        string csv = S(d, "csv");
        if (csv.Length > 0)
        {
            // A preview is made whenever csv is non-empty. Installation happens only with
            // aceitar=true and at least one valid line, and only the valid lines are installed.
            var imp = ctl.Previa(csv, Taxa(S(d, "taxa")));
            if (B(d, "aceitar").GetValueOrDefault() && imp.Validas.Count > 0)
            { ctl.InstalarDeixas(imp.Validas, S(d, "evento")); gravou = true; }
            preview = new
            {
                separador = imp.Separador, cabecalho = imp.TemCabecalho,
                validas = imp.Validas.Count, erros = imp.Erros, avisos = imp.Avisos,
                linhas = imp.Linhas.Select(l => new
                {
                    n = l.Numero, texto = l.Texto, situacao = l.Situacao.ToString().ToLowerInvariant(),
                    motivo = l.Motivo, tempo = l.Deixa?.Tempo.ToString(), acao = l.Deixa?.AcaoId,
                }).ToArray(),
            };
        }
        // Clearing runs after any installation in the same request.
        if (B(d, "limpar").GetValueOrDefault()) ctl.LimparDeixas();
        if (B(d, "rebobinar").GetValueOrDefault()) ctl.Rebobinar();
        // The offset is read here directly rather than through S, so a sent empty string is still
        // applied, while a missing or non-string offset leaves it unchanged.
        if (d.ValueKind == JsonValueKind.Object && d.TryGetProperty("offset", out var o) && o.ValueKind == JsonValueKind.String)
            ctl.MudarOffset(o.GetString() ?? "");
        string? armadoErro = null;
        // Arm and disarm are both forwarded only when "armar" is a boolean. A returned text is
        // reported as armarRecusado.
        if (B(d, "armar") is { } arma) armadoErro = ctl.Armar(arma);
        return new { ok = true, previa = preview, instalada = gravou, armarRecusado = armadoErro, status = ctl.Status() };
    }

    public static void AoFechar() => ctl.Desligar();
}
