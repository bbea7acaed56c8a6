/*
 * Reads and writes the layer state of a classic VX1000 processor through the client cli.
 * LerEntradasVx1000 combines several reads into anonymous result objects: the input list at
 * 0x13010000/0x13010001, the 160-byte block at 0x13020000 (byte 20 is the current source, window 1
 * is decoded by ReceitasCamada), the screen size and the measured signal. Conferir13 re-reads the
 * 0x13020000 block after a write. RestaurarCamada loads a JSON file written by GuardarCamada,
 * checks its model, serial and coherence, writes the bytes back and confirms them. Escrita13 keeps
 * a rolling record of the last 300 writes to the 0x13 area, shared with Escritas13 under a lock,
 * and IniciarVigia replaces any running background watch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace DorveFen.Nova.Classic;

public sealed partial class ProcessadorClassico
{
    /// <summary>Inputs of the VX1000: the list with signal and size, the current
    /// source, the layer, the screen, the measured signal and the EDIDs.</summary>
    internal async Task<EntradasVx> LerEntradasVx1000(int w, int h, double? hz, int? sinalBruto)
    {
        // Each entry holds the input code, the signal flag (null when the byte is neither 0 nor 1)
        // and the width and height from the list.
        List<(int Codigo, bool? Sinal, int W, int H)> lista = new();
        string? erroLista = null;
        try
        {
            // One byte at 0x13010000 gives the entry count; a count outside 1..16 throws, and the
            // catch below turns that into the fallback list.
            var qtd = await cli.LerProcessadora(0x13010000u, 1);
            int n = qtd[0];
            if (n < 1 || n > 16)
                throw new ErroClassico($"quantidade de entradas {n}", null, "");
            // Entries are 32 bytes each, so n = 3 reads 96 bytes starting at 0x13010001.
            var lidos = await LerConferido(0x13010001u, n * 32, CancellationToken.None);
            for (var i = 0; i < n; i++)
            {
                var o = i * 32;
                // Entry layout: byte 0 is the code, byte 2 is the signal flag, and bytes 3–4 and
                // 5–6 are width and height, low byte first; since << binds tighter than |, bytes
                // 0x80, 0x07 give 0x0780 = 1920.
                lista.Add((lidos[o], lidos[o + 2] == 1 ? true : lidos[o + 2] == 0 ? false : (bool?)null,
                    lidos[o + 3] | lidos[o + 4] << 8, lidos[o + 5] | lidos[o + 6] << 8));
            }
        }
        catch (Exception ex) when (Falha(ex))
        {
            // The message is kept for info.erroLista, and the list is cleared so a partly filled
            // list is never used.
            erroLista = ex.Message;
            lista.Clear();
        }
        // With no usable list, the fixed FontesVx1000 codes are used with unknown signal and size
        // 0×0.
        if (lista.Count == 0)
            lista = ReceitasCamada.FontesVx1000.Select(c => (Codigo: c, Sinal: (bool?)null, W: 0, H: 0)).ToList();

        byte[]? bloco = null;
        try
        {
            bloco = await LerConferido(0x13020000u, 160, CancellationToken.None);
            // An incoherent block is dropped like a failed read, so fonte, camada and the current
            // entry all end up null.
            if (ReceitasCamada.Incoerente(bloco) is not null)
                bloco = null;
        }
        catch (Exception ex) when (Falha(ex)) { }
        // Byte 20 of the block is the current source code.
        int? fonte = bloco?[20];
        var (tw, th) = await TamanhoTela();
        var medido = await LerSinalMedidoVx(fonte);
        // A measured signal overrides the caller's size; hz keeps the caller's value when the
        // measurement has no rate.
        if (medido is { } m)
        {
            w = m.Item1;
            h = m.Item2;
            hz = m.Item3 ?? hz;
        }

        var edids = edidsVx;
        var entradas = lista.Select(e =>
        {
            var atual = e.Codigo == fonte;
            // For the current input the list flag wins; if it is null, a raw signal is used when
            // given, else a nonzero size. For example Sinal null, sinalBruto null and 1920×1080
            // give true. Other inputs keep the list flag, which may be null.
            bool? sinal = atual ? e.Sinal ?? (sinalBruto.HasValue ? sinalBruto != 0 : w > 0 && h > 0) : e.Sinal;
            // EDIDs are matched by input code; the result is null when edidsVx is null or has no
            // match.
            var edid = edids?.FirstOrDefault(x => x.Codigo == e.Codigo);
            return (object)new
            {
                // Only the current input reports the measured or caller size and hz. Others report
                // the list size and a null hz, while lista always carries the raw list size.
                id = e.Codigo.ToString(), codigo = e.Codigo, hex = $"0x{e.Codigo:X2}",
                nome = ReceitasCamada.NomeEntrada(e.Codigo), nomeConfirmado = ReceitasCamada.NomeConfirmado(e.Codigo),
                atual, sinal,
                w = atual ? w : e.W, h = atual ? h : e.H, hz = atual ? hz : null,
                lista = new { w = e.W, h = e.H },
                capacidade = "",
                edid = edid is null ? null : new { estado = edid.Estado, w = edid.W, h = edid.H, hz = edid.Hz, nome = edid.Nome, texto = EdidVx.Texto(edid) }
            };
        }).ToArray();

        // Window 1 is decoded only from a block that was read and judged coherent.
        JanelaVideo? janela = bloco is null ? null : ReceitasCamada.Janela1(bloco);
        // The combination warning is built only when "camada" is not among the validated
        // resources.
        var validada = RecursosValidados().Contains("camada");
        var info = new
        {
            fontes = lista.Select(e => e.Codigo).ToArray(),
            fonte,
            camada = janela is { } jv ? new { w = jv.W, h = jv.H, x = jv.X, y = jv.Y, ligada = bloco![16] == 1, fonte } : null,
            tela = new { w = tw, h = th },
            sinal = medido is { } s ? new { w = s.Item1, h = s.Item2, hz = s.Item3, origem = s.Item4, fonte } : null,
            edid = EdidInfo(),
            recursosTeste = Liberado("camada"),
            validada,
            avisoCombinacao = validada ? null : Validados.Aviso(modelo.Nome, ModelosReceptoras()),
            erroLista,
            entradaVoltou,
            backupEntrada = backupEntradaTxt
        };
        // The backup registers are read only while backupEntradaTxt is null. info already captured
        // the old value, so on that first call backupEntrada in the result is still null.
        if (backupEntradaTxt is null)
            await LerBackupEntrada("ao conectar");
        // lista and entradas come from the same Select in the same order, so the index lines up. A
        // null or unlisted fonte gives -1 and therefore no current entry.
        var indice = lista.FindIndex(e => e.Codigo == fonte);
        return new EntradasVx(indice >= 0 ? entradas[indice] : null, entradas, info);
    }

    /// <summary>Reads the <c>0x13020000</c> block (160 bytes) and logs it in hex.</summary>
    private async Task<byte[]?> Ler13(string oque)
    {
        var bloco = await LerConferido(0x13020000u, 160, CancellationToken.None);
        // Read exceptions propagate to the caller; only a successful read is logged, with the
        // label and the whole block in hex.
        Cru13($"{oque} 0x{0x13020000u:X8} ({bloco.Length} B): {Convert.ToHexString(bloco)}");
        return bloco;
    }

    /// <summary>Re-reads <c>0x13020000</c> until it matches <paramref name="esperado"/>,
    /// waiting before each read. Returns the last block read and, when the read
    /// failed, the reason.</summary>
    private async Task<(bool Confere, byte[]? Lido, string? Motivo)> Conferir13(byte[] esperado, bool semFonte = false)
    {
        byte[]? lido = null;
        string? motivo = null;
        // At least one attempt runs even when Releituras0220 is zero or negative, and each attempt
        // first waits Espera0220Ms.
        for (var t = 0; t < Math.Max(1, Releituras0220); t++)
        {
            await Task.Delay(Espera0220Ms);
            try
            {
                lido = await Ler13("leu de volta");
                // Motivo is cleared after every successful read, so it survives only when the last
                // attempt failed; Lido still keeps the last successful read in that case.
                motivo = null;
                // semFonte picks ConfereSemFonte instead of the full Confere comparison.
                if (semFonte ? ReceitasCamada.ConfereSemFonte(esperado, lido) : ReceitasCamada.Confere(esperado, lido))
                    return (true, lido, null);
            }
            catch (Exception ex) when (Falha(ex))
            {
                motivo = ex.Message;
                Cru13("leitura de volta falhou: " + ex.Message);
            }
        }
        return (false, lido, motivo);
    }

    private static string Txt(JanelaVideo j) => ReceitasCamada.Txt(j);

    /// <summary>
    /// Logs window 1 and the hex of bytes 16..36 before and after a write, showing "?" when there
    /// is no prior reading.
    /// </summary>
    private void RegistrarEscrita13(string oque, byte[]? antes, byte[] depois)
        => Registrar($"CAMADA {oque} 0x13020000: antes {(antes is null ? "?" : Txt(ReceitasCamada.Janela1(antes)))} → depois {Txt(ReceitasCamada.Janela1(depois))} · 16..36 antes {(antes is null ? "?" : ReceitasCamada.Hex16a36(antes))} depois {ReceitasCamada.Hex16a36(depois)}");

    /// <summary>Layer result for a rejected request.</summary>
    private object CamadaRecusada(int w, int h, int x, int y, string motivo, List<string> avisos,
        string? blocoLido = null, bool recursoTeste = false) => new
    {
        ok = false, automatica = true, ajustada = false, pelopainel = true,
        conferido = false, recursoTeste,
        painel = new { w, h, x, y, modo = "Custom" },
        motivo, mensagem = motivo + " " + MsgCamadaPainel(w, h, x, y),
        erro = motivo + " " + MsgCamadaPainel(w, h, x, y),
        blocoLido, avisos, cru = cru13,
        podeRestaurarCamada = UltimaCamada is not null, arquivo = UltimaCamada is null ? null : Path.GetFileName(UltimaCamada)
    };

    /// <summary>Input result for a rejected switch: says it was not applied and
    /// that "Restaurar a camada" goes back to the layer before.</summary>
    private object EntradaRecusada(string motivo, List<string> avisos,
        string? blocoLido = null, bool recursoTeste = false) => new
    {
        ok = false, automatica = true, ajustada = false, pelopainel = true,
        conferido = false, recursoTeste, entrada = true,
        motivo, mensagem = motivo + " Troca de entrada: aguardando correção (próxima build). " +
            "No DorveFen, \"Restaurar a camada\" volta à de antes.",
        erro = motivo + " Troca de entrada: aguardando correção (próxima build). " +
            "No DorveFen, \"Restaurar a camada\" volta à de antes.",
        blocoLido, avisos, cru = cru13,
        podeRestaurarCamada = UltimaCamada is not null, arquivo = UltimaCamada is null ? null : Path.GetFileName(UltimaCamada)
    };

    /// <summary>
    /// Wraps the size and position in a JanelaVideo and delegates to AjustarVcan together with the
    /// optional on-state and source.
    /// </summary>
    public Task<object> AjustarCamadaVcan(int w, int h, int x, int y, bool? ligada = null, int? fonte = null)
        => AjustarVcan(new JanelaVideo(w, h, x, y), ligada, fonte);

    /// <summary>Source switch alone, with no new window.</summary>
    public Task<object> TrocarEntradaVcan(int fonte) => AjustarVcan(null, null, fonte);

    /// <summary>Writes back the saved <c>0x13020000</c> block byte for byte and
    /// reads it back to confirm.</summary>
    private async Task<(bool Ok, string Erro)> RestaurarBloco13(byte[] bloco, byte[]? atual)
    {
        try
        {
            // A failed write returns at once with the exception message, and no read-back is
            // attempted.
            await Escrever13(0x13020000u, bloco);
        }
        catch (Exception ex) when (Falha(ex))
        {
            Registrar("CAMADA restaurar: escrita falhou (" + ex.Message + ")");
            return (false, ex.Message);
        }
        RegistrarEscrita13("restaurar", atual, bloco);
        // The confirmation uses the full comparison, because semFonte keeps its default of false.
        var (ok, relido, motivo) = await Conferir13(bloco);
        var linha = relido is null ? "não lida (" + motivo + ")" : Convert.ToHexString(relido);
        Registrar("CAMADA restaurada 0x13020000: " + Convert.ToHexString(bloco) + " · lida de volta " + linha + (ok ? " · ✓ confere" : " · NÃO bate"));
        // If window 1 came back but other bytes of the block differ from the backup, log it.
        if (ok && relido is not null && !relido.AsSpan().SequenceEqual(bloco))
            Cru13("a janela 1 voltou; outros bytes do bloco (lixo) diferem do guardado");
        // Erro is empty on success. Otherwise it holds either the read-back failure reason or the
        // window 1 that was actually read.
        return (ok, ok ? "" : relido is null ? "não li de volta: " + motivo : "li " + Txt(ReceitasCamada.Janela1(relido)));
    }

    // ---- Backup of the changed data (hex) ---------------------------------------

    private string SerieArquivo => string.Concat((string.IsNullOrEmpty(Info.Serie) ? "sem-serie" : Info.Serie)
        .Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch));

    private string? UltimoArquivoCamada()
    {
        if (!Directory.Exists(PastaBackup))
            return null;
        // Picks the most recently written file whose name carries this processor's serial; null
        // when the folder or such files are missing.
        return Directory.GetFiles(PastaBackup, "camada-" + SerieArquivo + "-*.json")
            .OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();
    }

    private async Task<string> GuardarCamada(byte[] bloco, string bloco2, JanelaVideo j, string alvo)
    {
        Directory.CreateDirectory(PastaBackup);
        // Names have one-second resolution; an existing name gets a counter suffix starting at -2,
        // then -3 and so on.
        var arq = Path.Combine(PastaBackup, $"camada-{SerieArquivo}-{DateTime.Now:yyyyMMdd-HHmmss}.json");
        for (var t = 2; File.Exists(arq); t++)
            arq = Path.Combine(PastaBackup, $"camada-{SerieArquivo}-{DateTime.Now:yyyyMMdd-HHmmss}-{t}.json");
        // Stores the block as hex plus the decoded window, the transport and the target, so
        // RestaurarCamada can check model and serial later.
        var a = new ArquivoCamada(FormatoCamada, 1, modelo.Nome, modelo.Id,
            Info.Serie, cli.Transporte.Tipo + " " + cli.Transporte.Endereco, DateTime.Now,
            Convert.ToHexString(bloco), bloco2, j.W, j.H, j.X, j.Y, alvo);
        await File.WriteAllTextAsync(arq, JsonSerializer.Serialize(a, new JsonSerializerOptions { WriteIndented = true }));
        return arq;
    }

    /// <summary>Writes a saved layer file back to the processor: the given file,
    /// or else the latest one of this processor.</summary>
    public async Task<object> RestaurarCamada(string? arquivo = null)
    {
        // The "camada" occupation is held until the method returns, including the early error
        // returns.
        using var operacao = Ocupar("camada");
        // cru13 is reset so the returned cru contains only this restore's log.
        cru13 = new();
        if (!CamadaVcanSuportada(modelo))
            return Resultado.NaoSuporta("Restaurar a camada: só na VX1000 clássica.");
        // Only the file name of the argument is kept and joined to PastaBackup. Without an
        // argument, UltimaCamada is tried first, then the newest file on disk.
        var arq = !string.IsNullOrWhiteSpace(arquivo)
            ? Path.Combine(PastaBackup, Path.GetFileName(arquivo.Trim()))
            : UltimaCamada ?? UltimoArquivoCamada();
        if (arq is null || !File.Exists(arq))
            return Resultado.Erro("Não há camada guardada desta processadora para restaurar.");
        ArquivoCamada? a;
        try
        {
            a = JsonSerializer.Deserialize<ArquivoCamada>(await File.ReadAllTextAsync(arq));
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return Resultado.Erro("Arquivo da camada ilegível: " + ex.Message);
        }
        if (a is null || a.Formato != FormatoCamada)
            return Resultado.Erro("Arquivo não é uma camada guardada pelo DorveFen.");
        // The model id must always match; serials are compared only when both are non-empty.
        if (a.IdModelo != modelo.Id ||
            (!string.IsNullOrEmpty(a.Serie) && !string.IsNullOrEmpty(Info.Serie) && a.Serie != Info.Serie))
            return Resultado.Erro($"Esta camada é de outra processadora ({a.Modelo} {a.Serie}); a conectada é {modelo.Nome} {Info.Serie}.");
        byte[] bloco;
        try
        {
            // A null Bloco becomes an empty array, which is then judged by Incoerente.
            bloco = Convert.FromHexString(a.Bloco ?? "");
        }
        catch (FormatException)
        {
            return Resultado.Erro("Arquivo da camada com bloco inválido.");
        }
        var incoerente = ReceitasCamada.Incoerente(bloco);
        if (incoerente is not null)
            return Resultado.Erro("Arquivo da camada com bloco incoerente (" + incoerente + ").");

        // Reading the current one is for the record (what it was before); a reading
        // miss does not block writing back the saved file.
        byte[]? atual = null;
        try
        {
            atual = await Ler13("leu antes de restaurar");
        }
        catch (Exception ex) when (Falha(ex))
        {
            Cru13("leitura antes de restaurar falhou: " + ex.Message);
        }
        using var quem = ClienteClassico.Quem("restaurar", false);
        var (ok, erroW) = await RestaurarBloco13(bloco, atual);
        // camada13Ajustada is cleared whether or not the restore confirmed.
        camada13Ajustada = null;
        var j = ReceitasCamada.Janela1(bloco);
        if (!ok)
            return new { ok = false, erro = "A restauração da camada não confirmou (" + erroW + "). Aguardando correção (próxima build); tente \"Restaurar a camada\" de novo.", arquivo = Path.GetFileName(arq), cru = cru13 };
        return new { ok = true, restaurada = true, conferido = true, arquivo = Path.GetFileName(arq), camada = new { w = j.W, h = j.H, x = j.X, y = j.Y }, mensagem = "Camada restaurada: " + Txt(j) + " ✓ Confere", cru = cru13 };
    }

    // ---- Register of the writes -------------------------------------------------

    /// <summary>The last writes to the 0x13 area (at most 300), with the source
    /// byte when the block written was <c>0x13020000</c>.</summary>
    internal List<(DateTime Quando, uint Endereco, string Quem, int? Fonte)> Escritas13()
    { lock (escritas13) return escritas13.ToList(); }

    private void Escrita13(uint end, byte[] d, string quem)
    {
        // A source byte is recorded only for writes to 0x13020000 longer than 20 bytes.
        int? fonte = end == 0x13020000u && d.Length > 20 ? d[20] : null;
        var quando = DateTime.Now;
        lock (escritas13)
        {
            escritas13.Add((quando, end, quem, fonte));
            // The oldest entry is removed once the count passes 300, which keeps the list at 300
            // at most.
            if (escritas13.Count > 300)
                escritas13.RemoveAt(0);
        }
        // The log suffix shows the source byte when known, otherwise the full hex for writes of 8
        // bytes or less, and nothing for longer writes.
        Registrar($"ESCRITA 0x13 às {quando:HH:mm:ss.fff} · 0x{end:X8} ({d.Length} B) · por {quem}" +
            (fonte is { } f ? $" · byte 20 (fonte) = {f:X2} {ReceitasCamada.NomeHex(f)}" : d.Length <= 8 ? " · " + Convert.ToHexString(d) : ""));
    }

    /// <summary>Sends the <c>0x13022000</c> block, as the V-Can does, and logs the ack.</summary>
    private async Task EscreverBloco2Entrada()
    {
        string ack;
        try
        {
            // Sends the fixed Bloco2Gravacao hex, decoded, to 0x13022000; 384 is passed as the
            // final argument.
            await cli.Escrever(TipoDestino.PeerNovaStar1126Siso, 0, 0, 0x13022000u,
                Convert.FromHexString(ReceitasCamada.Bloco2Gravacao),
                CancellationToken.None, null, 384);
            // Without an exception the ack is logged as "00".
            ack = "00";
        }
        catch (ClienteClassico.ErroAck ex)
        {
            // An ack error shows its code, and code 4 is marked as expected; no exception leaves
            // this method, so the log lines below always run.
            ack = $"{ex.Ack:X2}" + (ex.Ack == 4 ? " (esperado)" : "");
        }
        catch (Exception ex) when (Falha(ex) || ex is ArgumentException)
        {
            ack = "sem resposta (" + ex.Message + ")";
        }
        Cru13($"0x13022000 enviado (como o V-Can), ack {ack}");
        Registrar($"CAMADA 0x13022000 enviado (como o V-Can), ack {ack}");
    }

    private async Task LerBackupEntrada(string quando)
    {
        // 35651618 (0x02200022) and 35651625 (0x02200029): only read.
        List<string> partes = new();
        // Each address is read as 8 bytes with a 500 ms timeout and one attempt. A failure is
        // noted for that address and the loop goes on.
        foreach (var (end, nome) in new[] { (35651618u, "Sender_InputVedioSourcePro"), (35651625u, "VedioChannelEffect") })
        {
            try
            {
                var bytes = await cli.Ler(TipoDestino.PeerNovaStar1126Siso, 0, 0, end, 8, CancellationToken.None,
                    timeoutMs: 500, tentativas: 1);
                partes.Add($"0x{end:X8} {nome}: {Convert.ToHexString(bytes)}");
            }
            catch (Exception ex) when (Falha(ex) || ex is ObjectDisposedException)
            {
                partes.Add($"0x{end:X8} {nome}: não respondeu ({ex.Message})");
            }
        }
        // The text is prefixed with the transport type and stored for the backupEntrada field of
        // later LerEntradasVx1000 results.
        backupEntradaTxt = cli.Transporte.Tipo + ": " + string.Join(" · ", partes);
        Registrar("ENTRADA backup/prioridade (" + quando + ", só leitura) " + backupEntradaTxt);
    }

    /// <summary>Signals of the inputs: the list with signal bit and size, the
    /// measured signal and the size per input.</summary>
    private async Task<string> SinaisEntradas()
    {
        List<string> partes = new();
        try
        {
            var b = await cli.LerProcessadora(0x13010000u, 1);
            var q = b[0];
            // Uses the same 32-byte layout as LerEntradasVx1000, but an out-of-range count
            // silently skips the list part.
            if (q is >= 1 and <= 16)
            {
                var lista = await LerConferido(0x13010001u, q * 32, CancellationToken.None);
                for (var i = 0; i < q; i++)
                {
                    var o = i * 32;
                    // Each part reads "code flag W×H"; an unknown flag byte is shown as "?"
                    // followed by its hex.
                    partes.Add($"{lista[o]:X2} {(lista[o + 2] == 1 ? "sinal" : lista[o + 2] == 0 ? "sem sinal" : $"?{lista[o + 2]:X2}")} {lista[o + 3] | lista[o + 4] << 8}×{lista[o + 5] | lista[o + 6] << 8}");
                }
            }
        }
        catch (Exception ex) when (Falha(ex)) { partes.Add("lista não lida"); }
        try
        {
            // The measured signal comes from 16 bytes at 0x13041400; no measurement is reported as
            // having no signal and no Hz.
            var m = EdidVx.SinalMedido(await cli.LerProcessadora(0x13041400u, 16));
            partes.Add(m is { } ? $"medido {m.Value.W}×{m.Value.H}@{m.Value.Hz:0.00} Hz" : "medido: sem sinal (sem Hz)");
        }
        catch (Exception ex) when (Falha(ex)) { partes.Add("medido não lido"); }
        try
        {
            // Per-input sizes from 0x13060010 are added only when some are found, and a failed
            // read adds nothing.
            var resumo = EdidVx.SinalPorEntrada(await cli.LerProcessadora(0x13060010u, 32));
            if (resumo.Count > 0)
                partes.Add("0x13060010 " + string.Join(" ", resumo.Select(k => $"{k.Key:X2}:{k.Value.W}×{k.Value.H}")));
        }
        catch (Exception ex) when (Falha(ex)) { }
        // A failure in one read does not stop the others; the parts are joined with " · ".
        return string.Join(" · ", partes);
    }

    /// <summary>Starts the watch in the background, cancelling the previous one.</summary>
    private void IniciarVigia(int fonte)
    {
        // A previous token source that was already disposed is ignored.
        try { vigiaCts?.Cancel(); } catch (ObjectDisposedException) { }
        // Linking to fimVigia means that ending fimVigia stops this watch as well.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(fimVigia.Token);
        vigiaCts = cts;
        // entradaVoltou is reset so the results do not report the previous watch's outcome.
        entradaVoltou = null;
        var desde = DateTime.Now;
        // Vigiar runs fire-and-forget with the source, the start time and the linked token.
        _ = Task.Run(() => Vigiar(fonte, desde, cts.Token));
    }
}
