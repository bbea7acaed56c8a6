/*
 * Reads and writes the layer settings of a classic video processor through the video-input
 * register block at 0x02200000, using the shared client `cli`. Every read is split into
 * packet-sized pieces, and each reply is checked for sequence, address and length. `Camadas`
 * decodes the block and combines it with a locally stored human confirmation and a screen size
 * read from the output ports. The write methods (window, source, PIP on/off) first pass the
 * `Travado` lock and their own validation, then go through `EscreverConferir`, which writes and
 * then rereads until the processor shows the value. Diagnostic lines collect in `cru0220`, and
 * `bloco0220Respondeu` is shared across calls to tell a block that never answers apart from a
 * value that did not take.
 */
using System.Text.Json;
using DorveFen.Nova;

namespace DorveFen.Nova.Classic;

/// <summary>
/// Processadora NovaStar clássica (linha VX), falando o protocolo 55 AA
/// direto com a processadora.
/// </summary>
public sealed partial class ProcessadorClassico : IProcessador, IAsyncDisposable
{
    /// <summary>
    /// Layer ids as the methods below use them: only 0 and 1 can be written, and 2 is always
    /// answered as not supported.
    /// </summary>
    public const int CamadaPrincipal = 0;
    public const int CamadaPip1 = 1;
    public const int CamadaPip2 = 2;
    /// <summary>
    /// Size bounds for a layer window, checked by ValidarJanela and also returned to callers as
    /// limites by Camadas.
    /// </summary>
    public const int JanelaMin = 64;
    public const int JanelaMax = 4092;
    /// <summary>
    /// Position bounds are the signed 16-bit range, checked by ValidarJanela for both x and y.
    /// </summary>
    public const int PosMin = -32768;
    public const int PosMax = 32767;
    const string MsgTravado = "Antes de mudar as camadas pelo DorveFen, confira se os números lidos batem com o painel da processadora e clique em “Sim” na faixa de confirmação.";
    const string MsgPip2 = "PIP 2: ainda não suportado nesta processadora (em breve no DorveFen).";
    /// <summary>
    /// Parou and CamadaJanela compare returned messages with this text by string equality to set
    /// their semBloco0220 flag, so the text must stay identical wherever it is returned.
    /// </summary>
    public const string MsgSem0220 = "Esta processadora não devolve o bloco 0x0220 (camadas) por esta conexão: todas as leituras vieram zeradas, inclusive a feita antes de escrever. Camadas por esta conexão: em breve no DorveFen.";
    /// <summary>
    /// Set by Ler0220 when any byte read is non-zero. EscreverConferir uses it to choose between
    /// MsgSem0220 and a detailed mismatch message, and it counts reads from earlier calls on this
    /// instance too.
    /// </summary>
    bool bloco0220Respondeu;
    /// <summary>
    /// Diagnostic lines for block writes and reads; while null, Cru only logs. CamadaJanela
    /// replaces it with a new list on each call and returns it as cru.
    /// </summary>
    List<string>? cru0220;
    public const string FormatoCamada = "dorvefen-camada-vx1000";
    JanelaVideo? camada13Ajustada;
    /// <summary>
    /// Same role as cru0220, fed by Cru13.
    /// </summary>
    List<string>? cru13;
    public const string MsgEntradaPainel = "Troca de entrada: aguardando correção (próxima build). No DorveFen, \"Restaurar a camada\" volta à de antes.";
    CancellationTokenSource? vigiaCts;
    object? entradaVoltou;
    string? backupEntradaTxt;
    public const string TextoPrecisaEnviar = "Envie a tela antes de aplicar o giro (não deu para ler o cabo)";
    public const string TextoSemPlano = "Envie a tela antes de aplicar o giro (o DorveFen ainda não tem o plano desta tela)";
    TelaScr? planoGiro;
    IReadOnlyList<EdidEntrada>? edidsVx;
    DateTime? edidsVxEm;
    string? edidsVxSeletor;
    const string MsgGiroSo = "Girar o gabinete pelo DorveFen: só na VX clássica (VX400/VX600/VX1000/VX16s).";
    TelaScr? envioConferido;
    string? backupAntesDoDorveFen;
    JanelaVideo? camadaAjustada;
    const string MsgSemConfere = "Antes de gravar, faça o \"Enviar direto\" e espere o ✓ Confere (na mesma conexão): só uma tela conferida vai para a memória.";
    const string MsgSoVx1000 = "Gravar na processadora pelo DorveFen: só na VX1000 clássica (a única com a gravação do NovaLCT capturada). Nos outros modelos use o \"Save\" do NovaLCT.";
    public const string MsgCamadaNaoConfirmada = "Não consegui confirmar a camada principal pela leitura: aguardando correção (próxima build)";
    public const double LimiteQuente = 65d;
    public const double TensaoMinima = 4.5;
    public const double TensaoMaxima = 5.5;
    int operacoes;
    int monitorando;
    List<PortaMonitor>? layoutMonitor;
    const int TimeoutSonda = 250;
    /// <summary>
    /// Connection client used for every read and write in this file.
    /// </summary>
    readonly ClienteClassico cli;
    readonly ModeloClassico modelo;
    int[]? cacheReceptoras;
    /// <summary>
    /// Largest piece LerConferido asks for in one request.
    /// </summary>
    readonly int tamanhoPacote;
    public const string MotivoProUsb = "Pelo USB, na linha Pro, este comando ainda está a confirmar no aparelho (registrador não conferido nessa linha). Comande pela rede (VX Pro conectada pela rede) ou use o USB só para ler.";
    public const string AvisoLeituraProUsb = "Linha Pro pelo USB: leituras pelos registradores da placa de envio (os mesmos do NovaLCT), a confirmar no aparelho.";
    const string MotivoVcan = "Na linha clássica isso fica no painel do aparelho ou no V-Can (protocolo diferente, ainda não mapeado).";
    public const string FormatoBackup = "dorvefen-backup-tela-classica";
    bool? mappingLigado;
    string? assinaturaRx;
    int rxFeitas;
    int rxTotal;
    int rodadaRx;
    DateTime? rxQuando;
    string? rxErro;
    Task? tarefaRx;
    public const int TimeoutLeituraRx = 600;

    // --- Camadas (leitura do bloco 0x0220, por esta conexão) ---

    /// <summary>Camadas pelo bloco 0x0220: só VX400, VX600 e VX1000 da linha clássica.</summary>
    public static bool CamadasSuportadas(ModeloClassico m) =>
        m.Linha == "classica" && m.Nome is "VX400" or "VX600" or "VX1000";

    /// <summary>VX400 só tem principal e PIP1. VX600/VX1000: três.</summary>
    public static int JanelasDoModelo(ModeloClassico m) => m.Nome == "VX400" ? 2 : 3;

    /// <summary>Chave da confirmação humana, mesma forma do que a Nova usa.</summary>
    public string ChaveConfirmacao =>
        ConfirmacaoCamadas.Chave(modelo.Nome, Info.Serie, Info.Endereco);

    /// <summary>
    /// Lê o bloco 0x0220 inteiro (249 bytes), conferindo cada resposta.
    /// </summary>
    public Task<byte[]> LerBlocoVideo(CancellationToken ct = default) => Ler0220(0x02200000, 249, ct);

    /// <summary>
    /// Logs the line with a prefix and, when a diagnostic list is active, keeps a copy for the
    /// caller's cru field.
    /// </summary>
    void Cru(string linha) { Log($"classica 0x0220: {linha}"); cru0220?.Add(linha); }

    /// <summary>
    /// Leitura do 0x0220 que anota no diagnóstico o que veio e marca se
    /// algum byte veio diferente de zero.
    /// </summary>
    async Task<byte[]> Ler0220(uint end, int n, CancellationToken ct = default)
    {
        // Goes through the checked chunked read, so any bad reply throws here before the flag or
        // the log is touched.
        var b = await LerConferido(end, n, ct);
        // One non-zero byte is enough to mark the block as answering on this connection.
        if (b.Any(x => x != 0)) bloco0220Respondeu = true;
        Cru($"leu 0x{end:X8} ({n} B): {Convert.ToHexString(b)}");
        return b;
    }

    /// <summary>
    /// Reads n bytes starting at end in pieces of at most tamanhoPacote. For example, with n = 249
    /// and a packet size of 128, it asks for 128 bytes at end and then 121 at end+128. Any
    /// mismatched reply throws ErroClassico, so a partial buffer is never returned.
    /// </summary>
    async Task<byte[]> LerConferido(uint end, int n, CancellationToken ct = default)
    {
        var acum = new byte[n];
        int feito = 0;
        while (feito < n)
        {
            // Pedaço pelo tamanho do pacote desta processadora.
            var parte = Math.Min(tamanhoPacote, n - feito);
            // Each piece's address moves forward by the bytes already copied.
            var e = end + (uint)feito;
            var (r, s) = await cli.LerBruto(TipoDestino.EntradaDeVideo, 0, 0, e, parte, ct);
            // A reply with a different sequence belongs to another request and is rejected, not
            // merged.
            if (r.Sequencia != s) throw new ErroClassico($"Resposta de outro pedido lendo 0x{e:X8} (sequência {r.Sequencia}, pedi {s}).");
            if (r.Endereco != e) throw new ErroClassico($"Resposta de outro registrador lendo 0x{e:X8} (veio 0x{r.Endereco:X8}).");
            // The length check keeps BlockCopy from copying short or oversized data into the
            // buffer.
            if (r.Dados.Length != parte) throw new ErroClassico($"Resposta com {r.Dados.Length} bytes lendo 0x{e:X8} (pedi {parte}).");
            Buffer.BlockCopy(r.Dados, 0, acum, feito, parte);
            feito += parte;
        }
        return acum;
    }

    /// <summary>Nome do modo de escala por aquilo que a processadora mandou, nunca pelo número.</summary>
    string NomeEscala(int v, ConfirmacaoCamadas.Registro? c) =>
        c != null && v == c.ModoEscalaCustom ? "Custom" : $"valor {v} (a confirmar)";

    /// <summary>O nome da fonte no código mandado, se já confirmado uma vez; senão o código em si.</summary>
    static string NomeFonte(int v, ConfirmacaoCamadas.Registro? c) =>
        c != null && c.FontesConfirmadas.Contains(v) ? Fontes.Nome(v) : $"{Fontes.Nome(v)} (código {v})";

    /// <summary>
    /// Builds the screen size as the furthest right and bottom edges over all ports. For example,
    /// 1920×1080 at 0,0 plus 1920×1080 at 1920,0 gives 3840×1080. A port whose read fails with an
    /// error accepted by Falha is skipped, and if every port is skipped the result is (0, 0).
    /// </summary>
    async Task<(int W, int H)> TamanhoTela()
    {
        int w = 0, h = 0;
        for (int p = 0; p < modelo.Portas; p++)
        {
            try
            {
                // Nine bytes per port: a flag byte, then width, height, x and y as little-endian
                // 16-bit values.
                var a = await cli.LerProcessadora(Reg.AreaPorta(p), 9);
                // A zero first byte marks a port that does not count toward the screen size.
                if (a[0] == 0) continue;
                int pw = a[1] | (a[2] << 8), ph = a[3] | (a[4] << 8);
                int gx = a[5] | (a[6] << 8), gy = a[7] | (a[8] << 8);
                if (pw <= 0 || ph <= 0) continue;
                w = Math.Max(w, gx + pw); h = Math.Max(h, gy + ph);
            }
            catch (Exception e) when (Falha(e)) { }
        }
        return (w, h);
    }

    /// <summary>
    /// Lê as camadas (principal e PIP 1) do bloco 0x0220, com fonte e modo
    /// de escala, a confirmação humana e o tamanho da tela pelas portas.
    /// </summary>
    public async Task<object> Camadas()
    {
        // Unsupported models get NaoSuporta before any read is made.
        if (!CamadasSuportadas(modelo))
            return Resultado.NaoSuporta($"Camadas não disponíveis na {modelo.Nome} pelo DorveFen.");
        try
        {
            var b = BlocoVideoClassico.Decodificar(await LerBlocoVideo());
            var conf = ConfirmacaoCamadas.Ler(ChaveConfirmacao);
            var (tw, th) = await TamanhoTela();
            var aviso = new List<string>();
            // An all-zero block is still decoded and returned, but it carries the MsgSem0220
            // warning and semBloco0220 = true.
            bool zerado = b.Cru.All(x => x == 0);
            if (zerado) aviso.Add(MsgSem0220);
            // Fallback example: a main layer 1920×1080 at 0,0 gives a 1920×1080 screen; Math.Max
            // keeps the size at least 1 even when the main window reads as zero.
            if (tw <= 0 || th <= 0)
            {
                // O tamanho da tela não foi lido: segue o da camada principal.
                tw = Math.Max(b.Principal.X + b.Principal.W, 1);
                th = Math.Max(b.Principal.Y + b.Principal.H, 1);
                aviso.Add("tamanho da tela LED não lido: usei o da camada principal");
            }
            // Without a confirmation the lock message is shown; with one that has no custom scale
            // value, the caller is told the scale mode will not be changed.
            if (conf is null) aviso.Add(MsgTravado);
            else if (conf.ModoEscalaCustom is null) aviso.Add("O valor do modo de escala “Custom” ainda não foi visto: o DorveFen não muda o modo de escala.");
            int janelas = JanelasDoModelo(modelo);
            // Models with three windows get the PIP 2 warning, because the catalogue below still
            // lists only two layers.
            if (janelas >= 3) aviso.Add(MsgPip2);

            // The catalogue always has exactly the main layer and PIP 1. The main layer's ligada
            // is null because it has no on/off, and both layers report the same scale mode.
            var catalogo = new List<object>
            {
                new { layerId = 0, vaga = 0, nome = "Main Layer", z = 0, x = b.Principal.X, y = b.Principal.Y,
                      w = b.Principal.W, h = b.Principal.H, fonte = new { id = b.FontePrincipal, nome = NomeFonte(b.FontePrincipal, conf) },
                      ligada = (bool?)null, recorte = false, escala = b.ModoEscala, escalaNome = NomeEscala(b.ModoEscala, conf), travada = false, opacidade = 100 },
                new { layerId = 1, vaga = 1, nome = "PIP 1", z = 1, x = b.Pip.X, y = b.Pip.Y,
                      w = b.Pip.W, h = b.Pip.H, fonte = new { id = b.PipFonte, nome = NomeFonte(b.PipFonte, conf) },
                      ligada = (bool?)b.PipLigado, ligadaCru = b.PipLigadoCru, recorte = b.PipRecorteLigado,
                      escala = b.ModoEscala, escalaNome = NomeEscala(b.ModoEscala, conf), travada = false, opacidade = 100,
                      transparencia = b.PipTransparencia, layout = b.PipLayout,
                      recorteJanela = new { x = b.PipRecorte.X, y = b.PipRecorte.Y, w = b.PipRecorte.W, h = b.PipRecorte.H } }
            };
            // As fontes: os códigos já confirmados, os da própria janela 0220 e os conhecidos.
            var codigos = new List<int>();
            // The order is confirmed codes first, then the block's two sources, then the known
            // codes; codes of 0 or less are dropped, and a repeat keeps its first position. For
            // example, confirmed [3], block sources 3 and 0, and known [1, 2, 3] give [3, 1, 2].
            foreach (var c in (conf?.FontesConfirmadas ?? Array.Empty<int>()).Concat([b.FontePrincipal, b.PipFonte]).Concat(Fontes.Codigos))
                if (c > 0 && !codigos.Contains(c)) codigos.Add(c);
            var catalogoFontes = codigos.Select(c => new
            {
                id = c, nome = NomeFonte(c, conf),
                confirmada = conf is not null && conf.FontesConfirmadas.Contains(c),
                sinal = (bool?)null, w = 0, h = 0, capacidade = ""
            }).ToList();
            // escrita mirrors only whether a confirmation exists, while Travado can also let a
            // sent-and-checked screen write without one.
            var resultado = new
            {
                ok = true,
                linha = Info.Linha,
                tela = new { id = 0, nome = modelo.Nome, w = tw, h = th },
                maxCamadas = janelas,
                camadas = catalogo,
                entradas = catalogoFontes,
                limites = new { minW = JanelaMin, minH = JanelaMin, maxW = JanelaMax, maxH = JanelaMax, minXY = PosMin, maxXY = PosMax },
                classica = new
                {
                    confirmada = conf is not null,
                    confirmacao = conf is null ? null : new { em = conf.Em, modoEscalaCustom = conf.ModoEscalaCustom, fonte = conf.FontePrincipal, fonteNome = conf.FonteNome, w = conf.W, h = conf.H, x = conf.X, y = conf.Y },
                    escrita = conf is not null,
                    modoEscala = b.ModoEscala,
                    modoEscalaNome = NomeEscala(b.ModoEscala, conf),
                    modoEscalaCustom = conf?.ModoEscalaCustom,
                    fonteCru = b.FontePrincipal,
                    fonteProCru = b.FontePrincipalPro,
                    efeitoCanal = b.EfeitoCanal,
                    aplicarTodos = b.AplicarTodos,
                    trocaJanela = b.TrocaJanela,
                    janelas,
                    pip2 = janelas >= 3 ? "nao-suportado" : "nao-existe",
                    blocoHex = Convert.ToHexString(b.Cru),
                    transporte = cli.Transporte.Tipo,
                    serie = Info.Serie,
                    avisos = aviso,
                    semBloco0220 = zerado
                }
            };
            return Resultado.Ok(resultado);
        }
        catch (Exception e) when (Falha(e)) { return Resultado.Erro("Não deu para ler as camadas: " + e.Message); }
    }

    /// <summary>
    /// Com «Sim», grava o registro da confirmação com o que o bloco mostra
    /// agora e devolve as camadas; com «Não», apaga a confirmação e devolve
    /// o bloco cru para o diagnóstico.
    /// </summary>
    public async Task<object> ConfirmarCamadas(bool sim, bool painelCustom)
    {
        // Same model gate as Camadas, applied before the stored confirmation is touched.
        if (!CamadasSuportadas(modelo))
            return Resultado.NaoSuporta($"Camadas não disponíveis na {modelo.Nome} pelo DorveFen.");
        try
        {
            var chave = ChaveConfirmacao;
            if (!sim)
            {
                // A "No" deletes the stored confirmation before reading, so writes stay locked
                // even if the read that follows fails.
                ConfirmacaoCamadas.Apagar(chave);
                var cru = Convert.ToHexString(await LerBlocoVideo());
                return Resultado.Ok(new { ok = true, confirmada = false, blocoHex = cru,
                    mensagem = "Escrita travada. Os endereços podem ser outros neste firmware: copie o diagnóstico (bloco cru) e mande para o suporte." });
            }
            var b = BlocoVideoClassico.Decodificar(await LerBlocoVideo());
            var anterior = ConfirmacaoCamadas.Ler(chave);
            // Confirmed sources only grow: the earlier ones plus the current main source, without
            // duplicates.
            var fontes = (anterior?.FontesConfirmadas ?? Array.Empty<int>()).Append(b.FontePrincipal).Distinct().ToArray();
            // Stored as local time in the sortable "s" format.
            var agora = DateTime.Now;
            var novo = new ConfirmacaoCamadas.Registro(
                Em: agora.ToString("s"), Modelo: modelo.Nome, Serie: Info.Serie, Endereco: Info.Endereco,
                ModoEscalaVisto: b.ModoEscala,
                ModoEscalaCustom: painelCustom ? b.ModoEscala : anterior?.ModoEscalaCustom,
                FontePrincipal: b.FontePrincipal, FonteNome: Fontes.Nome(b.FontePrincipal),
                W: b.Principal.W, H: b.Principal.H, X: b.Principal.X, Y: b.Principal.Y, FontesConfirmadas: fontes);
            // Errors while saving that Falha does not accept are caught by the second handler as
            // save failures.
            ConfirmacaoCamadas.Salvar(chave, novo);
            // Returns a fresh Camadas result, which reads the block a second time and now sees the
            // new confirmation.
            return await Camadas();
        }
        catch (Exception e) when (Falha(e)) { return Resultado.Erro("Não deu para confirmar: " + e.Message); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return Resultado.Erro("Não deu para salvar a confirmação: " + e.Message); }
    }

    /// <summary>
    /// Trava: sem a confirmação, não escreve nada. Se a tela foi enviada e
    /// conferida pelo DorveFen, a escrita da camada no envio passa sem ela.
    /// </summary>
    object? Travado(out ConfirmacaoCamadas.Registro? conf, bool doEnvio = false)
    {
        // The out value is set before the model check so it is assigned on the unsupported path
        // too.
        conf = null;
        if (!CamadasSuportadas(modelo))
            return Resultado.NaoSuporta($"Camadas não disponíveis na {modelo.Nome} pelo DorveFen.");
        conf = ConfirmacaoCamadas.Ler(ChaveConfirmacao);
        // The send path may pass without a confirmation only when a sent screen was checked on
        // this instance, and conf then stays null.
        if (conf is null && doEnvio && envioConferido is not null) return null;
        // A returned null means the caller may go on; any other value is the response to return.
        if (conf is not null) return null;
        return new { ok = false, travado = true, precisaConfirmar = true, erro = MsgTravado };
    }

    /// <summary>
    /// Escreve no bloco 0x0220 e confere relendo na mesma conexão: devolve
    /// null se a processadora ficou com o valor, senão o motivo.
    /// </summary>
    async Task<string?> EscreverConferir(uint end, byte[] dados, string oque)
    {
        // Addresses outside EscritaPermitida throw before anything is sent, so this method cannot
        // write elsewhere.
        if (!EscritaPermitida.Contains(end))
            throw new InvalidOperationException($"Escrita em 0x{end:X8} não é permitida pelas camadas.");
        Cru($"escreve 0x{end:X8}: {Convert.ToHexString(dados)}");
        await cli.Escrever(TipoDestino.EntradaDeVideo, 0, 0, end, dados, maxDados: 0x100);
        var dep = Array.Empty<byte>();
        // At least one reread is done even if Releituras0220 is zero or negative.
        var t = Math.Max(1, Releituras0220);
        // A processadora pode demorar a mostrar o que foi escrito: espera e relê.
        for (var i = 0; i < t; i++)
        {
            await Task.Delay(Espera0220Ms);
            // Rereads the same address and length that were written, and succeeds on the first
            // exact byte match.
            dep = await Ler0220(end, dados.Length);
            if (dep.AsSpan().SequenceEqual(dados)) return null;
        }
        // If no read on this instance has ever returned a non-zero byte, the block is treated as
        // silent rather than as refusing the value.
        if (!bloco0220Respondeu) return MsgSem0220;
        // Reports what was sent and the last bytes read back, so the failure can be diagnosed from
        // the message alone.
        return $"A processadora não ficou com {oque}: mandei {Convert.ToHexString(dados)}, li de volta {Convert.ToHexString(dep)} (0x{end:X8}, {t} leituras). Parei aqui; aguardando correção (próxima build).";
    }

    /// <summary>
    /// Builds the failure response for a write that did not stick, carrying the diagnostic lines
    /// collected so far.
    /// </summary>
    object Parou(string msg) => new { ok = false, conferido = false, erro = msg, semBloco0220 = msg == MsgSem0220, cru = cru0220 };

    /// <summary>
    /// Valida o retângulo antes de virar bytes: evita escrever em valores que
    /// a processadora não aceita (e que o NovaLCT também não aceitaria).
    /// </summary>
    public static string? ValidarJanela(int x, int y, int w, int h)
    {
        // Checks run in order: too small, then too large, then position. For example, w = 63 fails
        // the first check and x = -40000 fails the last.
        if (w < JanelaMin || h < JanelaMin)
            return $"Tamanho mínimo da camada: {JanelaMin} × {JanelaMin} px.";
        if (w > JanelaMax || h > JanelaMax)
            return $"Tamanho máximo da camada nesta processadora: {JanelaMax} px.";
        if (x < PosMin || x > PosMax || y < PosMin || y > PosMax)
            return $"Posição fora da faixa da processadora ({PosMin} a {PosMax} px).";
        return null;
    }

    /// <summary>
    /// Muda tamanho e posição de uma camada. Na principal, fora do envio,
    /// põe antes o modo de escala Custom confirmado. No envio, nos modelos
    /// com V-Can, a camada principal vai por ele.
    /// </summary>
    public async Task<object> CamadaJanela(int layerId, int x, int y, int w, int h, bool doEnvio = false, bool? ligada = null, int? fonte = null)
    {
        // Ocupar marks the "camada" operation for the whole call and is released when the method
        // returns.
        using var operacao = Ocupar("camada");
        // On the send path, the main layer of a model accepted by CamadaVcanSuportada goes by
        // V-Can when Liberado allows it. Otherwise the caller gets panel instructions with ok =
        // false, and the 0x0220 path below is not tried.
        if (doEnvio && layerId == 0 && CamadaVcanSuportada(modelo))
        {
            if (Liberado("camada"))
                return await AjustarCamadaVcan(w, h, x, y, ligada, fonte);
            return new
            {
                ok = false, automatica = false, ajustada = false, pelopainel = true, recursoTeste = true,
                painel = new { w, h, x, y, modo = "Custom" },
                mensagem = MsgCamadaPainel(w, h, x, y), erro = MsgCamadaPainel(w, h, x, y),
                podeRestaurarCamada = false
            };
        }
        // The lock bypass is asked for only on the send path for the main layer.
        var trava = Travado(out var conf, doEnvio && layerId == 0);
        if (trava != null) return trava;
        if (layerId == 2) return Resultado.NaoSuporta(MsgPip2);
        if (layerId != 0 && layerId != 1) return Resultado.Erro("Camada inválida.");
        var invalida = ValidarJanela(x, y, w, h);
        if (invalida != null) return Resultado.Erro(invalida);
        // A new list per call, so the cru returned holds only this call's writes and reads.
        cru0220 = new List<string>();
        try
        {
            var avisos = new List<string>();
            bool escalaEscrita = false;
            // The main window is at 0x0220000D and PIP 1 at 0x02200033, both 8 bytes; the current
            // value is kept to report as antes.
            uint endJanela = layerId == 0 ? 0x0220000Du : 0x02200033u;
            var antes = JanelaVideo.De(await Ler0220(endJanela, 8), 0);
            // The scale mode byte is set to the confirmed Custom value only for the main layer
            // outside the send path, and only when it differs from the current byte.
            if (layerId == 0 && !doEnvio)
            {
                int atual = (await Ler0220(0x02200000, 1))[0];
                if (conf?.ModoEscalaCustom is int custom)
                {
                    if (atual != custom)
                    {
                        var r = await EscreverConferir(0x02200000, [(byte)custom], "o modo de escala Custom");
                        // If the scale mode does not stick, the window is not written.
                        if (r != null) return Parou(r);
                        escalaEscrita = true;
                    }
                }
                else
                    avisos.Add("Modo de escala “Custom” não confirmado: se o painel não estiver em Custom, a processadora pode ignorar o tamanho.");
            }
            var bytes = new JanelaVideo(w, h, x, y).Bytes();
            var falha = await EscreverConferir(endJanela, bytes, $"a janela {w}×{h} em {x},{y}");
            // On the send path a failure carries MsgCamadaNaoConfirmada in front of the reason;
            // elsewhere it is the plain Parou response.
            if (falha != null)
                return doEnvio
                    ? new { ok = false, conferido = false, erro = MsgCamadaNaoConfirmada + ". " + falha, semBloco0220 = falha == MsgSem0220, cru = cru0220 }
                    : Parou(falha);
            // Remembered only for the main layer, and only after the reread matched.
            if (layerId == 0) camadaAjustada = new JanelaVideo(w, h, x, y);
            return Resultado.Ok(new
            {
                ok = true, conferido = true, layerId, x, y, w, h, escalaEscrita, avisos,
                antes = new { w = antes.W, h = antes.H, x = antes.X, y = antes.Y },
                cru = cru0220
            });
        }
        catch (Exception e) when (Falha(e))
        {
            // Errors accepted by Falha still return the diagnostic lines gathered up to that
            // point.
            return new { ok = false, erro = e.Message, cru = cru0220 };
        }
    }

    /// <summary>Troca a fonte da camada principal ou do PIP 1.</summary>
    public async Task<object> CamadaFonte(int layerId, int fonte)
    {
        using var operacao = Ocupar("camada");
        // No send-path bypass here: changing a source always needs a stored confirmation.
        var trava = Travado(out _);
        if (trava != null) return trava;
        if (layerId == 2) return Resultado.NaoSuporta(MsgPip2);
        if (layerId != 0 && layerId != 1) return Resultado.Erro("Camada inválida.");
        // Only codes listed in Fontes.Codigos are written, each as one byte.
        if (!Fontes.Codigos.Contains(fonte)) return Resultado.Erro($"Fonte {fonte} não é um código conhecido.");
        try
        {
            // The main layer's source byte is at 0x0220002D and PIP 1's at 0x02200031.
            uint end = layerId == 0 ? 0x0220002Du : 0x02200031u;
            var falha = await EscreverConferir(end, [(byte)fonte], "a fonte " + Fontes.Nome(fonte));
            if (falha != null) return Parou(falha);
            return Resultado.Ok(new { ok = true, conferido = true, layerId, fonte });
        }
        catch (Exception e) when (Falha(e)) { return Resultado.Erro(e.Message); }
    }

    /// <summary>Liga ou desliga o PIP 1.</summary>
    public async Task<object> CamadaPip(int layerId, bool on)
    {
        using var operacao = Ocupar("camada");
        var trava = Travado(out _);
        if (trava != null) return trava;
        if (layerId == 2) return Resultado.NaoSuporta(MsgPip2);
        // The main layer has no on/off, so only layer 1 gets this far.
        if (layerId != 1) return Resultado.Erro("Só o PIP liga e desliga (a camada principal fica sempre no ar).");
        try
        {
            // Writes 1 for on or 0 for off as a single byte, then checks it by rereading.
            var falha = await EscreverConferir(0x02200030, [(byte)(on ? 1 : 0)], on ? "o PIP ligado" : "o PIP desligado");
            if (falha != null) return Parou(falha);
            return Resultado.Ok(new { ok = true, conferido = true, layerId, on });
        }
        catch (Exception e) when (Falha(e)) { return Resultado.Erro(e.Message); }
    }

    /// <summary>
    /// Chooses the V-Can path in CamadaJanela by line and model Id.
    /// </summary>
    public static bool CamadaVcanSuportada(ModeloClassico m) => m.Linha == "classica" && m.Id == 25100;

    /// <summary>
    /// True only when the model qualifies and the "camada" feature is allowed by Liberado.
    /// </summary>
    bool CamadaVcanAtiva => CamadaVcanSuportada(modelo) && Liberado("camada");

    public string? UltimaCamada { get; private set; }

    /// <summary>
    /// Same pattern as Cru, with its own prefix and list.
    /// </summary>
    void Cru13(string linha) { Log("classica 0x13: " + linha); cru13?.Add(linha); }

    /// <summary>
    /// CamadaJanela returns this text as both mensagem and erro when the V-Can path is not allowed.
    /// </summary>
    public static string MsgCamadaPainel(int w, int h, int x, int y) =>
        $"Camada principal {w}×{h} em {x},{y}: aguardando correção (próxima build). No DorveFen, \"Restaurar a camada\" volta à de antes.";
}
