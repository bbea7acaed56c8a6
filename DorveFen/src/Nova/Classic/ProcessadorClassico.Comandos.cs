/*
 * Turns webview commands into register writes on every port through EscreverEmTodas, then flattens
 * the per-port outcome (ports that answered plus failure messages) into one response via Resposta.
 * Simple commands first pass the Recusar guard, which refuses when EscritaConfirmada is false for
 * the current model. Commands the classic line does not map answer at once with a NaoSuporta
 * message and never touch the device. Screen (.scr) sending builds write steps from the model's
 * recorder and runs them, while the rotation helpers validate requested turns against the sent
 * screen, read each rotation block beforehand, write and apply it afterwards, and read back to
 * verify. GravarBackup reads what a list of steps will overwrite and saves it as indented JSON
 * named by serial and timestamp.
 */
using System.IO;
using System.Text.Json;
using DorveFen;

namespace DorveFen.Nova.Classic;

/// <summary>
/// Implementa <see cref="IProcessador"/> para a linha clássica, em cima do <see cref="ClienteClassico"/>: os comandos do
/// webview viram escritas de registradores em todas as portas. Troca de entrada, EDID e presets ficam com o aviso de sempre.
/// </summary>
public sealed partial class ProcessadorClassico : IProcessador, IAsyncDisposable
{
    /// <summary>Resposta no formato de <see cref="Resultado"/>: toda regra "ok/erro" ficou no <see cref="ClienteClassico"/>, aqui só achata.</summary>
    private static object Resposta((List<int> portas, List<string> falhas) r, object? extra) =>
        r.portas.Count == 0
            ? Resultado.Erro(r.falhas.FirstOrDefault() ?? "Nenhuma porta respondeu.")
            : Resultado.Ok(new { ok = true, portas = r.portas, avisos = r.falhas, dados = extra });

    /// <summary>Guarda do USB na Pro: comando sem escrita confirmada neste modelo é recusado.</summary>
    private bool Recusar(out object r)
    {
        // The refusal object is built on every call, but it only matters when the method returns
        // true; on false the caller goes on and ignores r.
        r = Resultado.NaoSuporta(MotivoProUsb);
        return !EscritaConfirmada(modelo);
    }

    // ----- Comandos ----------------------------------------------------------------------------------------

    public async Task<object> Brilho(double pct)
    {
        if (Recusar(out var recusa))
            return recusa;
        // NaN has to be caught here because Math.Clamp passes NaN through unchanged, and the byte
        // cast below would then get no meaningful value.
        if (double.IsNaN(pct))
            return Resultado.Erro("Brilho inválido.");
        pct = Math.Clamp(pct, 0, 100);
        // Maps 0..100 onto 0..255 with rounding: 40 gives 102, 100 gives 255, and 50 gives 127.5,
        // which the default to-even rounding turns into 128.
        byte b = (byte)Math.Round(pct * 255.0 / 100.0);
        var r = await EscreverEmTodas(Reg.BrilhoGlobal, [b]);
        return Resposta(r, new { brilho = pct, valor = b });
    }

    public async Task<object> PadraoTeste(string tipo)
    {
        if (Recusar(out var recusa))
            return recusa;
        var v = PadroesTeste.Valor(tipo);
        if (v is null)
            return Resultado.NaoSuporta($"Padrão \"{tipo}\" não existe na linha clássica. Disponíveis: {string.Join(", ", PadroesTeste.Suportados)}.");
        // Pattern value 0 is sent as the two bytes 0x00, 0x01; every other value goes as a single
        // byte.
        byte[] valor = v == 0 ? [0x00, 0x01] : [v.Value];
        var r = await EscreverEmTodas(Reg.PadraoTeste, valor);
        return Resposta(r, new { padrao = PadroesTeste.Nome(v.Value) });
    }

    public async Task<object> Preto(bool on)
    {
        if (Recusar(out var recusa))
            return recusa;
        // On writes 0xFF to every port, off writes 0x00.
        var r = await EscreverEmTodas(Reg.Preto, [on ? (byte)0xFF : (byte)0x00]);
        return Resposta(r, new { preto = on });
    }

    public async Task<object> Congelar(bool on)
    {
        if (Recusar(out var recusa))
            return recusa;
        // Same on/off encoding as Preto, written to the freeze register.
        var r = await EscreverEmTodas(Reg.Congelar, [on ? (byte)0xFF : (byte)0x00]);
        return Resposta(r, new { congelado = on });
    }

    /// <summary>
    /// Input switching, EDID and the three preset methods all return an already completed task
    /// holding NaoSuporta, whatever the arguments.
    /// </summary>
    public Task<object> Entrada(string id) =>
        Task.FromResult<object>(Resultado.NaoSuporta(
            "Troca de entrada: Na linha clássica isso fica no painel do aparelho ou no V-Can (protocolo diferente, ainda não mapeado)."));

    public Task<object> Edid(int w, int h, double hz) =>
        Task.FromResult<object>(Resultado.NaoSuporta(
            "EDID/resolução de entrada: Na linha clássica isso fica no painel do aparelho ou no V-Can (protocolo diferente, ainda não mapeado)."));

    public Task<object> Presets() =>
        Task.FromResult<object>(Resultado.NaoSuporta(
            "Presets: Na linha clássica isso fica no painel do aparelho ou no V-Can (protocolo diferente, ainda não mapeado)."));

    public Task<object> CarregarPreset(string id) =>
        Task.FromResult<object>(Resultado.NaoSuporta(
            "Presets: Na linha clássica isso fica no painel do aparelho ou no V-Can (protocolo diferente, ainda não mapeado)."));

    public Task<object> SalvarPreset(string nome) =>
        Task.FromResult<object>(Resultado.NaoSuporta(
            "Presets: Na linha clássica isso fica no painel do aparelho ou no V-Can (protocolo diferente, ainda não mapeado)."));

    /// <summary>Envio da tela (.scr) pelo gravador do modelo; modelo sem gravador ou com gravador experimental é recusado.</summary>
    public async Task<object> EnviarTela(byte[] scr, bool salvarNoReceiver)
    {
        // Both disposables live for the whole method, so they are released on every return path,
        // including the two refusals below.
        using var operacao = Ocupar("envio");
        using var quem = ClienteClassico.Quem("envio (.scr)", true);
        var gravador = GravadoresTela.Para(modelo);
        if (gravador is null)
            return Resultado.NaoSuporta(GravadoresTela.MotivoSem(modelo.Nome));
        // The experimental case returns an anonymous object rather than a Resultado, with
        // precisaDireto set so the caller can steer the user to the direct-send route.
        if (gravador.Experimental)
            return new { ok = false, suporta = false, precisaDireto = true,
                erro = "Na " + modelo.Nome + " clássica o envio direto ainda é experimental: use \"Enviar direto\" na Configuração de tela (com confirmação) ou \"Usar o NovaLCT\"." };
        IReadOnlyList<PassoEscrita> passos;
        // Only ErroClassico and ArgumentException from Montar become an error response; any other
        // exception propagates to the caller.
        try { passos = gravador.Montar(scr, modelo); }
        catch (Exception ex) when (ex is ErroClassico or ArgumentException) { return Resultado.Erro("Não deu para montar a gravação: " + ex.Message); }
        // Runs the built steps with no cancellation token.
        return await GravadoresTela.Executar(cli, passos, null, CancellationToken.None, 256, null);
    }

    /// <summary>Última gravação de backup feita (null se nenhuma nesta sessão).</summary>
    public string? UltimoBackup { get; private set; }

    private static bool OkDe(object r, out string erro)
    {
        // Serializing to JSON lets this inspect any response shape, Resultado or anonymous object
        // alike; ok must be the literal true, and a missing erro yields an empty string.
        var e = JsonSerializer.SerializeToElement(r);
        erro = e.TryGetProperty("erro", out var er) ? er.GetString() ?? "" : "";
        return e.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True;
    }

    /// <summary>Giros pedidos na mesma tela do envio: modelo suporta, combinação liberada, confirmação marcada, até 512,
    /// sem repetido, ângulo válido e cada (porta, ordem) pedido tem placa na tela. Devolve o motivo da recusa ou null.</summary>
    private object? ValidarGirosDaTela(List<GiroClassico.Pedido> giros, TelaScr tela, string? confirmacao)
    {
        // Checks run in a fixed order and the first failure is returned; null means every check
        // passed.
        if (!GiroSuportado(modelo)) return Resultado.NaoSuporta(MsgGiroSo);
        if (!Liberado("giro")) return RecusaCombinacao();
        if (confirmacao != GiroClassico.TextoConfirmacao)
            return new { ok = false, precisaConfirmar = true, erro = "Envio com giro recusado: falta a confirmação do giro na tela." };
        if (giros.Count > 512) return Resultado.Erro("Gabinetes demais num giro só (máx. 512).");
        // Duplicates are judged by (Porta, Rx) only, so port 1 receiver 3 requested twice with
        // different angles is still rejected.
        if (giros.Select(p => (p.Porta, p.Rx)).Distinct().Count() != giros.Count)
            return Resultado.Erro("O mesmo gabinete aparece duas vezes no giro.");
        // Screen cards are keyed by (Porta, Ordem) and matched against each request's (Porta, Rx).
        var temNaTela = tela.Cartoes.Select(c => (c.Porta, c.Ordem)).ToHashSet();
        foreach (var p in giros)
        {
            // Within each request the angle is checked before presence on the screen;
            // GiroClassico.Valor returns null for an angle it does not accept.
            if (GiroClassico.Valor(p.Angulo) is null)
                return Resultado.Erro($"Ângulo {p.Angulo}° não existe: use 0, 90, 180 ou 270.");
            if (!temNaTela.Contains((p.Porta, p.Rx)))
                return Resultado.Erro(Nome(p) + " não está na tela enviada (porta + ordem do cabo).");
        }
        return null;
    }

    private static object? OrdemCaboJson(GravadorClassico.OrdemCabo? o) => o is null ? null : new { porta = o.Porta, ordemReal = o.OrdemReal, texto = o.Texto };

    /// <summary>Lê o bloco de rotação (0x0200009B) das receptoras que vão girar; leitura que falhou fica fora da lista.</summary>
    private async Task<List<ItemGiro>> LerGirosAntes(List<GiroClassico.Pedido> giros)
    {
        // Receivers are read one after another; a read failure accepted by Falha drops that
        // receiver silently, so the list can be shorter than giros.
        var antes = new List<ItemGiro>();
        foreach (var p in giros)
        {
            try { antes.Add(new ItemGiro(p.Porta, p.Rx, $"0x{GiroClassico.RegRotacao:X8}",
                Pacote55AA.Hex(await GravadoresTela.LerDepois(cli, TipoDestino.Receptora, (byte)p.Porta, (ushort)p.Rx, GiroClassico.RegRotacao, GiroClassico.TamBlocoRotacao,
                    CancellationToken.None, TimeoutLeituraRx, 1)))); }
            catch (Exception ex) when (Falha(ex)) { }
        }
        return antes;
    }

    /// <summary>Rotação no mesmo destino do envio: escreve o bloco de cada receptora, aplica, registra os blocos e
    /// confere lendo de volta.</summary>
    private async Task<object?> GirarDepoisDoEnvio(List<GiroClassico.Pedido> giros, List<ItemGiro> antes, string arq)
    {
        // Released in the finally below, so it is freed on every exit, exceptions included.
        var quem = ClienteClassico.Quem("giro do envio", false);
        try
        {
            // The current angle comes from the first byte of each block read earlier; ToDictionary
            // needs each (Porta, Rx) to appear only once in antes.
            var atual = antes.ToDictionary(i => (i.Porta, i.Rx), i => GiroClassico.Angulo(Convert.FromHexString(i.Hex)[0]));
            // mudar copies every request, so each requested receiver is written even if it already
            // had the angle; the "nada a girar" text below therefore only appears when giros is
            // empty.
            var mudar = new List<GiroClassico.Pedido>(giros);
            foreach (var p in giros)
            {
                // Logs "falhou" when there was no earlier read, and "valor fora de 0..3" when the
                // first byte maps to no angle.
                var lido = !atual.TryGetValue((p.Porta, p.Rx), out var v) ? "falhou" : v is null ? "valor fora de 0..3" : $"{v}°";
                Registrar($"GIRO {Rotulo.Rx(p.Porta, p.Rx)}: plano {p.Angulo}°, lido {lido} → escrito");
            }
            if (mudar.Count > 0)
            {
                // Blocos de 100 B lidos antes do envio; receptora sem bloco é relida e, se falhar, usa o bloco da captura.
                var bloco = antes.Where(i => Convert.FromHexString(i.Hex) is { Length: 100 })
                    .GroupBy(i => (i.Porta, i.Rx)).ToDictionary(g => g.Key, g => Convert.FromHexString(g.First().Hex));
                // Receivers whose earlier read failed or returned a block of the wrong size land
                // here for a second read.
                var semBloco = mudar.Where(p => !bloco.ContainsKey((p.Porta, p.Rx))).ToList();
                // One shared delay before the rereads, taken only when at least one block is
                // missing.
                if (semBloco.Count > 0) await Task.Delay(GravadoresTela.EsperaReleituraMs);
                var daCaptura = new HashSet<(int, int)>();
                foreach (var p in semBloco)
                {
                    // The reread uses the same register, block size, timeout and single attempt as
                    // LerGirosAntes.
                    try { bloco[(p.Porta, p.Rx)] = await GravadoresTela.LerDepois(cli, TipoDestino.Receptora, (byte)p.Porta, (ushort)p.Rx,
                        GiroClassico.RegRotacao, GiroClassico.TamBlocoRotacao, CancellationToken.None, TimeoutLeituraRx, 1); }
                    catch (Exception ex) when (Falha(ex))
                    {
                        bloco[(p.Porta, p.Rx)] = GiroClassico.BlocoRotacaoCaptura();   // só se o aparelho não deu o bloco dessa receptora
                        daCaptura.Add((p.Porta, p.Rx));
                        Registrar($"GIRO {Rotulo.Rx(p.Porta, p.Rx)}: o bloco 0x0200009B não foi lido ({ex.Message}); escrevo o bloco de 100 B da captura com o giro do plano");
                    }
                }
                // Each block step has Conferir turned off; reading back happens afterwards in
                // ConferirGiro, and capture-based steps are labelled as such.
                var passos = mudar.Select(p => daCaptura.Contains((p.Porta, p.Rx))
                    ? GiroClassico.PassoBloco((byte)p.Porta, (ushort)p.Rx, GiroClassico.Valor(p.Angulo)!.Value, bloco[(p.Porta, p.Rx)],
                        Rotulo.Rx(p.Porta, p.Rx) + " (" + GiroClassico.Rotulo(p.Angulo) + ", bloco da captura)") with { Conferir = false }
                    : GiroClassico.PassoBloco((byte)p.Porta, (ushort)p.Rx, GiroClassico.Valor(p.Angulo)!.Value, bloco[(p.Porta, p.Rx)],
                        Rotulo.Rx(p.Porta, p.Rx) + " (" + GiroClassico.Rotulo(p.Angulo) + ")") with { Conferir = false })
                    .ToList();
                // The apply step is appended last so it runs only after every block has been
                // written.
                passos.Add(GiroClassico.Aplicar());
                var r = await ExecutarGiro(passos, "giro do envio");
                // Blocks are recorded even when execution failed; receivers written from the
                // capture block are recorded with null.
                await RegistrarBlocos(mudar, p => daCaptura.Contains((p.Porta, p.Rx)) ? null : bloco.TryGetValue((p.Porta, p.Rx), out var b) ? b : null);
                if (!OkDe(r, out var erroExec))
                {
                    // The "não bate" substring in the error decides whether the rcfg path is
                    // offered; the pending cabinets come from the step where execution stopped.
                    var precisaRcfg = erroExec.Contains("não bate");
                    var pendentesRcfg = precisaRcfg ? GabinetesRcfg(PassoQueParou(erroExec, passos)) : [];
                    var log = Registrar($"GIRO do envio parou ({erroExec}) · backup {Path.GetFileName(arq)}"
                        + (pendentesRcfg.Count > 0 ? " · precisa do rcfg" : ""));
                    // A stopped execution reports escritos = 0 and still offers restore from the
                    // backup file.
                    return new { ok = false, erro = erroExec + (pendentesRcfg.Count > 0
                        ? " " + GiroClassico.TextoPrecisaRcfgFrase : ""), escritos = 0, podeRestaurar = true,
                        podeCaminho2 = precisaRcfg, naoPegou = precisaRcfg, precisaRcfg = pendentesRcfg.Count > 0, gabinetesRcfg = pendentesRcfg,
                        backup = Path.GetFileName(arq), registro = log };
                }
            }
            // Confere, lendo de volta, as receptoras do giro.
            var falhosConfere = new List<GiroClassico.Pedido>();
            // Every request is verified, not only the ones written, and the mismatches are
            // collected in falhosConfere.
            var (lidosRx, errosRx) = await ConferirGiro(giros, falhosConfere);
            var descRx = mudar.Count == 0 ? "nada a girar (a VX já tinha o giro pedido)"
                : string.Join(", ", mudar.Select(p => $"{Nome(p)} → {GiroClassico.Rotulo(p.Angulo)}"));
            // At most four read-back errors go into the log, and at most six into the response
            // below.
            var logRx = Registrar("GIRO no envio, caminho 1: " + descRx + (errosRx.Count == 0 ? " · ✓ confere"
                : " · leitura de volta NÃO bate: " + string.Join("; ", errosRx.Take(4))));
            if (errosRx.Count > 0)
            {
                var precisaRcfg = falhosConfere.Select(p => (object)PrecisaRcfg(p.Porta, p.Rx)).ToList();
                return new { ok = false, naoPegou = true, podeCaminho2 = true, podeRestaurar = true, caminho = 1,
                    erro = string.Join("; ", errosRx.Take(6)) + " " + GiroClassico.TextoPrecisaRcfgFrase,
                    lidos = lidosRx, escritos = mudar.Count, precisaRcfg = precisaRcfg.Count > 0, gabinetesRcfg = precisaRcfg,
                    backup = Path.GetFileName(arq), registro = logRx };
            }
            // Restore is offered only when something was actually written.
            return new { ok = true, conferido = true, caminho = 1, lidos = lidosRx, escritos = mudar.Count,
                podeRestaurar = mudar.Count > 0, backup = Path.GetFileName(arq), registro = logRx, sentido = GiroClassico.Sentido };
        }
        finally { quem.Dispose(); }
    }

    /// <summary>
    /// Any logging failure is swallowed so that logging never breaks a command.
    /// </summary>
    private static void Log(string m) { try { MainForm.Log(m); } catch { } }

    /// <summary>Backup do que os passos vão mexer, lido do aparelho antes da escrita: passo para todas as portas ou receptoras
    /// guarda os próprios dados; processadora é lida direto; receptora com timeout curto, e leitura que falhou fica com hex null.
    /// A topologia entra quando dá para ler.</summary>
    private async Task<string> GravarBackup(IReadOnlyList<PassoEscrita> passos, string prefixo = "backup", List<ItemGiro>? giros = null)
    {
        var itens = new List<ItemBackup>();
        foreach (var p in passos)
        {
            string? hex = null;
            // Broadcast steps (port 0xFF or receiver 0xFFFF) save their own outgoing data as hex,
            // since there is no single target to read back.
            if (p.Porta == 0xFF || p.Receptora == 0xFFFF)
                hex = Pacote55AA.Hex(p.Dados);   // passo para todas: não precisa ler nada
            else if (p.Tipo == TipoDestino.Processadora)
                hex = Pacote55AA.Hex(await cli.Ler(p.Tipo, 0, 0, p.Endereco, p.Dados.Length));
            else
            {
                // Receiver reads use TimeoutSonda and a single attempt; a failure accepted by
                // Falha leaves hex null for that item.
                try { hex = Pacote55AA.Hex(await cli.Ler(p.Tipo, p.Porta, p.Receptora, p.Endereco, p.Dados.Length, CancellationToken.None, TimeoutSonda, 1)); }
                catch (Exception ex) when (Falha(ex)) { }   // leitura falhou: o passo fica sem prévia
            }
            itens.Add(new ItemBackup((int)p.Tipo, p.Porta, p.Receptora, $"0x{p.Endereco:X8}", hex, p.Oque, p.Conferir, p.TodasProcessadoras));
        }
        JsonElement? topo = null;
        // Topology is optional: a failure accepted by Falha leaves topo null and the backup is
        // still written.
        try { topo = JsonSerializer.SerializeToElement(await Topologia()); } catch (Exception ex) when (Falha(ex)) { }
        var arquivo = new ArquivoBackup(FormatoBackup, 1, modelo.Nome, modelo.Id, Info.Serie, $"{cli.Transporte.Tipo} {cli.Transporte.Endereco}", DateTime.Now, topo, itens, giros);
        Directory.CreateDirectory(PastaBackup);
        // Characters that are invalid in file names become '_', so serial "AB/12" gives "AB_12"; a
        // null or empty serial becomes "sem-serie".
        var seguro = string.Concat((string.IsNullOrEmpty(Info.Serie) ? "sem-serie" : Info.Serie).Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch));
        // The timestamp has one-second resolution, which is why the loop below exists.
        var arq = Path.Combine(PastaBackup, $"{prefixo}-{seguro}-{DateTime.Now:yyyyMMdd-HHmmss}.json");
        for (var n = 2; File.Exists(arq); n++)   // dois envios da mesma serie no MESMO segundo: nao sobrescreve o anterior
            arq = Path.Combine(PastaBackup, $"{prefixo}-{seguro}-{DateTime.Now:yyyyMMdd-HHmmss}-{n}.json");
        // The file is written indented, and the full path is returned for callers that report or
        // restore it.
        await File.WriteAllTextAsync(arq, JsonSerializer.Serialize(arquivo, new JsonSerializerOptions { WriteIndented = true }));
        return arq;
    }
}
