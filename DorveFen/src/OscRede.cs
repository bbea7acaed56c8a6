/*
 * Maps HTTP method and route pairs onto the OSC receiver through one static OscControle, gated by
 * Canal.Motor and RecursosTeste.Ligado. The helpers N, S and B pull typed fields from the JSON
 * body and yield 0, "" or false when the body is not an object or the field has another kind. Rede
 * switches the receiver on or off, and Redes replaces the list of allowed networks. Status builds
 * an anonymous object ready for serialization. Teste translates an address against the current
 * catalog and enqueues it only when asked. AoFechar stops the receiver.
 */
using System.Text.Json;

namespace DorveFen;

/// <summary>
/// As rotas HTTP que dizem respeito ao receptor OSC:
/// ligar/desligar e as redes por onde ele aceita pacote.
/// </summary>
internal static class OscRede
{
    /// <summary>
    /// Shared by every route; podeLigar is evaluated on each Ligar call, and actions from the
    /// receiver reach Deck.EnfileirarExterno with an empty last argument.
    /// </summary>
    static readonly OscControle ctl = new(() => Deck.EstadoPublicado, (acao, arg, de) => Deck.EnfileirarExterno(acao, arg, de, ""), m => MainForm.Log(m), podeLigar: () => Canal.Motor && RecursosTeste.Ligado);

    /// <summary>
    /// Status answers both GET and POST; any other pair gets ok=false with erro "rota".
    /// </summary>
    public static object? Rota(string method, string rota, JsonElement d) => method switch
    {
        "POST" when rota == "osc/rede" => Rede(d),
        "POST" when rota == "osc/redes" => Redes(d),
        "GET" when rota == "osc/status" => Status(),
        "POST" when rota == "osc/status" => Status(),
        "POST" when rota == "osc/teste" => Teste(d),
        _ => new { ok = false, erro = "rota" },
    };

    /// <summary>
    /// Numbers are rounded, so 8000.6 gives 8001; a port sent as a string gives 0, which Ligar then
    /// turns into the default port.
    /// </summary>
    static int N(JsonElement d, string k) => d.ValueKind == JsonValueKind.Object && d.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? (int)Math.Round(v.GetDouble()) : 0;
    static string S(JsonElement d, string k) => d.ValueKind == JsonValueKind.Object && d.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    /// <summary>
    /// Only a JSON true counts; the string "true" or the number 1 read as false.
    /// </summary>
    static bool B(JsonElement d, string k) => d.ValueKind == JsonValueKind.Object && d.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.True;

    static object Redes(JsonElement d)
    {
        // This uses the same gate as Ligar; a refusal leaves the allowed networks unchanged.
        if (!Canal.Motor || !RecursosTeste.Ligado) return new { ok = false, canal = true, erro = OscControle.TextoCanal };
        var liberadas = new List<string>();
        // Non-string or empty entries are skipped; without a "liberadas" array, an empty list is
        // passed on.
        if (d.ValueKind == JsonValueKind.Object && d.TryGetProperty("liberadas", out var l) && l.ValueKind == JsonValueKind.Array)
            foreach (var x in l.EnumerateArray())
                if (x.ValueKind == JsonValueKind.String) { var s = x.GetString(); if (!string.IsNullOrEmpty(s)) liberadas.Add(s); }
        OrigemRede.DefinirLiberadas(liberadas);
        return Status();
    }

    static object Rede(JsonElement d)
    {
        // A missing or false "on" switches the receiver off; a missing "porta" reads as 0 and
        // becomes the default port.
        var s = B(d, "on") ? ctl.Ligar(N(d, "porta")) : ctl.Desligar();
        var v = Status();
        // On error the reply has ok=false with the error text and PortaErro, with the full status
        // nested inside. Otherwise the reply is the status itself.
        return s.Erro != null ? new { ok = false, erro = s.ErroTexto, porta = s.PortaErro, status = (object?)v } : (object?)v;
    }

    static object Status()
    {
        // The snapshot and the server are read under separate locks, so a concurrent Ligar or
        // Desligar can fall between them.
        var sit = ctl.Ler();
        var srv = ctl.Servidor;
        var ips = PalcoServidor.IpsLocais();
        var cat = Osc.CatalogoDoEstado(Deck.EstadoPublicado);
        return new
        {
            ok = true, on = sit.Escutando, escutando = sit.Escutando,
            porta = sit.Porta, portaConfigurada = sit.PortaConfigurada,
            erro = sit.Erro, erroTexto = sit.ErroTexto,
            botoes = sit.Erro == null ? Array.Empty<string>() : new[] { "trocarPorta", "tentarDeNovo" },
            podeLigar = Canal.Motor && RecursosTeste.Ligado,
            padrao = Osc.PortaPadrao, prefixo = Osc.Prefixo,
            semSenha = true, soRedeLocal = true,
            ips = ips.Select(i => new { ip = i.Item1, placa = i.Item2, gateway = i.Item3 }).ToArray(),
            redes = OrigemRede.Descrever(null).Select(r => new { id = r.Id, chave = r.Chave, nome = r.Nome, ip = r.Ip, subRede = r.SubRede, prefixo = r.Prefixo, @virtual = r.Virtual, grande = r.Grande, aviso = r.Aviso, aceita = r.Aceita, liberada = r.Liberada, soDaMaquina = r.SoDaMaquina,
                motivos = r.Motivos }).ToArray(),
            urls = ips.Select(i => $"{i.Item1}:{sit.Porta}").ToArray(),
            acoes = cat.Count,
            contas = new { recebidos = srv?.Recebidos ?? 0, aceitos = srv?.Aceitos ?? 0, recusados = srv?.Recusados ?? 0 },
            diario = (srv?.Diario ?? Array.Empty<OscServidor.Linha>()).OrderByDescending(l => l.Quando)
                .Select(l => new { ms = new DateTimeOffset(l.Quando, TimeSpan.Zero).ToUnixTimeMilliseconds(), de = l.De, endereco = l.Endereco, acao = l.Acao, motivo = l.Motivo }).ToArray(),
        };
    }

    // O que esse endereço vira no disparo real — só manda de verdade quando pedem `mandar`
    static object Teste(JsonElement d)
    {
        var endereco = S(d, "endereco");
        // A missing or empty address stops the request before any translation happens.
        if (endereco.Length == 0) return new { ok = false, erro = "endereco" };
        var args = new List<object?>();
        // At most one argument is taken; a null, object or array "arg" adds nothing.
        if (d.ValueKind == JsonValueKind.Object && d.TryGetProperty("arg", out var arg))
            switch (arg.ValueKind)
            {
                case JsonValueKind.Number: args.Add(arg.GetDouble()); break;
                case JsonValueKind.String: args.Add(arg.GetString()); break;
                case JsonValueKind.True: args.Add(true); break;
                case JsonValueKind.False: args.Add(false); break;
            }
        var t = Osc.Traduzir(new Osc.Mensagem(endereco, args), Osc.CatalogoDoEstado(Deck.EstadoPublicado), out var por);
        // When translation fails, the reason from Osc.Traduzir is returned as the error.
        if (t == null) return new { ok = false, erro = por };
        // The short-circuit means that without "mandar" nothing is enqueued and mandou stays
        // false; sent actions are tagged "osc:teste".
        var mandou = B(d, "mandar") && Deck.EnfileirarExterno(t.Acao, t.ArgJson, "osc:teste", "");
        return new { ok = true, acao = t.Acao, arg = t.ArgJson, perigo = t.Perigo, mandou };
    }

    /// <summary>Ao fechar, o receptor para e solta a porta.</summary>
    public static void AoFechar() => ctl.Desligar();
}
