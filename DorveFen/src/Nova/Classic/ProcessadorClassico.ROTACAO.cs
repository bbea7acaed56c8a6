/*
 * Reads, resets and restores the rotation ("giro") stored in each receiver of a classic-line
 * processor, and holds pieces of the write ("gravação") flow. Every rotation write goes through
 * ExecutarGiro, which checks the whole step list before writing anything and records each message
 * in UltimoRegistro and the log. SoltarPlaca and RestaurarGiro hold Ocupar("giro") until they
 * return, back up or load the block, write it, then use ConferirGiro to read the register back and
 * compare angles. Backups are JSON files named by serial and timestamp, and UltimoBackupGiro
 * remembers the last one so a restore can default to it.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using DorveFen.Nova;

namespace DorveFen.Nova.Classic;

public sealed partial class ProcessadorClassico
{
    /// <summary>Sinal medido na entrada: primeiro o da fonte pedida (0x13060010), senão o geral (0x13041400).</summary>
    private async Task<(int, int, double?, string)?> LerSinalMedidoVx(int? fonte)
    {
        (int, int, double)? med = null;
        // The general read's failure is swallowed, so the per-input read below can still give a
        // result; only the third value depends on this read and is null without it.
        try
        {
            byte[] c = await cli.LerProcessadora(0x13041400u, 16);
            med = EdidVx.SinalMedido(c);
        }
        catch (Exception e) when (Falha(e)) { }
        if (fonte is int f)
        {
            try
            {
                // If fonte 2 is in the per-input table, its two values are returned with the
                // general read's third value and the tag "0x13060010"; otherwise control falls
                // through to the general read.
                if (EdidVx.SinalPorEntrada(await cli.LerProcessadora(0x13060010u, 32)).TryGetValue(f, out var porEntrada))
                    return (porEntrada.Item1, porEntrada.Item2, med?.Item3, "0x13060010");
            }
            catch (Exception e) when (Falha(e)) { }
        }
        // Null when neither read gave a usable result, e.g. no fonte given and the general read
        // failed.
        if (med is not { } m) return null;
        return (m.Item1, m.Item2, m.Item3, "0x13041400");
    }

    public static bool GiroSuportado(ModeloClassico m) => m.Linha == "classica";
    /// <summary>Último backup gravado antes de girar; restaurar usa ele quando o arquivo não é dito.</summary>
    public string? UltimoBackupGiro { get; private set; }

    /// <summary>
    /// Null means rotation is allowed; model support is checked before the combination permission,
    /// so an unsupported model always gets NaoSuporta.
    /// </summary>
    private object? RecusaGiro()
    {
        if (!GiroSuportado(modelo)) return Resultado.NaoSuporta(MsgGiroSo);
        if (!Liberado("giro")) return RecusaCombinacao();
        return null;
    }

    /// <summary>"P1·17" — porta e receptora como o operador conta (a 1ª é a 1).</summary>
    private static string Nome(GiroClassico.Pedido p) => $"P{p.Porta + 1}·{p.Rx + 1}";

    /// <summary>Leitura só dos giros gravados em cada receptora configurada, com o ângulo de cada uma.
    /// Depois de 3 falhas seguidas numa porta, as demais receptoras dela vão sem leitura.</summary>
    public async Task<object> LerGiros()
    {
        var recusa = RecusaGiro(); if (recusa != null) return recusa;
        if (EmOperacao) return Pausado();
        try
        {
            // One count per port, indexed from 0; the port index p is later shown 1-based.
            var configuradas = await ReceptorasConfiguradas(false);
            var gabinetes = new List<object>();
            for (int p = 0; p < configuradas.Length; p++)
            {
                int falhas = 0;
                // Each port's count is clamped to 0..512, so a negative count gives no entries for
                // that port.
                for (int i = 0; i < Math.Min(Math.Max(0, configuradas[p]), 512); i++)
                {
                    // Checked before every receiver, so an operation that starts mid-scan stops
                    // the scan with Pausado instead of interleaving reads.
                    if (EmOperacao) return Pausado();
                    // The counter is only of consecutive failures: reads at i=0,1,2 failing make
                    // every later receiver of that port skipped, while a success in between resets
                    // it to 0; it resets again for each port.
                    int? cod = falhas >= 3 ? null : await LerReceptora1B(p, i, GiroClassico.RegRotacao);
                    falhas = cod == null ? falhas + 1 : 0;
                    // Skipped and failed receivers are still listed with bruto and angulo null, so
                    // the list has one entry per clamped configured receiver.
                    gabinetes.Add(new { porta = p + 1, ordem = i + 1, bruto = cod, angulo = cod == null ? (int?)null : GiroClassico.Angulo(cod.Value) });
                }
            }
            return new { ok = true, giros = gabinetes, sentido = GiroClassico.Sentido };
        }
        catch (Exception e) when (Falha(e)) { return Resultado.Erro(e.Message); }
    }

    /// <summary>Grava o backup do giro e devolve o caminho do arquivo; lança se o disco não grava.</summary>
    private async Task<string> GravarBackupGiro(int caminho, List<GiroClassico.Pedido> pedidos, List<ItemGiro> itens)
    {
        var arq = new ArquivoGiro(GiroClassico.FormatoBackup, 1, modelo.Nome, modelo.Id, Info.Serie,
            $"{cli.Transporte.Tipo} {cli.Transporte.Endereco}", DateTime.Now, caminho, pedidos, itens);
        Directory.CreateDirectory(PastaBackup);
        // Characters invalid in file names become '_' and an empty serial becomes "sem-serie", so
        // the serial can sit inside the file name.
        string nseg = String.Concat((String.IsNullOrEmpty(Info.Serie) ? "sem-serie" : Info.Serie)
            .Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch));
        string arquivo = Path.Combine(PastaBackup, $"giro-{nseg}-{DateTime.Now:yyyyMMdd-HHmmss}.json");
        // Two backups in the same second get "-2", "-3" and so on; the timestamp is taken again on
        // each try.
        for (int n = 2; File.Exists(arquivo); n++)
            arquivo = Path.Combine(PastaBackup, $"giro-{nseg}-{DateTime.Now:yyyyMMdd-HHmmss}-{n}.json");
        // Write errors are not caught here; SoltarPlaca catches IO and permission errors and then
        // writes nothing to the receiver.
        await File.WriteAllTextAsync(arquivo, JsonSerializer.Serialize(arq, new JsonSerializerOptions { WriteIndented = true }));
        return arquivo;
    }

    /// <summary>Lê de volta o giro de cada pedido e diz quais não conferem.</summary>
    /// <param name="falhos">Se <c>!= null</c>, recebe os pedidos em que a releitura deu um ângulo errado ou nenhum.</param>
    private async Task<(List<object> lidos, List<string> naoConfere)> ConferirGiro(
        IEnumerable<GiroClassico.Pedido> pedidos, List<GiroClassico.Pedido>? falhos = null)
    {
        var lidos = new List<object>();
        var naoConfere = new List<string>();
        foreach (var p in pedidos)
        {
            int? bruto = null;
            try
            {
                // One byte from the rotation register; any failure accepted by Falha leaves bruto
                // null, which counts as a mismatch below.
                var d = await GravadoresTela.LerDepois(cli, TipoDestino.Receptora, (byte)p.Porta,
                    (ushort)p.Rx, GiroClassico.RegRotacao, 1, default, TimeoutLeituraRx, 1);
                bruto = d[0];
            }
            catch (Exception e) when (Falha(e)) { }
            // Angulo can give null for a raw code that is no known angle, so angulo is null both
            // when nothing was read and when the code is unknown.
            int? angulo = bruto == null ? null : GiroClassico.Angulo(bruto.Value);
            AnotarGiro(p.Porta, p.Rx, angulo);
            lidos.Add(new { porta = p.Porta + 1, ordem = p.Rx + 1, pedido = p.Angulo, lido = angulo, bruto });
            if (angulo != p.Angulo) falhos?.Add(p);
            // The text says "nada" when no byte came back, the raw byte in hex when the byte is no
            // known angle (e.g. 0x07), and the angle's label otherwise.
            if (angulo != p.Angulo)
                naoConfere.Add($"{Nome(p)}: pedi {GiroClassico.Rotulo(p.Angulo)}, li " +
                    (bruto == null ? "nada" : angulo == null ? $"0x{bruto:X2}" : GiroClassico.Rotulo(angulo.Value)));
        }
        return (lidos, naoConfere);
    }

    private async Task<string?> ValidarPedidos(List<GiroClassico.Pedido> pedidos)
    {
        // Checks run in this order and the first failing one's message is returned; null means
        // every request is valid.
        if (pedidos.Count == 0) return "Escolha pelo menos um gabinete no desenho.";
        if (pedidos.Count > 512) return "Gabinetes demais num giro só (máx. 512).";
        if (pedidos.Select(p => (p.Porta, p.Rx)).Distinct().Count() != pedidos.Count)
            return "O mesmo gabinete aparece duas vezes no pedido.";
        int[] configuradas = await ReceptorasConfiguradas(false);
        foreach (var p in pedidos)
        {
            if (GiroClassico.Valor(p.Angulo) == null) return $"Ângulo {p.Angulo}° não existe: use 0, 90, 180 ou 270.";
            // The port must index the configured counts and rx must be below that port's count, so
            // a port with count 0 or negative accepts no rx.
            if (p.Porta < 0 || p.Porta >= configuradas.Length || p.Rx < 0 || p.Rx >= Math.Max(0, configuradas[p.Porta]))
                return $"{Nome(p)} não está na configuração da processadora.";
        }
        return null;
    }

    private static object PrecisaRcfg(int porta, int rx) => new
    {
        porta,
        rx,
        precisaRcfg = true,
        aviso = GiroClassico.TextoPrecisaRcfg,
        texto = $"{Rotulo.Rx(porta, rx)}: {GiroClassico.TextoPrecisaRcfg}"
    };

    /// <summary>O passo citado em "Parou no passo N" (contado a partir de 1), ou null.</summary>
    private static PassoEscrita? PassoQueParou(string erro, IReadOnlyList<PassoEscrita> passos)
    {
        // The step number in the message is 1-based: "Parou no passo 3" with 5 steps gives
        // passos[2]; a missing, unparsable or out-of-range number gives null.
        var m = Regex.Match(erro, @"Parou no passo (\d+)");
        if (!m.Success || !Int32.TryParse(m.Groups[1].Value, out int n) || n < 1 || n > passos.Count) return null;
        return passos[n - 1];
    }

    private static List<object> GabinetesRcfg(PassoEscrita? p)
    {
        // Only a stopped step on the rotation register that names one port (not 255) and one
        // receiver (not 65535) yields an entry.
        if (p is null || p.Endereco != GiroClassico.RegRotacao || p.Porta == 255 || p.Receptora == 65535)
            return new List<object>();
        return new List<object> { PrecisaRcfg(p.Porta, p.Receptora) };
    }

    /// <summary>Devolve o SelfTestMode (0x02000101) lido antes a cada receptora do pedido.</summary>
    private async Task DesfazerSelfTest(List<GiroClassico.Pedido> pedidos, Dictionary<(int, int), Dictionary<uint, byte[]>> lidos)
    {
        foreach (var p in pedidos)
        {
            try
            {
                // Uses the value read earlier for this receiver; each receiver is handled in its
                // own try, so one failure is logged and the rest still get their value back.
                byte st = lidos[(p.Porta, p.Rx)][GiroClassico.SelfTestMode][0];
                // Writes 0 first and then the earlier value, with 0 or 1 written as 1: a stored 0
                // gives 0 then 1, a stored 3 gives 0 then 3.
                await cli.Escrever(TipoDestino.Receptora, (byte)p.Porta, (ushort)p.Rx, GiroClassico.SelfTestMode, new byte[1], default, null, 256, null, null);
                await cli.Escrever(TipoDestino.Receptora, (byte)p.Porta, (ushort)p.Rx, GiroClassico.SelfTestMode, new[] { st <= 1 ? (byte)1 : st }, default, null, 256, null, null);
            }
            catch (Exception e) when (Falha(e))
            {
                Log($"classica: giro: SelfTestMode não devolvido em {Nome(p)}: {e.Message}");
            }
        }
    }

    /// <summary>Executa os passos do giro, guardando o registro em <c>UltimoRegistro</c> e no log.</summary>
    private async Task<object> ExecutarGiro(IReadOnlyList<PassoEscrita> passos, string oque)
    {
        // Every step is checked before any is written, so a forbidden step late in the list stops
        // the whole run with nothing written.
        foreach (var p in passos)
        {
            var proib = GiroClassico.ProibidoGiro(p);
            // Recusa TUDO antes da primeira escrita.
            if (proib != null)
                return Resultado.Erro($"Recusado antes de escrever qualquer coisa: o passo \"{p.Oque}\" (0x{p.Endereco:X8}) é {proib}.");
        }
        var registro = new List<string>();
        // The list is published before running, so UltimoRegistro fills while the steps run and
        // keeps a partial record if they stop.
        UltimoRegistro = registro;
        return await GravadoresTela.Executar(cli, passos, null, default, tamanhoPacote,
            m => { registro.Add(m); Log($"classica ({oque}): {m}"); });
    }

    public Task<object> ExecutarPassosGiro(IReadOnlyList<PassoEscrita> passos)
        => ExecutarGiro(passos, "giro-teste");

    /// <summary>Volta o giro de uma placa a 0°. Guarda antes um backup do bloco lido e lê de volta no fim.</summary>
    public async Task<object> SoltarPlaca(int porta, int rx)
    {
        if (!GiroSuportado(modelo)) return Resultado.NaoSuporta(MsgGiroSo);
        // Bounds match the byte and ushort casts used for the address; 65535 is refused for rx.
        if (porta < 0 || rx < 0 || porta > 255 || rx >= 65535) return Resultado.Erro("Escolha a placa no desenho.");
        using var operacao = Ocupar("giro");
        using var quem = ClienteClassico.Quem("soltar a placa", false);

        int? antes = null;
        byte[] bloco;
        bool daCaptura = false;
        try
        {
            bloco = await GravadoresTela.LerDepois(cli, TipoDestino.Receptora, (byte)porta,
                (ushort)rx, GiroClassico.RegRotacao, GiroClassico.TamBlocoRotacao, default, TimeoutLeituraRx, 1);
            // The previous angle comes from the block's first byte; null here while the block was
            // read means an unknown code.
            antes = GiroClassico.Angulo(bloco[0]);
        }
        catch (Exception e) when (Falha(e))
        {
            // Sem o bloco lido, escreve o bloco da captura com o giro 0.
            bloco = GiroClassico.BlocoRotacaoCaptura();
            // daCaptura marks the fallback block, which leaves out the backup below and sets
            // podeRestaurar to false.
            daCaptura = true;
            Registrar($"SOLTAR A PLACA {Rotulo.Rx(porta, rx)}: o bloco 0x0200009B não foi lido ({e.Message}); escrevo o bloco de 100 B da captura com o giro 0");
        }
        var ped = new GiroClassico.Pedido(porta, rx, 0);
        string? arq = null;
        // O backup só existe quando o bloco original foi lido.
        if (!daCaptura)
        {
            try
            {
                // Recorded as caminho 1 in the backup, the same value given to screen backups
                // converted by LerArquivoGiro.
                const int caminhoCaptura = 1;
                var pedidosBkp = new List<GiroClassico.Pedido> { ped };
                var itensBkp = new List<ItemGiro> { new(porta, rx, "0x0200009B", Pacote55AA.Hex(bloco)) };
                arq = await GravarBackupGiro(caminhoCaptura, pedidosBkp, itensBkp);
                UltimoBackupGiro = arq;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Only IO and permission errors end here, before any write; other exceptions leave
                // the method.
                return new { ok = false, erro = $"Não consegui guardar o backup do giro, então nada foi escrito: {e.Message}" };
            }
        }
        // The whole block is rewritten with angle 0 and then applied; Conferir is false on the
        // block step, and the angle is checked afterwards by ConferirGiro.
        var passos = new List<PassoEscrita>
        {
            GiroClassico.PassoBloco((byte)porta, (ushort)rx, 0, bloco,
                $"{Rotulo.Rx(porta, rx)} soltar a placa (0°)") with { Conferir = false },
            GiroClassico.Aplicar()
        };
        var res = await ExecutarGiro(passos, "soltar a placa");
        // On failure the reply still says whether a backup exists, so the caller can offer
        // RestaurarGiro.
        if (!OkDe(res, out string comErro))
        {
            string reg = Registrar($"SOLTAR A PLACA {Rotulo.Rx(porta, rx)} parou ({comErro})");
            return new { ok = false, erro = $"Não deu para soltar a {Rotulo.Rx(porta, rx)}: {comErro}", podeRestaurar = arq != null, backup = arq == null ? null : Path.GetFileName(arq), registro = reg };
        }
        var (lidos, naoConfere) = await ConferirGiro(new[] { ped });
        // "antes" shows the old angle, "não lido" when the fallback block was used, or "?" when
        // the block was read but its code is no known angle.
        string msg = Registrar($"SOLTAR A PLACA {Rotulo.Rx(porta, rx)}: giro 0 escrito (antes {(antes.HasValue ? $"{antes}°" : daCaptura ? "não lido" : "?")})"
            + (naoConfere.Count == 0 ? " · ✓ confere" : " · leitura de volta NÃO bate: " + naoConfere[0]));
        if (naoConfere.Count > 0) return new { ok = false, erro = $"Escrevi o giro 0 na {Rotulo.Rx(porta, rx)}, mas a leitura de volta não confirmou: {naoConfere[0]}", lidos, podeRestaurar = arq != null, backup = arq == null ? null : Path.GetFileName(arq), registro = msg };
        return new { ok = true, conferido = true, lidos, antes, podeRestaurar = arq != null, backup = arq == null ? null : Path.GetFileName(arq), registro = msg };
    }

    /// <summary>Volta o giro ao que estava, pelo backup dito ou pelo mais recente desta processadora.</summary>
    public async Task<object> RestaurarGiro(string? arquivo = null)
    {
        if (!GiroSuportado(modelo)) return Resultado.NaoSuporta(MsgGiroSo);
        using var operacao = Ocupar("giro");
        using var quem = ClienteClassico.Quem("restaurar o giro", true);
        // Only the file-name part of a given name is kept, so the file is always looked up inside
        // PastaBackup.
        string? arq = String.IsNullOrWhiteSpace(arquivo) ? UltimoBackupGiro : Path.Combine(PastaBackup, Path.GetFileName(arquivo.Trim()));
        if (arq == null)
        {
            string nseg = String.IsNullOrEmpty(Info.Serie) ? "sem-serie" : Info.Serie;
            // Without a name or remembered backup, the newest file for this serial by last write
            // time is used.
            arq = Directory.Exists(PastaBackup)
                ? Directory.GetFiles(PastaBackup, $"giro-{nseg}-*.json").OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault()
                : null;
        }
        if (arq == null || !File.Exists(arq)) return Resultado.Erro("Não há backup do giro desta processadora para restaurar.");
        ArquivoGiro? b;
        try
        {
            // Aceita também o backup da tela, que traz os giros.
            b = LerArquivoGiro(await File.ReadAllTextAsync(arq));
        }
        catch (Exception e) when (e is IOException or System.Text.Json.JsonException)
        {
            return Resultado.Erro($"Backup do giro ilegível: {e.Message}");
        }
        // The format is checked after LerArquivoGiro, which has already turned a screen backup
        // into this format.
        if (b == null || b.Formato != GiroClassico.FormatoBackup || b.Itens == null || b.Itens.Count == 0)
            return Resultado.Erro("Arquivo não é um backup de giro do DorveFen.");
        // The model id must match; serials are compared only when both the backup and the
        // connected processor have one.
        if (b.IdModelo != modelo.Id || (!String.IsNullOrEmpty(b.Serie) && !String.IsNullOrEmpty(Info.Serie) && b.Serie != Info.Serie))
            return Resultado.Erro($"Este backup é de outra processadora ({b.Modelo} {b.Serie}); a conectada é {modelo.Nome} {Info.Serie}.");
        var passos = new List<PassoEscrita>();
        foreach (var it in b.Itens)
        {
            // End is hex text such as "0x0200009B"; base-16 Convert.ToUInt32 accepts the "0x"
            // prefix.
            uint end = Convert.ToUInt32(it.End, 16);
            byte[] d = Convert.FromHexString(it.Hex);
            passos.Add(new PassoEscrita(TipoDestino.Receptora, (byte)it.Porta, (ushort)it.Rx, end, d,
                $"P{it.Porta + 1}·{it.Rx + 1} volta 0x{end:X8}", end == GiroClassico.RegRotacao, false,
                end == GiroClassico.RegRotacao ? 1 : null));
        }
        // Aplicar is always appended after every item, as in SoltarPlaca.
        passos.Add(GiroClassico.Aplicar());
        var res = await ExecutarGiro(passos, "giro-volta");
        if (!OkDe(res, out string comErro))
        {
            string reg = Registrar($"RESTAURAR GIRO parou ({comErro}) · {Path.GetFileName(arq)}");
            return new { ok = false, erro = $"A volta do giro parou: {comErro} Desligar e ligar a receptora também volta ao giro gravado.", backup = Path.GetFileName(arq), registro = reg };
        }
        // Só os itens do giro entram na leitura de volta.
        var pedidos = b.Itens.Where(i => Convert.ToUInt32(i.End, 16) == GiroClassico.RegRotacao)
            .Select(i => new GiroClassico.Pedido(i.Porta, i.Rx, GiroClassico.Angulo(Convert.FromHexString(i.Hex)[0]) ?? -1)).ToList();
        var (lidos, naoConfere) = await ConferirGiro(pedidos.Where(v => v.Angulo >= 0));
        // The log keeps at most 4 mismatches while the returned error lists all of them.
        string msg = Registrar($"RESTAURADO o giro do backup {Path.GetFileName(arq)} (caminho {b.Caminho})"
            + (naoConfere.Count == 0 ? " · ✓ confere" : " · leitura de volta NÃO bate: " + String.Join("; ", naoConfere.Take(4))));
        if (naoConfere.Count > 0) return new { ok = false, restaurado = true, erro = $"Restaurado, mas a leitura de volta NÃO bate: {String.Join("; ", naoConfere)}", lidos, backup = Path.GetFileName(arq), registro = msg };
        return new { ok = true, restaurado = true, conferido = true, lidos, backup = Path.GetFileName(arq), registro = msg };
    }

    /// <summary>Lê um backup de giro; um backup da tela vira um backup de giro com os giros que ele guarda.</summary>
    private ArquivoGiro? LerArquivoGiro(string json)
    {
        // A root with no "Formato", or one different from this processor's screen-backup format,
        // is read directly as ArquivoGiro; the document is disposed before the screen backup is
        // read again.
        using (var doc = JsonDocument.Parse(json))
        {
            if (!doc.RootElement.TryGetProperty("Formato", out var formato) || formato.GetString() != FormatoBackup)
                return JsonSerializer.Deserialize<ArquivoGiro>(json);
        }
        var a = JsonSerializer.Deserialize<ArquivoBackup>(json);
        // A screen backup with no rotations gives null, which RestaurarGiro reports as not a
        // rotation backup.
        if (a == null || a.Giros == null || a.Giros.Count == 0) return null;
        return new ArquivoGiro(GiroClassico.FormatoBackup, 1, a.Modelo, a.IdModelo, a.Serie, a.Conexao, a.Em, 1,
            new List<GiroClassico.Pedido>(), a.Giros);
    }

    public static bool GravarSuportado(ModeloClassico m)
        => m.Linha == "classica" && m.Id == 25100 && GravadoresTela.Para(m) is GravadorClassico;

    public string? UltimaGravacao { get; private set; }
    public bool PodeGravar => envioConferido != null;

    public static string MsgCamadaPainel(int w, int h)
        => $"Camada principal {w}×{h} em 0,0: ajuste pelo DorveFen em breve nesta processadora.";

    /// <summary>
    /// Null when the model has no layer support, so no panel-layer hint is sent.
    /// </summary>
    private object? CamadaPeloPainel(TelaScr t) =>
        CamadasSuportadas(modelo)
            ? new
            {
                automatica = false,
                ajustada = false,
                pelopainel = true,
                painel = new { w = t.Largura, h = t.Altura, x = 0, y = 0, modo = "Custom" },
                mensagem = MsgCamadaPainel(t.Largura, t.Altura)
            }
            : null;

    /// <summary>Escreve os passos fixos da gravação, recusando qualquer passo fora da lista.</summary>
    private async Task EscreverGravacao(CancellationToken ct = default)
    {
        foreach (var p in GravacaoClassica.Passos())
        {
            // Each step is checked just before its own write, so a bad step after others throws
            // only after the earlier ones were written.
            if (!GravacaoClassica.EhPassoDeGravar(p))
                throw new InvalidOperationException("passo de gravação fora da lista");
            // Over the network each write gets 5000 and 1 as its last two arguments; steps flagged
            // TodasProcessadoras are addressed to 255.
            await cli.Escrever(p.Tipo, p.Porta, p.Receptora, p.Endereco, p.Dados, ct,
                p.TodasProcessadoras ? (byte)255 : null, 256,
                cli.PelaRede ? 5000 : null, cli.PelaRede ? 1 : null);
        }
    }

    /// <summary>Espera a 1ª receptora da porta responder; devolve se respondeu e em quantos ms.</summary>
    private async Task<(bool, int)> EsperarReceptoras(int porta)
    {
        // The stopwatch starts before the first delay, so EsperaInicialMs counts toward
        // EsperaMaxMs.
        var sw = Stopwatch.StartNew();
        await Task.Delay(GravacaoClassica.EsperaInicialMs);
        while (sw.ElapsedMilliseconds < GravacaoClassica.EsperaMaxMs)
        {
            try
            {
                // Any successful 2-byte read from receiver 0 counts as an answer; errors accepted
                // by Falha lead to another try after EsperaPassoMs.
                await cli.Ler(TipoDestino.Receptora, (byte)porta, 0, 0x02000017u, 2, default, 400, 1);
                return (true, (int)sw.ElapsedMilliseconds);
            }
            catch (Exception e) when (Falha(e)) { }
            await Task.Delay(GravacaoClassica.EsperaPassoMs);
        }
        // The elapsed time can pass EsperaMaxMs by up to one read and one step delay, since the
        // limit is checked only at the top of the loop.
        return (false, (int)sw.ElapsedMilliseconds);
    }
}
