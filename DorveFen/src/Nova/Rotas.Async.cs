using System.Text.Json;
using DorveFen.Nova.Classic;
using DorveFen.Nova.Pro;

namespace DorveFen.Nova;

public static partial class Rotas
{
    /// <summary>
    /// O despachante das rotas nova/*. Procura, USB e diagnóstico correm soltos; abrir, fechar e o
    /// que fala com a processadora aberta passam um de cada vez pela trava. As operações que falham
    /// com a rede caída ganham o "podeTentarUsb" (<see cref="ComTentarUsb"/>).
    /// </summary>
    private static async Task<object?> Async(string method, string rota, JsonElement d)
    {
        try
        {
            // Checked before the switch: any route with the nova/usb/ prefix goes to UsbRotas,
            // while the bare nova/usb has no trailing slash and reaches the diagnostic case below.
            if (rota.StartsWith("nova/usb/", StringComparison.Ordinal)) return await UsbRotas.Rota(method, rota, d);
            switch (rota)
            {
                case "nova/usb" or "nova/usb-todos" or "nova/diagnostico":
                    return await DiagnosticoRede.Rota(rota, d);
                case "nova/procurar":
                    return await Procurar(d);
                // Only POST closes programs; a GET falls into the locked section and ends as an
                // unknown route or as the no-processor error.
                case "nova/rede-ocupada" when method == "POST":
                    return FecharProgramas(d);
            }
            // Released in finally, so a throwing route does not leave later requests waiting on
            // the semaphore.
            await trava.WaitAsync();
            try
            {
                switch (rota)
                {
                    case "nova/abrir": return await Abrir(Str(d, "id"), Str(d, "senha"));
                    case "nova/fechar": await Fechar(); return Resultado.Ok();
                }
                if (atual is not { } p) return Resultado.Erro("Nenhuma processadora conectada: procure e abra uma antes.");
                var r = await Operacao(p, method, rota, d);
                return r is null ? null : await ComTentarUsb(p, rota, r);
            }
            finally { trava.Release(); }
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            MainForm.Log($"nova: {rota}: {e.Message}");
            return Resultado.Erro(e.Message);
        }
    }

    /// <summary>Procura em todas as linhas, ou só no endereço dado (IP[:porta] ou "USB").</summary>
    private static async Task<object> Procurar(JsonElement d)
    {
        var endereco = Str(d, "endereco").Trim();
        if (endereco.Length == 0)
        {
            var (achados, avisos) = await Descoberta.ProcurarTodos(CancellationToken.None);
            return new { ok = true, aparelhos = achados, avisos };
        }
        // t0 marks the start of this attempt and is the point handed to RedeOcupada.Desde for the
        // ocupada field.
        var t0 = DateTime.UtcNow;
        if (await Descoberta.PorEndereco(endereco, CancellationToken.None) is { } a)
            return new { ok = true, aparelhos = new[] { a }, avisos = Array.Empty<string>() };
        // Any address starting with usb, in any letter case, skips the network Diagnostico and
        // gets a fixed message.
        var usb = endereco.StartsWith("usb", StringComparison.OrdinalIgnoreCase);
        return new
        {
            ok = false, aparelhos = Array.Empty<Aparelho>(), avisos = ProcessadorClassico.UltimosAvisos,
            ocupada = RedeOcupada.Desde(t0) is { } o ? RedeOcupada.Tela(o) : null,
            erro = usb ? "Nenhuma processadora respondeu pelo USB." : await Diagnostico(endereco),
        };
    }

    /// <summary>Fecha a conexão de antes (sem devolver o USB) e abre o aparelho achado na procura.</summary>
    private static async Task<object> Abrir(string id, string senha)
    {
        // Taken before the previous connection is released, so the window passed to
        // RedeOcupada.Desde covers the release as well as the open.
        var t0 = DateTime.UtcNow;
        if (atual is { } antes) await Soltar(antes);
        try
        {
            var p = await Descoberta.Abrir(id, senha);
            atual = p;
            Ultimo = p.Info;
            MainForm.Log($"nova: conectado a {p.Info.Modelo} {p.Info.Nome} ({p.Info.Endereco})");
            return new { ok = true, aparelho = p.Info, cap = p.Cap };
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // A VX aceita uma conexão só: quem está com ela vai junto na resposta.
            return new { ok = false, erro = e.Message, ocupada = RedeOcupada.Desde(t0) is { } o ? RedeOcupada.Tela(o) : null };
        }
    }

    /// <summary>{pids, endereco}: fecha os programas que a resposta "ocupada" listou.</summary>
    private static object FecharProgramas(JsonElement d)
    {
        // A body that is not an object, lacks pids or holds no array gives an empty list; entries
        // that are not 32-bit integers are dropped, so [12, "x", 7] yields 12 and 7.
        var pids = d.ValueKind == JsonValueKind.Object && d.TryGetProperty("pids", out var l) && l.ValueKind == JsonValueKind.Array
            ? l.EnumerateArray().Where(x => x.TryGetInt32(out _)).Select(x => x.GetInt32()).ToList() : [];
        return RedeOcupada.FecharProgramas(pids, Str(d, "endereco"));
    }

    private static object UsarPlano(ProcessadorClassico p, byte[] scr)
    {
        // Only ArgumentException becomes this message; other exceptions reach the catch in Async.
        try { p.UsarPlanoGiro(scr); return Resultado.Ok(); }
        catch (ArgumentException e) { return Resultado.Erro("Arquivo de tela inválido para o giro: " + e.Message); }
    }

    /// <summary>As rotas da processadora aberta.</summary>
    private static async Task<object?> Operacao(IProcessador p, string method, string rota, JsonElement d)
    {
        // At most one of cla and pro is non-null; a processor of another line has neither and gets
        // SoClassica on classic-only routes.
        var cla = p as ProcessadorClassico;
        var pro = p as ProProcessador;
        var post = method == "POST";
        object SoClassica() => Resultado.NaoSuporta($"Na {p.Info.Modelo} isto não existe pelo DorveFen (só na linha clássica).");
        switch (rota)
        {
            case "nova/estado":
                return cla != null ? await cla.Estado(PlanoPortas(d)) : SoClassica();
            case "nova/monitor":
                return cla != null ? await cla.Monitorar(Bool(d, "forcar"), Bool(d, "receptoras"), PlanoPortas(d)) : SoClassica();
            case "nova/topologia":
                return cla != null ? await cla.Topologia() : SoClassica();
            case "nova/receptoras":
                if (cla == null) return SoClassica();
                if (Bool(d, "esperar")) await cla.EsperarReceptoras();
                // porta and ordem arrive 1-based and Receptora takes 0-based indexes: porta 2,
                // ordem 3 reads Receptora(1, 2); either one below 1 leaves receptora null.
                return new { ok = true, estado = cla.EstadoReceptoras,
                    receptora = Num(d, "porta") >= 1 && Num(d, "ordem") >= 1 ? cla.Receptora((int)Num(d, "porta") - 1, (int)Num(d, "ordem") - 1) : null };
            case "nova/caminho":
                return await Caminho(p, method, d);
            // The when post guards send other methods to the unknown-route error at the end.
            case "nova/brilho" when post:
                // A missing valor becomes NaN, which the Pro Brilho refuses instead of clamping.
                return await p.Brilho(Num(d, "valor", double.NaN));
            case "nova/padrao" when post:
                return await p.PadraoTeste(Str(d, "tipo"));
            case "nova/preto" when post:
                return await p.Preto(Bool(d, "on"));
            case "nova/congelar" when post:
                return await p.Congelar(Bool(d, "on"));
            case "nova/entrada" when post:
                return await p.Entrada(Str(d, "id"));
            case "nova/edid" when post:
                // "ler": os EDID que a VX1000 entrega em cada entrada (mexe no seletor e volta).
                if (Str(d, "acao") == "ler") return cla != null ? await cla.LerEdidsVx1000() : SoClassica();
                // hz defaults to 60; the casts truncate w and h to integers.
                return await p.Edid((int)Num(d, "w"), (int)Num(d, "h"), Num(d, "hz", 60));
            case "nova/preset":
                if (!post) return await p.Presets();
                return Str(d, "acao") == "salvar" ? await p.SalvarPreset(Str(d, "nome")) : await p.CarregarPreset(Str(d, "id"));
            case "nova/enviar-tela" when post:
                // direto applies only to the classic line; on Pro the flag is ignored and
                // EnviarTela is used.
                return cla != null && Bool(d, "direto") ? await EnviarDireto(cla, d) : await EnviarTela(p, d);
            case "nova/gravar-tela" when post:
                if (cla == null) return Resultado.NaoSuporta("Na linha Pro a tela é gravada no envio (\"salvar\").");
                // An unknown or missing acao saves to memory.
                return Str(d, "acao") switch
                {
                    "restaurar" => await cla.RestaurarGravado(Str(d, "confirmacao"), Str(d, "arquivo")),
                    "voltar" => await cla.VoltarTela(Str(d, "arquivo")),
                    _ => await cla.GravarNaMemoria(),
                };
            case "nova/camada":
                if (!p.Cap.Camadas) return Resultado.NaoSuporta(SemCamadas(p));
                // The null-forgiving cla! assumes that a non-Pro processor reporting Camadas is
                // classic.
                if (!post) return pro != null ? await pro.Camadas() : await cla!.Camadas();
                if (pro != null) return await Camada(pro, d);
                return Str(d, "acao") == "confirmar" ? await cla!.ConfirmarCamadas(Bool(d, "sim"), Bool(d, "painelCustom")) : await CamadaClassica(cla!, d);
            case "nova/giro":
                if (cla == null) return SoClassica();
                if (!post) return await cla.LerGiros();
                // acao selects the giro step; porta and ordem are 1-based here too, and without
                // acao the default case rotates using caminho, which is 1 when not given.
                return Str(d, "acao") switch
                {
                    "soltar" => await cla.SoltarPlaca((int)Num(d, "porta") - 1, (int)Num(d, "ordem") - 1),
                    "restaurar" => await cla.RestaurarGiro(Str(d, "arquivo")),
                    // O plano de uma tela que não foi enviada por esta conexão (ex.: pelo NovaLCT).
                    "plano" => ScrOpcional(d) is { Length: > 0 } plano ? UsarPlano(cla, plano) : Resultado.Erro("Arquivo de tela inválido."),
                    _ => await cla.Girar(PedidosGiro(d), Str(d, "confirmacao"), (int)Num(d, "caminho", 1), ScrOpcional(d)),
                };
            case "nova/rcfg" when post:
                return cla != null ? await SalvarRcfg(cla, d) : SoClassica();
            case "nova/mapping":
            case "nova/mapping-teste":
                if (!p.Cap.Mapping) return Resultado.NaoSuporta(SemMapping(p));
                // The Pro answer is not read from the device: it echoes the stored mappingLigado
                // with lido false.
                if (!post) return cla != null ? await cla.LerMapping() : new { ok = true, on = mappingLigado, lido = false };
                // && binds before ||: mapping-teste without an on property means on, while plain
                // mapping and mapping-teste with on use Bool(d, "on"); so {} on mapping-teste
                // gives true and {"on": false} gives false.
                var on = rota == "nova/mapping-teste" && !(d.ValueKind == JsonValueKind.Object && d.TryGetProperty("on", out _)) || Bool(d, "on");
                var m = Lembrar(on, cla != null ? await cla.Mapping(on) : await pro!.Mapping(on));
                // On Pro, mapping-teste also returns UltimoTesteMapping, which Mapping has just
                // filled with the request and reply lines.
                return rota == "nova/mapping-teste" && pro != null
                    ? new { resultado = m, teste = ProProcessador.UltimoTesteMapping } : m;
        }
        // Reached by routes not listed and by listed routes called with a method that their when
        // guard rejects.
        return Resultado.Erro($"Rota desconhecida: {method} {rota}");
    }
}
