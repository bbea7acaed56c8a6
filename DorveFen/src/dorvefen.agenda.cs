/*
 * Routes agenda requests, given a method, a route name and a JSON body, to one shared
 * AgendaControle that does the actual work, and returns anonymous objects for serialization. The
 * controller is wired to the deck's published state and external queue, the app log, and a gate on
 * Canal.Motor and RecursosTeste.Ligado. Every route except rede and status first checks that same
 * gate and otherwise replies with code "canal". Body fields are read leniently, so absent or
 * wrongly typed values fall back to defaults.
 */
using System.Text;
using System.Text.Json;

namespace DorveFen;

/// <summary>
/// Rotas de rede da agenda: ligar e desligar, importar e exportar o agenda.csv,
/// armar e pausar. O trabalho de fato fica com o AgendaControle.
/// </summary>
internal static class AgendaRede
{
    /// <summary>
    /// Built once, when the type is first used; all routes and AoFechar share it, so its state
    /// persists across requests until the app closes.
    /// </summary>
    static readonly AgendaControle ctl = new(
        () => Deck.EstadoPublicado,
        (acao, arg, de, ev) => Deck.EnfileirarExterno(acao, arg, de, ev),
        MainForm.Log,
        () => Canal.Motor && RecursosTeste.Ligado,
        null,
        null,
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorveFen", "agenda.csv"),
        true);

    static bool Pode => Canal.Motor && RecursosTeste.Ligado;

    static object Recusa() => new { ok = false, erro = AgendaControle.TextoCanal, codigo = "canal" };

    static object Rede(JsonElement d)
    {
        // A missing or non-boolean "on" counts as false, so a bare POST switches the agenda off.
        var on = B(d, "on") ?? false;
        if (!on) { ctl.Desligar(); return ctl.Status(); }
        var (ok, erro) = ctl.Ligar();
        // A failed Ligar still returns the current status, next to the error text.
        return ok ? ctl.Status() : new { ok = false, erro, codigo = "canal", status = ctl.Status() };
    }

    static object Entradas(JsonElement d)
    {
        if (!Pode) return Recusa();
        object? previa = null;
        var instalou = false;
        var csv = S(d, "csv");
        // With no csv text, nothing is previewed or installed, but "limpar" below is still
        // honored.
        if (csv.Length > 0)
        {
            var p = ctl.Previa(csv);
            // Installation needs both "aceitar" true and at least one valid line; with zero valid
            // lines, only the preview comes back.
            if ((B(d, "aceitar") ?? false) && p.Validas.Count > 0)
            {
                ctl.Instalar(csv, S(d, "evento"));
                instalou = true;
            }
            previa = new
            {
                separador = p.Separador, cabecalho = p.TemCabecalho,
                validas = p.Validas.Count, erros = p.Erros, avisos = p.Avisos,
                linhas = p.Linhas.Select(l => new
                {
                    n = l.Numero, texto = l.Texto, situacao = l.Situacao.ToString().ToLowerInvariant(),
                    motivo = l.Motivo, hora = l.Entrada?.HoraTexto, dias = l.Entrada is null ? null : AgCsv.DiasTexto(l.Entrada),
                    acao = l.Entrada?.AcaoId
                }).ToArray()
            };
        }
        // Runs after any install in the same request, so sending both installs and then clears.
        if (B(d, "limpar") ?? false) ctl.Limpar();
        return new { ok = true, previa, instalada = instalou, status = ctl.Status() };
    }

    static object Exportar()
    {
        if (!Pode) return Recusa();
        return new { ok = true, nome = "agenda.csv", csv = ctl.ExportarCsv() };
    }

    static object Armar(JsonElement d)
    {
        if (!Pode) return Recusa();
        var nota = ctl.Armar(B(d, "on") ?? false);
        return new { ok = true, armarRecusado = nota, status = ctl.Status() };
    }

    static object Pausa(JsonElement d)
    {
        if (!Pode) return Recusa();
        // Only one action runs, in this priority; "minutos" of 2.6 rounds to 3, and zero or
        // negative does nothing.
        if (B(d, "retomar") ?? false) ctl.Retomar();
        else if (B(d, "pular") ?? false) ctl.PularProxima();
        else if (N(d, "minutos") > 0) ctl.PausarPor(N(d, "minutos"));
        return ctl.Status();
    }

    /// <summary>Roteador das rotas da agenda.</summary>
    public static object Rota(string method, string rota, JsonElement d) => (method, rota) switch
    {
        ("POST", "agenda/rede") => Rede(d),
        ("GET" or "POST", "agenda/status") => ctl.Status(),
        ("POST", "agenda/entradas") => Entradas(d),
        ("GET" or "POST", "agenda/exportar") => Exportar(),
        ("POST", "agenda/armar") => Armar(d),
        ("POST", "agenda/pausa") => Pausa(d),
        _ => new { ok = false, erro = "rota" }
    };

    /// <summary>
    /// Non-numbers and absent keys give 0.
    /// </summary>
    static int N(JsonElement d, string k) => d.ValueKind == JsonValueKind.Object && d.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? (int)Math.Round(v.GetDouble()) : 0;
    static string S(JsonElement d, string k) => d.ValueKind == JsonValueKind.Object && d.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    /// <summary>
    /// Null means absent or non-boolean, letting each caller pick its default with ??.
    /// </summary>
    static bool? B(JsonElement d, string k) => d.ValueKind == JsonValueKind.Object && d.TryGetProperty(k, out var v)
        ? v.ValueKind == JsonValueKind.True ? true : v.ValueKind == JsonValueKind.False ? false : null : null;

    /// <summary>Encerrar o app: desliga a agenda.</summary>
    public static void AoFechar() => ctl.Desligar();
}
