/*
 * Serves the DMX-over-network requests for Art-Net and sACN. Rota dispatches on the method and
 * route, and each handler reads the JSON body through P, N and B, which fall back to defaults.
 * Rede and Redes, like GET or POST on status, answer with the Status snapshot. Rede builds a
 * DmxConfig and turns listening on or off. Redes stores the allowed source networks. Teste
 * resolves a channel and value through DmxPerfil and DmxMotor and may enqueue the action. All of
 * them share the one static ctl, which AoFechar also turns off.
 */
namespace DorveFen;

/// <summary>
/// Rotas da entrada DMX via rede (Art-Net e sACN): ligar/desligar as escutas, liberar as
/// redes de origem, ler o estado e testar um canal pelo mesmo caminho que a entrada real usa.
/// </summary>
internal static class DmxRede
{
    /// <summary>
    /// The single controller behind every route: it reads Deck's published state, enqueues actions
    /// on Deck and logs to MainForm.Log, and may only turn on while Canal.Motor and
    /// RecursosTeste.Ligado both hold, the same gate that Redes and Status check.
    /// </summary>
    private static readonly DmxControle ctl = new(
        () => Deck.EstadoPublicado,
        (acao, arg, de) => Deck.EnfileirarExterno(acao, arg, de),
        MainForm.Log,
        podeLigar: () => Canal.Motor && RecursosTeste.Ligado);

    /// <summary>
    /// Any unknown method and route pair answers ok=false with erro "rota" rather than throwing;
    /// dmx/status accepts both GET and POST.
    /// </summary>
    public static object Rota(string method, string rota, System.Text.Json.JsonElement d) => (method, rota) switch
    {
        ("POST", "dmx/rede") => Rede(d),
        ("POST", "dmx/redes") => Redes(d),
        ("POST", "dmx/status") => Status(),
        ("GET", "dmx/status") => Status(),
        ("POST", "dmx/teste") => Teste(d),
        _ => new { ok = false, erro = "rota" },
    };

    /// <summary>
    /// Yields default(JsonElement), whose ValueKind is Undefined, when d is not an object or lacks
    /// the key, so N and B on the result return their defaults instead of throwing.
    /// </summary>
    private static System.Text.Json.JsonElement P(System.Text.Json.JsonElement d, string k)
        => d.ValueKind == System.Text.Json.JsonValueKind.Object && d.TryGetProperty(k, out var v)
            ? v : default;

    /// <summary>
    /// Only JSON numbers count, rounded to the nearest int with Math.Round's default to-even rule,
    /// so 6454.6 gives 6455 and 2.5 gives 2; a string such as "6454" is not parsed and returns
    /// padrao.
    /// </summary>
    private static int N(System.Text.Json.JsonElement d, string k, int padrao)
        => d.ValueKind == System.Text.Json.JsonValueKind.Object && d.TryGetProperty(k, out var v)
            && v.ValueKind == System.Text.Json.JsonValueKind.Number
            ? (int)Math.Round(v.GetDouble()) : padrao;

    /// <summary>
    /// Only a literal JSON true gives true; the string "true", the number 1 or a missing key all
    /// give false.
    /// </summary>
    private static bool B(System.Text.Json.JsonElement d, string k)
        => d.ValueKind == System.Text.Json.JsonValueKind.Object && d.TryGetProperty(k, out var v)
           && v.ValueKind == System.Text.Json.JsonValueKind.True;

    private static object Redes(System.Text.Json.JsonElement d)
    {
        // Mesmo portão do ouvido: sem o uso profissional ligado, não há o que liberar.
        if (!Canal.Motor || !RecursosTeste.Ligado)
            return new { ok = false, canal = true, erro = DmxControle.TextoCanal };
        // Non-string and empty entries are dropped; if "liberadas" is absent or not an array, an
        // empty list is still passed on to DefinirLiberadas.
        var chaves = new List<string>();
        if (d.ValueKind == System.Text.Json.JsonValueKind.Object
            && d.TryGetProperty("liberadas", out var la) && la.ValueKind == System.Text.Json.JsonValueKind.Array)
            foreach (var it in la.EnumerateArray())
                if (it.ValueKind == System.Text.Json.JsonValueKind.String && it.GetString() is { Length: > 0 } s)
                    chaves.Add(s);
        OrigemRede.DefinirLiberadas(chaves);
        return Status();
    }

    private static object Rede(System.Text.Json.JsonElement d)
    {
        var art = P(d, "artnet");
        var sacn = P(d, "sacn");
        // If either protocol is on, Ligar receives the whole config, including the other side's
        // off flag; if both are off, Desligar runs and cfg goes unused.
        bool ligar = B(art, "on") || B(sacn, "on");
        // Os dois endereços são 1..512 (DMX não tem canal 0). O universo padrão do Art-Net é 0,
        // o do sACN é 1.
        var cfg = new DmxConfig(
            B(art, "on"), N(art, "porta", ArtNet.Porta), N(art, "universo", 0), N(art, "endereco", 1),
            B(sacn, "on"), N(sacn, "porta", Sacn.Porta), N(sacn, "universo", 1), N(sacn, "endereco", 1));
        var s = ligar ? ctl.Ligar(cfg) : ctl.Desligar();
        var status = Status();
        // The reported error follows a fixed priority: the general Erro, then Art-Net, then sACN.
        // Only the first text is returned, together with the full status.
        var erro = s.Erro ?? s.ErroArtNet ?? s.ErroSacn;
        return erro == null ? status
            : new { ok = false, erro = s.Erro != null ? s.ErroTexto : s.ErroArtNet != null ? s.ErroArtNetTexto : s.ErroSacnTexto, status };
    }

    /// <summary>
    /// A null motor gives only ligado=false; sACN also reports its multicast group count, while
    /// Art-Net always reports 0.
    /// </summary>
    private static object Foto(DmxMotor? m, DmxServidor s, bool art)
        => m == null ? new { ligado = false }
            : new { ligado = art ? s.ArtNetLigado : s.SacnLigado, motor = m.Foto(),
                    grupos = art ? 0 : s.GruposMulticast };

    private static object Status()
    {
        var s = ctl.Ler();
        var srv = ctl.Servidor;
        var ips = PalcoServidor.IpsLocais();
        var catalogo = Osc.CatalogoDoEstado(Deck.EstadoPublicado);
        // When no server exists, the counters fall back to 0 and the log to an empty array; each
        // log line's Quando is turned into Unix milliseconds with a zero offset.
        return new
        {
            ok = true,
            podeLigar = Canal.Motor && RecursosTeste.Ligado,
            semSenha = true,
            soRedeLocal = true,
            semResposta = true,
            padrao = new
            {
                artnet = new { porta = ArtNet.Porta, universo = 0, endereco = 1 },
                sacn = new { porta = Sacn.Porta, universo = 1, endereco = 1 },
            },
            artnet = new
            {
                escutando = s.ArtNetEscutando, porta = s.ArtNetPorta,
                erro = s.ErroArtNet, erroTexto = s.ErroArtNetTexto,
                botoes = s.ErroArtNet != null ? new[] { "trocarPorta", "tentarDeNovo" } : Array.Empty<string>(),
                dmx = srv == null ? new { ligado = false } : Foto(srv.MotorArtNet, srv, art: true),
            },
            sacn = new
            {
                escutando = s.SacnEscutando, porta = s.SacnPorta,
                erro = s.ErroSacn, erroTexto = s.ErroSacnTexto,
                botoes = s.ErroSacn != null ? new[] { "trocarPorta", "tentarDeNovo" } : Array.Empty<string>(),
                dmx = srv == null ? new { ligado = false } : Foto(srv.MotorSacn, srv, art: false),
            },
            ips = ips.Select(i => new { ip = i.Item1, placa = i.Item2, gateway = i.Item3 }).ToArray(),
            // O cadastro das redes de origem, cada uma com a chave/nome que ela manda.
            redes = OrigemRede.Descrever(null, null).Select(r => new
            {
                id = r.Id, chave = r.Chave, nome = r.Nome, ip = r.Ip, subRede = r.SubRede,
                prefixo = r.Prefixo, @virtual = r.Virtual, grande = r.Grande, aviso = r.Aviso,
                aceita = r.Aceita, liberada = r.Liberada, soDaMaquina = r.SoDaMaquina,
                motivos = r.Motivos,
            }).ToArray(),
            acoes = catalogo.Count,
            contas = new
            {
                recebidos = srv?.Recebidos ?? 0L,
                aceitos = srv?.Aceitos ?? 0L,
                recusados = srv?.Recusados ?? 0L,
                ignorados = srv?.Ignorados ?? 0L,
            },
            diario = (srv?.Diario ?? Array.Empty<DmxMotor.Linha>())
                .Select(l => new
                {
                    ms = new DateTimeOffset(l.Quando, TimeSpan.Zero).ToUnixTimeMilliseconds(),
                    de = l.De, canal = l.Canal, acao = l.Acao, motivo = l.Motivo,
                }).ToArray(),
            perfil = new
            {
                nome = "DorveFen Mesa",
                canais = 12,
                comando = DmxPerfil.Comando.Select(z => new
                { z.De, z.Ate, z.Acao, z.Perigo, exigeConfirma = z.ExigeConfirma, z.Nome }).ToArray(),
                auto = DmxPerfil.Auto.Select(z => new
                { z.De, z.Ate, z.Acao, z.Perigo, exigeConfirma = z.ExigeConfirma, z.Nome }).ToArray(),
                confirmaMin = 200,
                estabilidadeMs = 250L,
                estabilidadePerigoMs = 1000L,
                confirmaMs = 500L,
                saltoGeral = 4,
            },
        };
    }

    /// <summary>
    /// Testa um canal/valor pelo mesmo caminho de resolução da entrada real, validando contra
    /// o perfil e o catálogo da Mesa. Com mandar=1 enfileira a ação; numa zona que exige
    /// confirmação, só com confirmar=1.
    /// </summary>
    private static object Teste(System.Text.Json.JsonElement d)
    {
        // A missing or non-numeric valor becomes -1 and so fails the range check; canal defaults
        // to 0 and passes only if DmxPerfil.Gatilhos lists it.
        int canal = N(d, "canal", 0);
        int valor = N(d, "valor", -1);
        if (Array.IndexOf(DmxPerfil.Gatilhos, canal) < 0) return new { ok = false, erro = "canal" };
        if (valor < 0 || valor > 255) return new { ok = false, erro = "valor" };
        // A negative key means the value lies in no zone of that channel, so nothing would fire.
        int chave = DmxPerfil.Chave(canal, valor);
        if (chave < 0)
            return new { ok = false, erro = "valor fora de qualquer zona (não dispara nada)" };
        var estado = Deck.EstadoPublicado;
        // Uses the same DmxMotor.Resolver as real input; a null action returns the resolver's own
        // error text.
        var (acao, arg, erroTxt) = DmxMotor.Resolver(canal, chave, estado);
        if (acao == null) return new { ok = false, erro = erroTxt };
        var catalogo = Osc.CatalogoDoEstado(estado);
        // An empty catalog gets its own message, because no action can be checked until the desk
        // has published its list.
        if (catalogo.Count == 0)
            return new { ok = false, erro = "a Mesa ainda não publicou a lista de ações (tela Evento fechada)" };
        if (!catalogo.ContainsKey(acao))
            return new { ok = false, erro = "a ação não está no catálogo da Mesa" };
        // With no zone found, perigo and confirma both stay false.
        var z = DmxPerfil.Zona(canal, chave);
        bool perigo = z?.Perigo ?? false;
        bool confirma = z?.ExigeConfirma ?? false;
        bool confirmado = B(d, "confirmar");
        // Short-circuiting means EnfileirarExterno is only called when mandar is true and the zone
        // needs no confirmation or confirmar is true; for example, mandar=true in a confirming
        // zone without confirmar gives mandou=false and precisaConfirmar=true.
        bool enviou = B(d, "mandar") && (!confirma || confirmado)
            && Deck.EnfileirarExterno(acao, arg, "dmx:teste");
        return new
        {
            ok = true,
            acao,
            arg,
            perigo,
            exigeConfirma = confirma,
            mandou = enviou,
            precisaConfirmar = confirma && !confirmado
        };
    }

    /// <summary>Solta as portas ao fechar.</summary>
    public static void AoFechar() => ctl.Desligar();
}
