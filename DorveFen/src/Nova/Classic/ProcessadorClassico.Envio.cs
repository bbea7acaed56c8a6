/*
 * Runs three operations on the processor and its receiving cards, each starting with Ocupar and a
 * Quem scope. EnviarTelaDireto parses a .scr screen, matches its ports against the cable and saves
 * a backup of what will change. It then writes, reads back and records envioConferido only on a
 * match, before setting the main layer and applying any requested rotations. Girar reads every
 * block it will touch, backs it up, writes the rotation by one of two paths and reads back.
 * GravarNaMemoria persists envioConferido, so it only works after a matching direct send; all
 * three return anonymous objects with ok, erro, the backup name and a registro line.
 */
namespace DorveFen.Nova.Classic;

public sealed partial class ProcessadorClassico
{
    /// <summary>
    /// Envio direto da tela (.scr): casa o cabo lido com o plano, guarda o backup do que vai mudar,
    /// escreve, lê de volta e, conferido, ajusta a camada principal e aplica os giros pedidos.
    /// Só a tela conferida fica pronta para gravar na memória.
    /// </summary>
    public async Task<object> EnviarTelaDireto(byte[] scr, List<GiroClassico.Pedido>? giros, string confirmacaoGiro,
        Dictionary<int, int[]>? ordemConfirmada, HashSet<int>? seguirOrdemPlano)
    {
        // Disposed at the end of the method, including every early return, so the busy marker
        // never outlives the call.
        using var operacao = Ocupar("envio");
        using var quem = ClienteClassico.Quem("envio direto (.scr)", true);
        // Recusar's refusal is returned unchanged.
        if (Recusar(out var recusa)) return recusa;
        // Only models with a GravadorClassico writer can be sent to; for the others, the reason
        // comes from MotivoSem.
        if (GravadoresTela.Para(modelo) is not GravadorClassico gravador)
            return Resultado.NaoSuporta(GravadoresTela.MotivoSem(modelo.Nome));
        TelaScr tela;
        SortedDictionary<int, List<CartaoScr>> portasTela;
        try
        {
            // Parsing errors surface as ArgumentException and become the invalid-file message
            // before anything is read from the cable.
            tela = LeitorScr.Ler(scr);
            portasTela = GravadorClassico.PorPorta(tela, modelo);
        }
        catch (ArgumentException e) { return Resultado.Erro("Arquivo de tela inválido: " + e.Message); }
        // Rotation requests are checked against the parsed screen before the cable is matched.
        if (giros is { Count: > 0 } && ValidarGirosDaTela(giros, tela, confirmacaoGiro) is { } recusaGiro)
            return recusaGiro;

        List<CasamentoCabo.Resultado> casamentos;
        TelaScr enviada;
        IReadOnlyList<PassoEscrita> passos;
        try
        {
            // ordemConfirmada and seguirOrdemPlano carry the user's earlier answers about port
            // order into the matching.
            casamentos = await CasarPortas(tela, ordemConfirmada, seguirOrdemPlano);
            // Porta ambígua (placas trocadas ou ordem recusada) fica sem nada; as outras seguem.
            enviada = CasamentoCabo.Aplicar(tela, casamentos);
            // With every port left out there is nothing to write; precisaConfirmar is true when
            // any port awaits confirmation, so the page can ask and try again.
            if (enviada.Cartoes.Count == 0)
                return new { ok = false, precisaConfirmar = casamentos.Any(r => r.Tipo == CasamentoCabo.Confirmar),
                    erro = "Nada enviado: " + string.Join("; ", casamentos.Select(r => r.Texto)),
                    casamentos = casamentos.Select(CasamentoCabo.Json).ToList() };
            // As portas configuradas hoje que a tela nova não usa são zeradas.
            var zerar = (await ReceptorasConfiguradas(true)).Select((n, p) => (n, p)).Where(x => x.n > 0).Select(x => x.p)
                .Where(p => !portasTela.ContainsKey(p));
            // zerar is a lazy list of port indexes whose configured count is above 0 and that the
            // new screen does not use. For example, counts [3,0,2] with the screen on port 0 give
            // zerar = [2], and Montar enumerates it.
            passos = gravador.Montar(enviada, modelo, zerar);
        }
        catch (ArgumentException e) { return Resultado.Erro("Não deu para montar o envio: " + e.Message); }
        catch (Exception e) when (Falha(e)) { return Resultado.Erro("Não deu para ler o cabo antes de enviar: " + e.Message); }

        // Os giros pedidos vão para a posição real de cada gabinete no cabo.
        var girosCabo = (giros ?? []).Select(PeloCasamento).ToList();
        // Current rotation values are read before the backup so the backup can include them; the
        // value is null when no rotation was requested.
        var girosAntes = girosCabo.Count > 0 ? await LerGirosAntes(girosCabo) : null;
        string arq;
        // Nothing is written if the backup can't be saved; file errors and read failures get
        // different messages.
        try { arq = await GravarBackup(passos, "backup", girosAntes); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return Resultado.Erro("Não consegui guardar o backup do que vai mudar, então nada foi escrito: " + e.Message);
        }
        catch (Exception e) when (Falha(e)) { return Resultado.Erro("Não deu para ler o que está na processadora antes de enviar: " + e.Message); }
        // UltimoBackup tracks the latest backup, while backupAntesDoDorveFen keeps only the first
        // one taken while it was null.
        UltimoBackup = arq;
        backupAntesDoDorveFen ??= arq;

        var reg = new List<string>(); UltimoRegistro = reg;
        // Cleared before writing, so a stopped or mismatched send leaves no screen that
        // GravarNaMemoria would accept.
        envioConferido = null;
        // Each progress message goes into UltimoRegistro and the log as it arrives.
        var r = await GravadoresTela.Executar(cli, passos, null, CancellationToken.None, tamanhoPacote,
            m => { reg.Add(m); Log("classica (envio): " + m); });
        // The receiving card cache is dropped whether or not the write succeeded.
        cacheReceptoras = null;
        var casamentosJson = casamentos.Select(CasamentoCabo.Json).ToList();
        // A stopped write returns the backup name with podeVoltar so the page can offer to restore
        // it.
        if (!OkDe(r, out var erro))
        {
            var parou = Registrar($"ENVIO DIRETO parou ({erro}) · backup {Path.GetFileName(arq)}");
            return new { ok = false, erro, podeVoltar = true, backup = Path.GetFileName(arq), casamentos = casamentosJson, registro = parou };
        }

        var ordens = new List<GravadorClassico.OrdemCabo>();
        List<string> dif;
        // ordens collects the cable order entries produced by Conferir, and they are returned in
        // the mismatch answer.
        try { dif = await GravadorClassico.Conferir(cli, enviada, modelo, CancellationToken.None, ordens); }
        catch (Exception e) when (Falha(e)) { dif = ["não deu para ler de volta: " + e.Message]; }
        // Any difference, including a failed read-back, counts as not confirmed; the log line
        // keeps the first four differences and the answer keeps all of them.
        if (dif.Count > 0)
        {
            var naoBate = Registrar($"ENVIO DIRETO de {tela.Largura}×{tela.Altura} · leitura de volta NÃO bate: {string.Join("; ", dif.Take(4))}");
            return new { ok = false, conferido = false, erro = "Enviei, mas a leitura de volta não bate: " + string.Join("; ", dif),
                diferencas = dif, ordemCabo = ordens.Select(OrdemCaboJson).ToList(), podeVoltar = true,
                backup = Path.GetFileName(arq), casamentos = casamentosJson, registro = naoBate };
        }
        // Only after a clean read-back does the screen become the one that GravarNaMemoria may
        // persist and the plan used for rotations.
        envioConferido = enviada;
        planoGiro = tela;

        // A camada principal do tamanho da tela: pelo V-Can na VX1000; nos outros modelos, pelo painel.
        var camada = CamadaVcanSuportada(modelo)
            ? await CamadaJanela(CamadaPrincipal, 0, 0, tela.Largura, tela.Altura, doEnvio: true)
            : CamadaPeloPainel(tela);
        // girosAntes is non-null here whenever girosCabo has entries, because it was read under
        // the same condition above.
        object? giro = girosCabo.Count > 0 ? await GirarDepoisDoEnvio(girosCabo, girosAntes!, arq) : null;
        var linha = Registrar($"ENVIO DIRETO de {tela.Largura}×{tela.Altura} ({enviada.Cartoes.Count} receptoras, {passos.Count} passos) · ✓ confere · backup {Path.GetFileName(arq)}");
        // ok follows only the rotation result: the screen is already confirmed, so a failed
        // rotation gives ok=false with its error while conferido and enviado stay true.
        return new
        {
            ok = giro is null || OkDe(giro, out _), conferido = true, enviado = true,
            erro = giro is not null && !OkDe(giro, out var erroGiro) ? erroGiro : null,
            tela = new { w = tela.Largura, h = tela.Altura, receptoras = enviada.Cartoes.Count },
            passos = passos.Count, backup = Path.GetFileName(arq), podeVoltar = true, podeGravar = PodeGravar,
            casamentos = casamentosJson, ordemEnviada = casamentos.Select(CasamentoCabo.OrdemEnviada).ToList(),
            camada, giro, registro = linha
        };
    }

    /// <summary>
    /// Giro dos gabinetes escolhidos, na tela que o DorveFen enviou: casa os pedidos com o cabo,
    /// guarda o backup do que vai mudar e escreve. Caminho 1 reescreve o bloco de giro de cada
    /// placa; caminho 2 (o do NovaLCT) reescreve os parâmetros lidos da própria placa.
    /// </summary>
    public async Task<object> Girar(List<GiroClassico.Pedido> pedidos, string? confirmacao, int caminho = 1, byte[]? scr = null)
    {
        // The rotation refusal is checked before the busy marker is taken.
        if (RecusaGiro() is { } recusa) return recusa;
        using var operacao = Ocupar("giro");
        using var quem = ClienteClassico.Quem("giro" + (caminho == 2 ? " (caminho 2)" : ""), true);
        // The confirmation text must exactly match the one for the chosen path; after that the
        // requests are validated and only then matched to the cable, with every refusal wrapped by
        // GiroRecusado.
        var casado = confirmacao != (caminho == 2 ? GiroClassico.TextoConfirmacaoCaminho2 : GiroClassico.TextoConfirmacao)
            ? GiroRecusado(new { ok = false, precisaConfirmar = true, erro = "Giro recusado: falta a confirmação na tela." })
            : await ValidarPedidos(pedidos) is { } invalido
                ? GiroRecusado(Resultado.Erro(invalido))
                : await CasarGiro(pedidos, scr);
        if (casado.Recusa is { } recusado) return recusado;
        var cabo = casado.Pedidos;
        // When no request matches a cable position, nothing is read or written.
        if (cabo.Count == 0)
            return new { ok = false, erro = casado.Erro ?? "Nada a girar.", casamento = casado.Casamento, casamentos = casado.Casamentos, naoGirados = casado.NaoGirados };
        try
        {
            // Tudo o que vai mudar é lido antes: sem a leitura, nada é escrito.
            var lidos = new Dictionary<(int, int), Dictionary<uint, byte[]>>();
            // lidos keeps the bytes read per (port, card) and block address; itens is the backup
            // list, with one hex entry per block.
            var itens = new List<ItemGiro>();
            foreach (var p in cabo)
            {
                var daPlaca = new Dictionary<uint, byte[]>();
                // Path 2 reads its parameter blocks plus one byte at SelfTestMode; path 1 reads
                // only the rotation block.
                IEnumerable<(uint End, int Tam)> blocos = caminho == 2
                    ? GiroClassico.BlocosCaminho2.Append((GiroClassico.SelfTestMode, 1))
                    : new[] { (GiroClassico.RegRotacao, GiroClassico.TamBlocoRotacao) };
                // Cards are read one at a time in request order; a failure here reaches the outer
                // catch before the backup and before any write.
                foreach (var (end, tam) in blocos)
                    daPlaca[end] = await GravadoresTela.LerDepois(cli, TipoDestino.Receptora, (byte)p.Porta, (ushort)p.Rx, end, tam,
                        CancellationToken.None, TimeoutLeituraRx, 2);
                lidos[(p.Porta, p.Rx)] = daPlaca;
                // The SelfTestMode byte stays in lidos, where it is needed to build and undo path
                // 2, but is left out of the backup items.
                itens.AddRange(daPlaca.Where(kv => kv.Key != GiroClassico.SelfTestMode)
                    .Select(kv => new ItemGiro(p.Porta, p.Rx, $"0x{kv.Key:X8}", Pacote55AA.Hex(kv.Value))));
            }
            string arq;
            try { arq = await GravarBackupGiro(caminho, pedidos, itens); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                return new { ok = false, erro = $"Não consegui guardar o backup do giro, então nada foi escrito: {e.Message}" };
            }
            UltimoBackupGiro = arq;
            // Path 2 builds several steps per card from the bytes read, including the SelfTestMode
            // byte. Path 1 builds one step per card from its read rotation block, with the
            // per-step check turned off.
            var passos = caminho == 2
                ? cabo.SelectMany(p => GiroClassico.MontarCaminho2((byte)p.Porta, (ushort)p.Rx, GiroClassico.Valor(p.Angulo)!.Value,
                    lidos[(p.Porta, p.Rx)], lidos[(p.Porta, p.Rx)][GiroClassico.SelfTestMode][0])).ToList()
                : cabo.Select(p => GiroClassico.PassoBloco((byte)p.Porta, (ushort)p.Rx, GiroClassico.Valor(p.Angulo)!.Value,
                    lidos[(p.Porta, p.Rx)][GiroClassico.RegRotacao], Rotulo.Rx(p.Porta, p.Rx) + " (" + GiroClassico.Rotulo(p.Angulo) + ")") with { Conferir = false }).ToList();
            // A final apply step always follows the card writes.
            passos.Add(GiroClassico.Aplicar());
            var r = await ExecutarGiro(passos, "giro");
            if (!OkDe(r, out var erro))
            {
                // On a path 2 failure, the self-test state is restored from lidos before
                // answering.
                if (caminho == 2) await DesfazerSelfTest(cabo, lidos);
                // "não bate" marks a write that went through but did not take effect. Only then
                // are the cards needing reconfiguration taken from the step where it stopped, and
                // a path 1 failure then offers path 2.
                var naoPegou = erro.Contains("não bate");
                var rcfg = naoPegou ? GabinetesRcfg(PassoQueParou(erro, passos)) : [];
                var parou = Registrar($"GIRO caminho {caminho} parou ({erro}) · backup {Path.GetFileName(arq)}");
                return new { ok = false, erro, caminho, podeRestaurar = true, podeCaminho2 = caminho == 1 && naoPegou, naoPegou,
                    precisaRcfg = rcfg.Count > 0, gabinetesRcfg = rcfg, backup = Path.GetFileName(arq), registro = parou };
            }
            var falhos = new List<GiroClassico.Pedido>();
            // falhos collects the requests whose read-back differs, which feeds the
            // reconfiguration list on path 2.
            var (lidosGiro, naoConfere) = await ConferirGiro(cabo, falhos);
            var desc = string.Join(", ", cabo.Select(p => $"{Nome(p)} → {GiroClassico.Rotulo(p.Angulo)}"));
            var linha = Registrar($"GIRO caminho {caminho}: {desc}" + (naoConfere.Count == 0 ? " · ✓ confere" : " · leitura de volta NÃO bate: " + string.Join("; ", naoConfere.Take(4))));
            // On a mismatch, path 1 suggests path 2, while path 2 adds the reconfiguration
            // sentence and the list of cards.
            if (naoConfere.Count > 0)
                return new { ok = false, naoPegou = true, podeCaminho2 = caminho == 1, podeRestaurar = true, caminho,
                    erro = string.Join("; ", naoConfere.Take(6)) + (caminho == 1 ? "" : " " + GiroClassico.TextoPrecisaRcfgFrase),
                    lidos = lidosGiro, precisaRcfg = caminho == 2, gabinetesRcfg = caminho == 2 ? falhos.Select(p => PrecisaRcfg(p.Porta, p.Rx)).ToList() : [],
                    backup = Path.GetFileName(arq), registro = linha };
            // casado.Erro becomes a warning here, for requests that could not be matched while
            // others were.
            return new { ok = true, conferido = true, caminho, lidos = lidosGiro, escritos = cabo.Count, podeRestaurar = true,
                aviso = casado.Erro, naoGirados = casado.NaoGirados, casamento = casado.Casamento,
                backup = Path.GetFileName(arq), registro = linha, sentido = GiroClassico.Sentido };
        }
        catch (Exception e) when (Falha(e)) { return Resultado.Erro("Não deu para ler as placas antes do giro (nada foi escrito): " + e.Message); }
    }

    /// <summary>
    /// Grava na memória da VX1000 e das receptoras a tela que o envio direto conferiu, espera as
    /// receptoras voltarem e confere de novo pela leitura de volta.
    /// </summary>
    public async Task<object> GravarNaMemoria()
    {
        using var operacao = Ocupar("gravacao");
        using var quem = ClienteClassico.Quem("gravar na processadora", true);
        // Checked in order: model support, the test switch, then a confirmed send; if any of them
        // fails, nothing is written.
        if (!GravarSuportado(modelo)) return Resultado.NaoSuporta(MsgSoVx1000);
        if (!RecursosTeste.Ligado) return RecursosTeste.Recusa();
        if (envioConferido is not { } tela) return new { ok = false, precisaEnviar = true, erro = MsgSemConfere };
        // If the processor refuses, the refusal is logged and nothing else is tried.
        try { await EscreverGravacao(); }
        catch (Exception e) when (Falha(e))
        {
            Registrar("GRAVAÇÃO recusada (" + e.Message + ")");
            return Resultado.Erro("A processadora não aceitou a gravação: " + e.Message);
        }
        // Waits on the lowest port of the screen, since PorPorta returns a dictionary sorted by
        // port; voltou=false only adds a warning and the read-back still runs.
        var (voltou, esperou) = await EsperarReceptoras(GravadorClassico.PorPorta(tela, modelo).Keys.First());
        List<string> dif;
        // A failed read-back becomes a single difference, so the answer is gravado=true with
        // ok=false.
        try { dif = await GravadorClassico.Conferir(cli, tela, modelo); }
        catch (Exception e) when (Falha(e)) { dif = ["não deu para ler de volta: " + e.Message]; }
        // The card cache is dropped after the write and read-back.
        cacheReceptoras = null;
        var linha = Registrar($"GRAVADO na {modelo.Nome} e nas receptoras: tela {tela.Largura}×{tela.Altura} ({tela.Cartoes.Count} receptoras)"
            + (dif.Count == 0 ? " · ✓ confere" : " · leitura de volta NÃO bate: " + string.Join("; ", dif.Take(4))));
        // UltimaGravacao keeps the line whether or not the read-back matched.
        UltimaGravacao = linha;
        var avisos = new List<string>();
        if (!voltou) avisos.Add($"As receptoras não voltaram a responder em {GravacaoClassica.EsperaMaxMs / 1000} s depois de gravar: confira a tela.");
        return dif.Count > 0
            ? new { ok = false, gravado = true, erro = "Gravado, mas a leitura de volta NÃO bate: " + string.Join("; ", dif), esperouMs = esperou, registro = linha, avisos }
            : new { ok = true, gravado = true, conferido = true, esperouMs = esperou, registro = linha, avisos };
    }
}
