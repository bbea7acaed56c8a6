/*
 * Watches the processor's input register in the background, reads the chain of receiver cards on
 * each output port and matches it against a screen plan, translates rotation requests through that
 * match, logs receiver writes, and reads the EDID of each VX1000 input by switching the EDID
 * selector and restoring it afterwards. CasarPortas fills rxCasado, which PeloCasamento later uses
 * to translate a request's Rx. LerCadeia fills modelosCabo with cabinet models and, through
 * ModuloDaReceptora, moduloCabo with cabinet modules. CasarGiro needs a plan, either passed in as
 * scr or stored earlier in planoGiro by UsarPlanoGiro. LerEdidsVx1000 stores the edidsVx fields
 * that EdidInfo reads.
 */
using System.Text.Json;

namespace DorveFen.Nova.Classic;

public sealed partial class ProcessadorClassico : IProcessador, IAsyncDisposable
{
    /// <summary>
    /// Polls the 160-byte block at 0x13020000, with VigiaMs ms between reads, and takes byte 20 as
    /// the current input. Each value is compared with the last one seen, starting from fonte. Only
    /// reads are issued. Cancellation ends the watch silently. Any other exception is logged, and a
    /// failure of that logging is swallowed as well, so nothing escapes the task.
    /// </summary>
    async Task Vigiar(int fonte, DateTime desde, CancellationToken ct)
    {
        try
        {
            var atual = fonte;
            // Math.Max guarantees at least one reading even when VigiaVezes is zero or negative.
            var n = Math.Max(1, VigiaVezes);
            Registrar($"VIGIA da entrada {ReceitasCamada.NomeHex(fonte)}: {n} leituras do 0x13020000 a cada {VigiaMs} ms (só leitura)");
            await LerBackupEntrada("vigia");
            for (var i = 1; i <= n; i++)
            {
                await Task.Delay(VigiaMs, ct);
                // A reading skipped while another operation holds the processor still counts
                // toward n, so the watch never runs longer than planned.
                if (EmOperacao) { Log($"classica: VIGIA {i}/{n} pulado ({OperacaoAtual})"); continue; }
                byte[] b;
                // A failed read is logged and also counts toward n. The compared value atual stays
                // as it was.
                try { b = await LerConferido(0x13020000, 160, ct); }
                catch (Exception ex) when (Falha(ex)) { Registrar($"VIGIA {i}/{n} às {DateTime.Now:HH:mm:ss.fff}: 0x13020000 não lido ({ex.Message})"); continue; }
                // A cancellation noticed after the read returns at once and skips the closing
                // "terminou" log line.
                if (ct.IsCancellationRequested) return;
                var f = b[20];
                var agora = DateTime.Now;
                var texto = string.Concat(
                    $"VIGIA {i}/{n} às {agora:HH:mm:ss.fff}: entrada {ReceitasCamada.NomeHex(f)}",
                    " · ", await SinaisEntradas());
                Registrar(texto);
                if (f != atual)
                {
                    // Writes are counted from desde, the start of the watch, not from the previous
                    // reading. A DorveFen write anywhere in the watch is named for every later
                    // change. No such write means the processor is reported as having switched the
                    // input by itself.
                    var escritasNoPeriodo = Escritas13().Where(e => e.Quando >= desde).ToList();
                    var quemMudou = escritasNoPeriodo.Count > 0
                        ? string.Join(", ", escritasNoPeriodo.Select(e => e.Quem).Distinct())
                        : null;
                    var de = ReceitasCamada.NomeEntrada(atual);
                    var para = ReceitasCamada.NomeEntrada(f);
                    var quando = agora.ToString("HH:mm:ss");
                    var linha = quemMudou != null
                        ? $"A entrada mudou de {de} para {para} às {quando}; o DorveFen escreveu no 0x13 nesse período ({quemMudou})."
                        : $"A processadora voltou a entrada sozinha (de {de} para {para} às {quando}); use Gravar na processadora para fixar.";
                    // entradaVoltou keeps only the latest change. A second change during the same
                    // watch overwrites it.
                    entradaVoltou = new { de = atual, deNome = de, para = (int)f, paraNome = para, em = quando, porDorveFen = quemMudou != null, quem = quemMudou, mensagem = linha };
                    Registrar("VIGIA: " + linha
                        + (quemMudou != null ? " Escritas: " + string.Join("; ", escritasNoPeriodo.Select(e => $"{e.Quando:HH:mm:ss.fff} 0x{e.Endereco:X8} por {e.Quem}"
                            + (e.Fonte is int b20 ? $" byte 20 = {b20:X2}" : ""))) : ""));
                    // atual follows the last value seen, so each change is reported once. For
                    // example, inputs 1, 5, 1 give two reports.
                    atual = f;
                }
            }
            // The final value is compared with the starting fonte, so an input that changed and
            // then came back is reported as "ficou".
            Registrar("VIGIA da entrada terminou: " + ReceitasCamada.NomeHex(atual) + (atual == fonte ? " · ficou" : " · mudou"));
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { try { Log("classica: VIGIA parou: " + ex.Message); } catch { } }
    }

    /// <summary>
    /// Walks the chain on one port from position 0 and returns one RxLida per card that answers.
    /// The walk stops at the first card that fails or sends fewer than 4 bytes, so the list holds
    /// only consecutive answering cards.
    /// </summary>
    async Task<List<CasamentoCabo.RxLida>> LerCadeia(int porta, int max)
    {
        var lidas = new List<CasamentoCabo.RxLida>();
        for (int rx = 0; rx < max; rx++)
        {
            byte[] a;
            try { a = await cli.Ler(TipoDestino.Receptora, (byte)porta, (ushort)rx, 0x02000017, 4, timeoutMs: TimeoutSonda, tentativas: 1); }
            catch (Exception ex) when (Falha(ex)) { break; }
            if (a.Length < 4) break;
            // Two little-endian 16-bit values. For example, bytes 80 00 40 00 give largura 128 and
            // altura 64.
            int largura = a[0] | a[1] << 8, altura = a[2] | a[3] << 8;
            string mod = null, fw = null;
            // Model and firmware are read only for a card reporting nonzero width and height.
            if (largura > 0 && altura > 0)
            {
                // If the model read fails, mod and fw stay null, but the card is still added to
                // the list.
                try
                {
                    var p = InfoReceptora.Ler(await cli.Ler(TipoDestino.Receptora, (byte)porta, (ushort)rx, InfoReceptora.RegPrograma, InfoReceptora.BytesPrograma, timeoutMs: TimeoutLeituraRx, tentativas: 1));
                    mod = p?.Modelo; fw = p?.Firmware;
                    // The model is cached trimmed under (porta, rx). A blank model leaves any
                    // earlier entry in place.
                    if (!string.IsNullOrWhiteSpace(mod)) modelosCabo[(porta, rx)] = mod.Trim();
                }
                catch (Exception ex) when (Falha(ex)) { /* sem este gabinete o casamento segue pelo resto */ }
            }
            int? varr = null, modA = null;
            try
            {
                // One byte is read at 0x02000016. If the read fails, varr stays null.
                var v = await cli.Ler(TipoDestino.Receptora, (byte)porta, (ushort)rx, 0x02000016, 1, timeoutMs: TimeoutLeituraRx, tentativas: 1);
                varr = v[0];
            }
            catch (Exception ex) when (Falha(ex)) { }
            // The cabinet module is fetched only when that byte is nonzero, and its Altura becomes
            // modA.
            if (varr is > 0)
            {
                var m = await ModuloDaReceptora(porta, rx);
                modA = m?.Altura;
            }
            lidas.Add(new(rx, largura, altura, mod, fw, varr, modA));
            mod = null; fw = null; varr = null; modA = null;
        }
        return lidas;
    }

    /// <summary>
    /// Logs a write to receivers. Port 255 means all ports and receiver 65535 means all receivers.
    /// Data up to 8 bytes is shown in full hex. For 12 bytes, only the first 8 are shown, followed
    /// by "…".
    /// </summary>
    void EscritaRx(byte porta, ushort rx, uint end, byte[] d, string quem)
    {
        var onde = porta == 255 ? "todas as portas" : Rotulo.Porta(porta);
        onde += rx == 65535 ? ", todas as receptoras" : ", " + Rotulo.Receptora(rx);
        Registrar($"ESCRITA RX às {DateTime.Now:HH:mm:ss.fff} · {onde} · 0x{end:X8} ({d.Length} B) · por {quem}"
            + (d.Length <= 8 ? " · " + Convert.ToHexString(d) : " · " + Convert.ToHexString(d.AsSpan(0, 8)) + "…"));
    }

    /// <summary>
    /// Exposes the models that LerCadeia cached, keyed by port and chain position.
    /// </summary>
    internal IReadOnlyDictionary<(int porta, int rx), string> ModelosDoCabo => modelosCabo;

    // O módulo gravado na receptora (registrador 0x03004000, bloco de 2048 bytes). Fica em cache
    // (inclusive quando não há nada, para não repetir a leitura a cada envio).
    async Task<RcfgClassica.Modulo> ModuloDaReceptora(int porta, int rx)
    {
        // Lookup order: a module already held in receptorasLidas comes first, then a non-null
        // entry in moduloCabo. Otherwise the 2048-byte block is read.
        if (receptorasLidas.TryGetValue((porta, rx), out var rl) && rl.Modulo != null) return rl.Modulo;
        if (moduloCabo.TryGetValue((porta, rx), out var m) && m != null) return m;
        RcfgClassica.Modulo lido = null;
        try
        {
            var b = await cli.Ler(TipoDestino.Receptora, (byte)porta, (ushort)rx, RcfgClassica.BlocoGabinete, 2048, timeoutMs: TimeoutLeituraRx, tentativas: 1);
            // Any parse failure other than OutOfMemoryException is treated as no module.
            try { lido = RcfgClassica.LerModulo(b); } catch (Exception ex) when (ex is not OutOfMemoryException) { lido = null; }
        }
        catch (Exception ex) when (Falha(ex)) { /* sem o módulo, o casamento segue pelo resto */ }
        // A null result is stored too, whether it came from a failed read or a failed parse.
        moduloCabo[(porta, rx)] = lido;
        return lido;
    }

    /// <summary>
    /// For each port in the plan, reads the chain, matches it against the plan, may mark the result
    /// as confirmed, and rebuilds the rxCasado entries for that port.
    /// </summary>
    async Task<List<CasamentoCabo.Resultado>> CasarPortas(TelaScr tela, IReadOnlyDictionary<int, int[]> ordemConfirmada = null, ISet<int> seguirOrdemPlano = null)
    {
        var rs = new List<CasamentoCabo.Resultado>();
        foreach (var (porta, cartoes) in GravadorClassico.PorPorta(tela, modelo))
        {
            // Up to one card more than the plan holds is read, capped at 1024, so a card beyond
            // the plan can show up in lidas.
            var lidas = await LerCadeia(porta, Math.Min(cartoes.Count + 1, 1024));
            var r = await CasarPorta(porta, cartoes, lidas);
            // && binds tighter than ||. So "confirmar" and "aviso" count as complete at any
            // length, while "casado" needs the read count to equal the plan count.
            var completo = r.Tipo is "confirmar" or "aviso" || r.Tipo == "casado" && r.Lido.Count == r.Plano.Count;
            // A port listed in seguirOrdemPlano takes precedence over an order in ordemConfirmada.
            if ((r.Tipo == "confirmar" || r.Pela == "varredura") && (seguirOrdemPlano?.Contains(porta) ?? false))
                r = CasamentoCabo.Confirmado(r, null, true);
            else if (completo && r.Lido.Count == r.Plano.Count && ordemConfirmada != null && ordemConfirmada.TryGetValue(porta, out var ordem))
                r = CasamentoCabo.Confirmado(r, ordem, false);
            rs.Add(r);
            // The port's old mappings are removed even when the new result has no OrdemReal, so
            // stale translations do not survive.
            foreach (var k in rxCasado.Keys.Where(k => k.Item1 == porta).ToList())
                rxCasado.Remove(k);
            // Maps each value in OrdemReal to its index. For example, OrdemReal [2,0,1] gives
            // (p,2)→0, (p,0)→1 and (p,1)→2.
            if (r is { Tipo: "casado" or "aviso", OrdemReal: { } ordemReal })
                for (var s = 0; s < ordemReal.Length; s++)
                    rxCasado[(porta, ordemReal[s])] = s;
            // The "semLeitura" result gets no CASAMENTO line, but the sent order is always logged.
            if (r.Tipo != "semLeitura") Registrar("CASAMENTO " + r.Texto);
            Registrar("ORDEM ENVIADA " + CasamentoCabo.OrdemEnviada(r));
            Log("classica: casamento " + r.Texto);
        }
        return rs;
    }

    /// <summary>
    /// Reads n positions for the port from the processor, each as two little-endian 16-bit values.
    /// For example, bytes 00 01 20 00 give (256, 32). Returns null when envioConferido is unset,
    /// when n ≤ 0, or when the read fails.
    /// </summary>
    async Task<List<(int, int)>> XYConferido(int porta, int n)
    {
        if (envioConferido == null || n <= 0) return null;
        try
        {
            var d = await cli.Ler(TipoDestino.Processadora, 0, 0, Reg.Posicao(porta, 0), 4 * n);
            return Enumerable.Range(0, n)
                .Select(i => (d[4 * i] | d[4 * i + 1] << 8, d[4 * i + 2] | d[4 * i + 3] << 8))
                .ToList();
        }
        catch (Exception ex) when (Falha(ex)) { return null; }
    }

    /// <summary>
    /// Positions are fetched only when two plan cards share the same CasamentoCabo.Fisico key and
    /// the chain length equals the plan length. Otherwise Casar receives null for xy.
    /// </summary>
    async Task<CasamentoCabo.Resultado> CasarPorta(int porta, IReadOnlyList<CartaoScr> plano, IReadOnlyList<CasamentoCabo.RxLida> lido)
    {
        var xy = plano.GroupBy(c => CasamentoCabo.Fisico(c)).Any(g => g.Count() > 1) && lido.Count == plano.Count
            ? await XYConferido(porta, lido.Count)
            : null;
        return CasamentoCabo.Casar(porta, plano, lido, xy);
    }

    /// <summary>
    /// Stores the parsed plan that a later CasarGiro call without scr will use.
    /// </summary>
    public void UsarPlanoGiro(byte[] scr) => planoGiro = LeitorScr.Ler(scr);

    /// <summary>
    /// Matches each port named in the requests and turns each request's Rx into its position in
    /// that port's OrdemReal. The method returns either the translated requests or a refusal.
    /// </summary>
    async Task<GiroCasado> CasarGiro(List<GiroClassico.Pedido> pedidos, byte[] scr)
    {
        SortedDictionary<int, List<CartaoScr>> porPorta;
        try
        {
            if (scr != null)
            {
                var tela = LeitorScr.Ler(scr);
                var deitados = pedidos.Where(x => x.Angulo is 90 or 270).Select(x => (x.Porta, x.Rx)).ToHashSet();
                // Cards requested at 90 or 270 degrees are marked Deitado. The result replaces
                // planoGiro and persists for later calls.
                planoGiro = tela with
                {
                    Cartoes = tela.Cartoes.Select(c => deitados.Contains((c.Porta, c.Ordem)) ? c with { Deitado = true } : c).ToList()
                };
            }
            var plano = planoGiro;
            // Without scr and without a stored plan, the caller is told to send the plan first.
            if (plano == null) return Recusado(new { ok = false, precisaEnviar = true, erro = TextoSemPlano });
            porPorta = GravadorClassico.PorPorta(plano, modelo);
        }
        catch (ArgumentException ex)
        {
            return Recusado(Resultado.Erro("Arquivo de tela inválido para o giro: " + ex.Message));
        }

        var res = new List<GiroClassico.Pedido>();
        var rs = new List<CasamentoCabo.Resultado>();
        var nao = new List<object>();
        var textos = new List<string>();
        // A port missing from the plan adds one "foraDoPlano" entry per request but only one line
        // of text.
        foreach (var porta in pedidos.Select(x => x.Porta).Distinct())
        {
            var dela = pedidos.Where(x => x.Porta == porta).ToList();
            if (!porPorta.TryGetValue(porta, out var cartoes))
            {
                foreach (var p in dela)
                    nao.Add(new { porta, ordem = p.Rx, tipo = "foraDoPlano", texto = Rotulo.Porta(porta) + " não está no plano" });
                textos.Add(Rotulo.Porta(porta) + " não está no plano");
                continue;
            }
            var lidas = await LerCadeia(porta, Math.Min(cartoes.Count + 1, 1024));
            var r = await CasarPorta(porta, cartoes, lidas);
            rs.Add(r);
            // A port with no reading aborts the whole call. Requests already translated for
            // earlier ports are discarded.
            if (r.Tipo == "semLeitura")
                return Recusado(new { ok = false, precisaEnviar = true, erro = TextoPrecisaEnviar, casamento = CasamentoCabo.Json(r) });
            Registrar("CASAMENTO (giro) " + r.Texto);
            foreach (var p in dela)
            {
                // The Rx must lie inside the plan's card count and the match must be "casado" or
                // "aviso". For example, Rx 0 with OrdemReal [2,0,1] becomes Rx 1. If IndexOf
                // returns -1, the request falls through to nao.
                int? achado = p.Rx >= 0 && p.Rx < cartoes.Count && r.Tipo is "casado" or "aviso"
                    ? Array.IndexOf(r.OrdemReal, p.Rx)
                    : null;
                if (achado is int o && o >= 0)
                {
                    res.Add(p with { Rx = o });
                    continue;
                }
                nao.Add(new { porta, ordem = p.Rx, tipo = r.Tipo, texto = r.Texto });
                textos.Add($"{Rotulo.Gabinete(p.Rx)} da {Rotulo.Porta(porta)} não girou ({r.Texto})");
            }
        }
        // The first error result is highlighted; if there is none, the first inverted result is.
        var destaque = rs.FirstOrDefault(c => c.Tipo == "erro") ?? rs.FirstOrDefault(c => c.Invertida);
        return new GiroCasado(res, null,
            destaque == null ? null : CasamentoCabo.Json(destaque),
            rs.Select(c => CasamentoCabo.Json(c)).ToList(),
            nao,
            textos.Count == 0 ? null : "Não girei: " + string.Join("; ", textos.Distinct()) + ".");

        // A refusal fills only the response slot and leaves every other field null.
        static GiroCasado Recusado(object resposta) => new(null, resposta, null, null, null, null);
    }

    /// <summary>
    /// Logs the rotation block of each request before and after the write. The antes delegate may
    /// return null, which is logged as "não lido". A failed read after the write is logged with its
    /// message instead of throwing.
    /// </summary>
    async Task RegistrarBlocos(IEnumerable<GiroClassico.Pedido> pedidos, Func<GiroClassico.Pedido, byte[]> antes)
    {
        foreach (var p in pedidos)
        {
            string depois;
            try
            {
                depois = Pacote55AA.Hex(await GravadoresTela.LerDepois(cli, TipoDestino.Receptora, (byte)p.Porta, (ushort)p.Rx, GiroClassico.RegRotacao, GiroClassico.TamBlocoRotacao, default, TimeoutLeituraRx, 1));
            }
            catch (Exception ex) when (Falha(ex)) { depois = "não lido (" + ex.Message + ")"; }
            var a = antes(p);
            Registrar($"GIRO bloco 0x0200009B {Rotulo.Rx(p.Porta, p.Rx)}: antes {(a == null ? "não lido" : Pacote55AA.Hex(a))} · depois {depois}");
        }
    }

    /// <summary>
    /// Translates the request's Rx through the mapping that CasarPortas left. An unmapped request
    /// is returned unchanged.
    /// </summary>
    GiroClassico.Pedido PeloCasamento(GiroClassico.Pedido p) =>
        rxCasado.TryGetValue((p.Porta, p.Rx), out var rx) ? p with { Rx = rx } : p;

    /// <summary>
    /// Increases only when a full EDID pass completes without an unhandled exception.
    /// </summary>
    public int LeiturasEdid { get; private set; }

    /// <summary>
    /// Refuses to run on unsupported models or while another operation is running. Otherwise it
    /// holds the processor busy under "edid" for the whole pass.
    /// </summary>
    public async Task<object> LerEdidsVx1000()
    {
        if (!CamadaVcanSuportada(modelo))
            return Resultado.NaoSuporta("Leitura do EDID pelo DorveFen: só na VX1000 clássica.");
        if (EmOperacao) return new { ok = false, pausado = true, motivo = OperacaoAtual, erro = "A processadora está ocupada (" + OperacaoAtual + "): leia os EDID depois." };
        using var operacao = Ocupar("edid");
        using var quem = ClienteClassico.Quem("edid-seletor", false);
        byte[] antes = null;
        try
        {
            var b = await cli.LerProcessadora(0x13410000, 2);
            // A selector reply without the [input, 07] shape is not kept, so the value restored
            // afterwards comes from RegEntradasVx.SeletorVcanFinal.
            if (EdidVx.SeletorValido(b)) antes = b;
            else Log("classica EDID: seletor lido " + Convert.ToHexString(b) + " sem a forma [entrada, 07]");
        }
        catch (Exception ex) when (Falha(ex)) { Log("classica EDID: seletor 0x13410000 não legível: " + ex.Message); }
        var volta = antes ?? RegEntradasVx.SeletorVcanFinal;
        var lista = new List<EdidEntrada>();
        bool mexeu = false;
        string erroVolta = null;
        try
        {
            foreach (var fonte in ReceitasCamada.FontesVx1000)
            {
                try
                {
                    // The flag is set before the write, so even a first write that throws still
                    // triggers the restore in finally.
                    mexeu = true;
                    await cli.Escrever(TipoDestino.Processadora, 0, 0, 0x13410000, new byte[] { (byte)fonte, 7 }, default, null, 256);
                    EdidEntrada e = null;
                    // Up to two 256-byte reads per input. Content that is neither an EDID nor all
                    // zeros gets one retry before being recorded as invalid.
                    for (int i = 0; i < 2 && e == null; i++)
                    {
                        var r = await cli.LerProcessadora(0x13400000, 256);
                        if (EdidVx.EhEdid(r))
                            e = EdidVx.Decodificar(fonte, r) ?? new EdidEntrada(fonte, "invalido", 0, 0, 0, 0, "", "EDID sem descritor de timing");
                        else if (EdidVx.Zerado(r))
                            e = new EdidEntrada(fonte, "vazio", 0, 0, 0, 0, "", null);
                    }
                    lista.Add(e ?? new EdidEntrada(fonte, "invalido", 0, 0, 0, 0, "", "não veio o EDID depois do cabeçalho"));
                }
                catch (Exception ex) when (Falha(ex))
                {
                    // A failure on one input is recorded as "erro" and the loop moves on to the
                    // next input.
                    lista.Add(new EdidEntrada(fonte, "erro", 0, 0, 0, 0, "", ex.Message));
                }
            }
        }
        finally
        {
            // O seletor volta ao valor de antes da leitura.
            if (mexeu)
            {
                try { await cli.Escrever(TipoDestino.Processadora, 0, 0, 0x13410000, volta, default, null, 256); }
                catch (Exception ex) when (Falha(ex)) { erroVolta = ex.Message; }
            }
        }
        // Records whether the selector was restored and whether the restored value was read
        // beforehand or taken from the fallback.
        edidsVxSeletor = $"seletor 0x13410000 {(erroVolta == null ? "voltou a" : "NÃO voltou a")} {Convert.ToHexString(volta)}"
            + $" ({(antes != null ? "lido antes" : "não legível: o valor que o V-Can deixa")})" + (erroVolta == null ? "" : ": " + erroVolta);
        edidsVx = lista;
        edidsVxEm = DateTime.Now;
        LeiturasEdid++;
        Log("classica EDID: " + string.Join(" · ", lista.Select(e => $"0x{e.Codigo:X2} {EdidVx.Texto(e)}{(e.Nome == "" ? "" : " " + e.Nome)}")) + " · " + edidsVxSeletor);
        // ok requires a successful restore and at least one input whose state is "edid" or
        // "vazio".
        return new { ok = erroVolta == null && lista.Any(e => e.Estado is "edid" or "vazio"), edid = EdidInfo(), erro = erroVolta == null ? null : "O seletor do EDID não voltou: " + erroVolta };
    }

    /// <summary>
    /// Returns null until a first EDID pass has stored results. Codes are formatted as two hex
    /// digits, for example 5 becomes "0x05".
    /// </summary>
    object EdidInfo()
    {
        if (edidsVx == null) return null;
        return new
        {
            lido = true,
            em = edidsVxEm,
            seletor = edidsVxSeletor,
            entradas = edidsVx.Select(e => new
            {
                codigo = e.Codigo,
                hex = $"0x{e.Codigo:X2}",
                estado = e.Estado,
                w = e.W,
                h = e.H,
                hz = e.Hz,
                pixelMhz = e.PixelMhz,
                nome = e.Nome,
                texto = EdidVx.Texto(e),
                erro = e.Erro,
            }).ToArray(),
        };
    }
}
