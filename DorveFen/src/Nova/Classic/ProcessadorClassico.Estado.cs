using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace DorveFen.Nova.Classic;

/// <summary>
/// Processadora clássica falando o mesmo protocolo do NovaLCT, pelo USB ou pela rede.
/// </summary>
public sealed partial class ProcessadorClassico : IProcessador, IAsyncDisposable
{
    private string Registrar(string oque)
    {
        var rx = ProcRx();
        // For these operations, an unknown receiver state is logged as "rx=—" instead of "rx=?".
        if (rx.EndsWith("rx=?") && (oque.StartsWith("CAMADA") || oque.StartsWith("ESCRITA 0x13") || oque.StartsWith("VIGIA") || oque.StartsWith("ENTRADA"))) rx = rx[..^1] + "—";
        var linha = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} · {oque} · {rx} ·" +
                    $"{modelo.Nome} série {(string.IsNullOrEmpty(Info.Serie) ? "?" : Info.Serie)} · {cli.Transporte.Tipo} {cli.Transporte.Endereco}";
        Log("classica: " + linha);
        // A failure to write the log file is only logged, and the line is still returned. Other
        // exceptions propagate.
        try { GravacaoClassica.Registrar(GravacaoClassica.ArquivoRegistro, linha, Log); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { Log("classica: registro da gravação não salvo: " + ex.Message); }
        return linha;
    }

    /// <summary>
    /// Restaurar o que estava gravado, tirando o DorveFen de cima. Depois de voltar a tela e gravar, espera as receptoras
    /// e confere pela leitura de volta o que o backup marca para conferir.
    /// </summary>
    public async Task<object> RestaurarGravado(string confirmacao, string? arquivo = null)
    {
        // This is taken before any check, so even a refused restore clears the cached monitor
        // layout.
        using var operacao = Ocupar("gravacao");
        using var quemRest = ClienteClassico.Quem("restaurar gravado", true);
        if (!GravarSuportado(modelo)) return Resultado.NaoSuporta(MsgSoVx1000);
        if (!RecursosTeste.Ligado) return RecursosTeste.Recusa();
        // The phrase must match exactly, including case and punctuation.
        if (confirmacao != "Isto grava de vez na VX1000 e nas placas: a configuração atual da processadora será substituída") return new { ok = false, precisaConfirmar = true, erro = "Restauração recusada: falta a confirmação na tela." };
        // GetFileName drops any directory part, so only files directly in PastaBackup can be
        // chosen, e.g. "..\x.json" becomes "x.json". A blank name falls back to the backup taken
        // before DorveFen.
        var arq = string.IsNullOrWhiteSpace(arquivo) ? backupAntesDoDorveFen : Path.Combine(PastaBackup, Path.GetFileName(arquivo.Trim()));
        if (arq is null || !File.Exists(arq)) return Resultado.Erro("Não há backup de antes do DorveFen nesta conexão para restaurar.");
        // VoltarTela runs first, then the write, then the read-back. If VoltarTela fails, nothing
        // is written.
        if (!OkDe(await VoltarTela(arq), out var falha)) { Registrar("RESTAURAR parou na volta (" + falha + ")"); return new { ok = false, erro = falha, backup = arq }; }
        try { await EscreverGravacao(); }
        catch (Exception ex) when (Falha(ex)) { Registrar("RESTAURAR: gravação recusada (" + ex.Message + ")"); return new { ok = false, erro = "Voltou, mas a gravação não foi aceita: " + ex.Message, backup = arq }; }
        // Conferir: depois de gravar, ler de volta o que o backup marca para conferir.
        ArquivoBackup? backup = null;
        // If the backup cannot be read or parsed, it stays null. Then there are no ports to wait
        // on and nothing to read back, and the result reports that it matches.
        try { backup = JsonSerializer.Deserialize<ArquivoBackup>(await File.ReadAllTextAsync(arq)); }
        catch (Exception ex) when (ex is IOException or JsonException) { }
        // This collects the ports of type 1 steps, skipping Rx 0xFFFF and Porta 255. Duplicates
        // are removed.
        var portasCfg = (backup?.Passos ?? []).Where(i => i.Tipo == 1 && i.Rx != 0xFFFF && i.Porta != 255).Select(i => i.Porta).Distinct().ToList();
        // Only the first configured port is waited on. With no ports, the wait is skipped and
        // reported as ok after 0 ms.
        var (txOkRestaura, esperouRestaura) = portasCfg.Count > 0 ? await EsperarReceptoras(portasCfg[0]) : (true, 0);
        var naoBate = new List<string>();
        foreach (var i in (backup?.Passos ?? []).Where(i => i.Tipo == 0 && i.Conferir && i.Hex != null && !i.Todas))
        {
            try
            {
                // End is parsed as a hex address. The read length is the byte count of the backup
                // hex, e.g. "0A0B" reads 2 bytes.
                var relido = Pacote55AA.Hex(await cli.Ler(TipoDestino.Processadora, 0, 0, Convert.ToUInt32(i.End, 16), Convert.FromHexString(i.Hex!).Length));
                // This is an exact string comparison, so the backup hex must use the same format
                // that Pacote55AA.Hex produces. Collection stops at 6 mismatches, and a read
                // failure stops it at once.
                if (relido != i.Hex) { naoBate.Add($"{i.End}: backup {i.Hex}, lido {relido}"); if (naoBate.Count >= 6) break; }
            }
            catch (Exception ex) when (Falha(ex)) { naoBate.Add(i.End + ": não lido (" + ex.Message + ")"); break; }
        }
        // The log line shows at most 4 differences, while the error in the result lists all of
        // them.
        var conferencia = naoBate.Count == 0 ? " · ✓ confere" : " · leitura de volta NÃO bate: " + string.Join("; ", naoBate.Take(4));
        var linha = Registrar("RESTAURADO e GRAVADO o backup " + Path.GetFileName(arq) + conferencia);
        var pendentes = new List<string>();
        if (!txOkRestaura) pendentes.Add($"As receptoras não voltaram a responder em {GravacaoClassica.EsperaMaxMs / 1000} s depois de gravar: confira a tela.");
        // When the read-back differs, restaurado stays true but ok is false, because the restore
        // and the write did happen.
        return naoBate.Count > 0
            ? (object)new { ok = false, restaurado = true, erro = "Restaurado e gravado, mas a leitura de volta NÃO bate: " + string.Join("; ", naoBate), backup = arq, esperouMs = esperouRestaura, registro = linha, avisos = pendentes }
            : new { ok = true, restaurado = true, gravado = true, backup = arq, esperouMs = esperouRestaura, registro = linha, avisos = pendentes };
    }

    /// <summary>Há uma operação demorada rodando contra o aparelho: leitura/gravação da tela, backup ou restauração.</summary>
    public bool EmOperacao => Volatile.Read(ref operacoes) > 0;

    /// <summary>O nome da operação demorada que está em curso. Vazio quando não há nenhuma.</summary>
    public string OperacaoAtual => EmOperacao ? operacaoAtual : "";

    /// <summary>Marca o aparelho como ocupado até o Dispose. Soma quando uma operação dispara outra.</summary>
    public IDisposable Ocupar(string oque)
    {
        // Nested operations add to the counter, and the last name set wins in operacaoAtual.
        Interlocked.Increment(ref operacoes);
        operacaoAtual = oque;
        // Qualquer layout de monitor guardado pertence a outra tela: a próxima leitura refaz.
        layoutMonitor = null;
        return new FimOperacao(this);
    }

    /// <summary>Resposta do monitor enquanto o aparelho está ocupado.</summary>
    private object Pausado() => new { ok = true, pausado = true, motivo = OperacaoAtual == "" ? "leitura" : OperacaoAtual };

    /// <summary>Lê, por porta, a área configurada e as posições das receptoras.</summary>
    private async Task<List<PortaMonitor>> LerLayoutMonitor()
    {
        var cont = await ReceptorasConfiguradas(true);
        var resultado = new List<PortaMonitor>();
        for (int p = 0; p < cont.Length; p++)
        {
            // Returns null when an operation starts mid-read. Monitorar treats null as paused and
            // does not cache it.
            if (EmOperacao) return null!;
            int pw = 0, ph = 0, px = 0, py = 0; bool habilitada = false;
            try
            {
                var d = await cli.LerProcessadora(Reg.AreaPorta(p), 9);
                habilitada = d[0] != 0;
                // Width, height, x and y are 16-bit little-endian, e.g. bytes 0x80 0x07 give 1920.
                // If the read fails, all stay 0 and the port is not enabled.
                pw = d[1] | (d[2] << 8);
                ph = d[3] | (d[4] << 8);
                px = d[5] | (d[6] << 8);
                py = d[7] | (d[8] << 8);
            }
            catch (Exception ex) when (Falha(ex)) { }
            // A negative count means it was not read. Zero means the port is empty, and only zero
            // is passed as read.
            if (cont[p] <= 0) { resultado.Add(new PortaMonitor(p + 1, habilitada, px, py, pw, ph, cont[p], null, 0, 0, cont[p] == 0)); continue; }
            // No máximo 512 posições por porta.
            int n = Math.Min(cont[p], 512);
            try
            {
                var d = await cli.Ler(TipoDestino.Processadora, 0, 0, Reg.Posicao(p, 0), 4 * n);
                var pos = new List<(int, int)>(n);
                // Each position is x then y, both 16-bit little-endian.
                for (int i = 0; i < n; i++) pos.Add((d[4 * i] | (d[4 * i + 1] << 8), d[4 * i + 2] | (d[4 * i + 3] << 8)));
                var (ew, eh) = EstimarTamanho(pos, pw, ph, px, py);
                resultado.Add(new PortaMonitor(p + 1, habilitada, px, py, pw, ph, cont[p], pos, ew, eh, true));
            }
            catch (Exception ex) when (Falha(ex)) { resultado.Add(new PortaMonitor(p + 1, habilitada, px, py, pw, ph, cont[p], null, 0, 0, false)); }
        }
        return resultado;
    }

    /// <summary>
    /// The period is in microseconds, and 0 and 65535 give null. For example, 16667 µs gives 1e6 /
    /// 16667 = 59.998…, which rounds to 60.0.
    /// </summary>
    public static double? Fps(int? periodoUs) => periodoUs is > 0 and < 65535 ? Math.Round(1_000_000.0 / periodoUs.Value, 2) : null;

    /// <summary>
    /// Precedence is offline, then hot, then voltage. A hot card with bad voltage counts as
    /// "quente". One sensor within limits is enough for "ok".
    /// </summary>
    public static string EstadoGabinete(bool online, double? temperatura, double? tensao)
        => !online ? "offline"
        : temperatura is double t && t > LimiteQuente ? "quente"
        : tensao is double v && (v < TensaoMinima || v > TensaoMaxima) ? "tensao"
        : temperatura is null && tensao is null ? "sem-sensor" : "ok";

    /// <summary>Leitura do monitor: entrada, layout por porta, estado de cada gabinete e carga das portas.</summary>
    public async Task<object> Monitorar(bool forcar = false, bool receptoras = false, IReadOnlyDictionary<int, int>? plano = null)
    {
        if (EmOperacao) return Pausado();
        // USB is always allowed, while a network connection needs RecursosTeste to be on.
        if (cli.Transporte.Tipo != "usb" && !RecursosTeste.Ligado) return RecursosTeste.Recusa();
        // A second caller gets a paused answer instead of waiting in line. The flag is taken after
        // the early returns above, so those paths never need to reset it.
        if (Interlocked.Exchange(ref monitorando, 1) == 1) return new { ok = true, pausado = true, motivo = "leitura" };
        var t0 = DateTime.UtcNow;
        // Uma leitura do monitor por vez no aparelho.
        await vezUsbMonitor.WaitAsync();
        try
        {
            var avisos = new List<string>();
            // Pro USB: leituras ainda a confirmar no aparelho.
            if (!EscritaConfirmada(modelo)) avisos.Add(AvisoLeituraProUsb);
            // Resolução de entrada e a fonte do sinal. Falha aqui não derruba a tela:
            // a leitura por módulo é a que importa e segue sem estes campos.
            int? lw = null, lh = null, fonte = null;
            try { var r = await cli.LerProcessadora(0x02000024, 4); lw = r[0] | (r[1] << 8); lh = r[2] | (r[3] << 8); }
            catch (Exception ex) when (Falha(ex)) { avisos.Add("resolução de entrada não lida"); }
            try { var r = await cli.LerProcessadora(0x0200004F, 1); fonte = r[0]; }
            catch (Exception ex) when (Falha(ex)) { }
            // Período de entrada em microssegundos: fps = 1e6 / us.
            int? periodo = null;
            try { var r = await cli.LerProcessadora(0x0200001C, 2); periodo = r[0] | (r[1] << 8); }
            catch (Exception ex) when (Falha(ex)) { }
            // Returning here still runs the finally, so the semaphore and the flag are released.
            if (EmOperacao) return Pausado();
            // O layout por porta quase não muda entre uma olhada e outra: na primeira leitura mede, depois reaproveita;
            // forcar mede de novo.
            var layout = forcar ? null : layoutMonitor;
            if (layout is null)
            {
                layout = await LerLayoutMonitor();
                // The cache is only replaced by a complete layout.
                if (layout is null) return Pausado();
                layoutMonitor = layout;
            }
            var gabinetes = new List<object>();
            var portas = new List<object>();
            var fpsEntrada = Fps(periodo);
            // Capacidade de cada porta na taxa de entrada, para o aviso de sobrecarga.
            var capPorta = CargaPortas.Capacidade(fpsEntrada);
            var lidasPorPorta = new Dictionary<int, int>();
            int portasComPlaca = 0, portasComLink = 0;
            // The MaxValue start is never exposed, because the box is only built when at least one
            // cabinet exists.
            int minX = int.MaxValue, minY = int.MaxValue, maxX = 0, maxY = 0;
            int nOk = 0, nQuente = 0, nTensao = 0, nOff = 0, nSem = 0;
            double? tempMax = null;
            var alvosRx = new List<(int, int)>();
            var contagem = new List<string>();
            foreach (var p in layout)
            {
                // A port with configured receivers but no positions read comes out as "nao-lido",
                // not "vazio".
                if (p.Configuradas <= 0 || p.Pos is null)
                {
                    var estado = p.Configuradas < 0 || !p.Lida ? "nao-lido" : "vazio";
                    lidasPorPorta[p.N] = 0;
                    portas.Add(new { n = p.N, habilitada = p.Habilitada, x = p.X, y = p.Y, w = p.W, h = p.H, configuradas = Math.Max(0, p.Configuradas), respondem = 0, detectadas = 0, estado, rxModelo = (string?)null, rxModelos = Array.Empty<string>(),
                        px = 0, pxArea = 0, pxLidos = 0, capacidade = capPorta, pct = 0.0, pctLidos = 0.0, nivel = "ok", tamanhos = Array.Empty<string>(), tamanhoFonte = "" });
                    contagem.Add($"{p.N}:{p.Configuradas}/0"); continue;
                }
                int falhas = 0, detectadas = 0, respondem = 0;
                bool quebrou = false;
                var modelosPorta = new List<string>();
                var placasPorta = new List<PlacaLida>();
                for (int i = 0; i < p.Pos.Count; i++)
                {
                    if (EmOperacao) return Pausado();
                    Monitor s;
                    // Três seguidas sem resposta = módulo apagado/faltando: não fica pagando o tempo de resposta da caixa até o fim.
                    if (falhas >= 3) s = new Monitor(false, null, null);
                    else s = await LerMonitor(p.N - 1, i);
                    falhas = s.Respondeu ? 0 : falhas + 1;
                    // detectadas counts only replies before the first miss, while respondem counts
                    // all of them. For example, replies Y Y N Y give respondem 3 and detectadas 2,
                    // so the port is "rompido".
                    if (s.Respondeu) { respondem++; if (!quebrou) detectadas++; }
                    else quebrou = true; // módulo apagado no meio do enfileirado: os de trás contam só como respondendo
                    var estado = EstadoGabinete(s.Respondeu, s.Temperatura, s.Tensao);
                    switch (estado) { case "ok": nOk++; break; case "quente": nQuente++; break; case "tensao": nTensao++; break; case "offline": nOff++; break; default: nSem++; break; }
                    if (s.Temperatura is double tm && (tempMax is null || tm > tempMax)) tempMax = tm;
                    var (wx, wy) = p.Pos[i];
                    if (s.Respondeu) alvosRx.Add((p.N - 1, i));
                    // Receiver fields are only looked up for modules that replied. The others get
                    // all nulls.
                    var (rxModelo, rxFirmware, rxData, rxTexto, modulo, giro, rxW, rxH, rxVarredura, rxVarreduraEsperada) = s.Respondeu ? CamposReceptora(p.N - 1, i) : default;
                    if (rxModelo is not null && !modelosPorta.Contains(rxModelo)) modelosPorta.Add(rxModelo);
                    // The receiver's own size is used only when both width and height came back.
                    // Otherwise the grid size is used, and the source is marked as "grade".
                    placasPorta.Add(new PlacaLida(wx, wy, rxW ?? p.Gw, rxH ?? p.Gh, s.Respondeu, rxW is not null && rxH is not null ? "receptora" : "grade"));
                    gabinetes.Add(new
                    {
                        porta = p.N, ordem = i + 1, x = wx, y = wy, w = p.Gw, h = p.Gh,
                        online = s.Respondeu, temperatura = s.Temperatura, tensao = s.Tensao, estado,
                        rxModelo, rxFirmware, rxData, rxTexto, modulo, giro,
                        rxW, rxH, rxVarredura, rxVarreduraEsperada
                    });
                    minX = Math.Min(minX, wx); minY = Math.Min(minY, wy);
                    maxX = Math.Max(maxX, wx + (rxW ?? p.Gw)); maxY = Math.Max(maxY, wy + (rxH ?? p.Gh));
                }
                var estadoPorta = detectadas == 0 ? "sem-link" : detectadas < p.Pos.Count ? "rompido" : "ok";
                var carga = CargaPortas.Calcular(placasPorta, fpsEntrada);
                lidasPorPorta[p.N] = detectadas;
                // portasComPlaca counts ports whose positions were read, even if no module
                // replied.
                portasComPlaca++; if (detectadas > 0) portasComLink++;
                portas.Add(new
                {
                    n = p.N, habilitada = p.Habilitada, x = p.X, y = p.Y, w = p.W, h = p.H,
                    configuradas = p.Configuradas, respondem, detectadas, estado = estadoPorta,
                    // Modelo só com uma única variante entre os módulos que responderam: com mistura de modelos na mesma porta fica "varios".
                    rxModelo = modelosPorta.Count == 0 ? null : modelosPorta.Count == 1 ? modelosPorta[0] : "varios",
                    rxModelos = modelosPorta.ToArray(),
                    px = carga.Px, pxArea = carga.PxArea, pxLidos = carga.PxLidos, capacidade = carga.Capacidade,
                    pct = carga.Pct, pctLidos = carga.PctLidos, nivel = carga.Nivel, tamanhos = carga.Tamanhos, tamanhoFonte = carga.FonteTamanho
                });
                contagem.Add($"{p.N}:{p.Configuradas}/{respondem}");
            }
            // The counts read as "porta:configuradas/respondem" joined by commas, e.g.
            // "1:10/10,2:0/0". A port that was not read shows its negative count, like "3:-1/0".
            TalvezLerReceptoras(string.Join(",", contagem), alvosRx, receptoras);
            // Resumo da carga das portas e as diferenças para o plano, quando veio um.
            var diferencas = CargaPortas.Diferencas(lidasPorPorta, plano);
            var cargaPortas = new
            {
                capacidadeBase = CargaPortas.CapacidadeBase, capacidade = capPorta, fps = fpsEntrada,
                bits = 8, portasUsadas = portasComPlaca, portasComLink, totalPortas = layout.Count,
                pctAviso = CargaPortas.PctAviso, pctEstouro = CargaPortas.PctEstouro,
                comparouPlano = plano is not null,
                diferencas = diferencas.Select(x => new { porta = x.Porta, lidas = x.Lidas, plano = x.Plano, texto = x.Texto }).ToArray()
            };
            // Caixa que envolve os gabinetes lidos.
            var gBBox = gabinetes.Count == 0 ? new { x = 0, y = 0, w = 0, h = 0 } : new { x = minX, y = minY, w = maxX - minX, h = maxY - minY };
            var fonteResumo = fonte is int fc ? (object)new { id = fc.ToString(), nome = Fontes.Nome(fc) } : null;
            return new
            {
                ok = true, pausado = false,
                modelo = modelo.Nome, nome = Info.Nome, serie = Info.Serie, transporte = cli.Transporte.Tipo, conexao = cli.Transporte.Tipo + " " + cli.Transporte.Endereco,
                leitura = EscritaConfirmada(modelo) ? "confirmada" : "a-confirmar",
                processadora = new { entrada = fonteResumo, w = lw, h = lh, lida = lw is not null, semSinal = lw is not null && (lw == 0 || lh == 0), fps = fpsEntrada, periodoUs = periodo },
                fps = fpsEntrada, rect = gBBox, portas, carga = cargaPortas, gabinetes,
                resumo = new { total = gabinetes.Count, ok = nOk, quente = nQuente, tensao = nTensao, offline = nOff, semSensor = nSem, temperaturaMax = tempMax },
                limites = new { quente = LimiteQuente, tensaoMin = TensaoMinima, tensaoMax = TensaoMaxima },
                receptoras = ResumoReceptoras(), combinacao = Combinacao(), validados = RecursosValidados(), ms = (int)(DateTime.UtcNow - t0).TotalMilliseconds,
                avisos
            };
        }
        catch (Exception ex) when (Falha(ex)) { return Resultado.Erro(ex.Message); }
        finally { vezUsbMonitor.Release(); Volatile.Write(ref monitorando, 0); }
    }

    public Aparelho Info { get; }
    /// <summary>
    /// This is computed on each read, so it follows RecursosTeste.Ligado as that changes.
    /// </summary>
    public Capacidades Cap => CapacidadesDe(modelo);
    public ModeloClassico Modelo => modelo;
    public CaminhoDuplo Duplo => cli.Duplo;

    private readonly List<(DateTime, uint, string, int?)> escritas13 = new();
    private readonly CancellationTokenSource fimVigia = new();
    private readonly Dictionary<(int Porta, int Receptora), int> rxCasado = new();
    private readonly ConcurrentDictionary<(int Porta, int Receptora), string> modelosCabo = new();
    private readonly Dictionary<(int Porta, int Receptora), RcfgClassica.Modulo> moduloCabo = new();

    private string operacaoAtual = "";
    public IReadOnlyList<string> UltimoRegistro { get; private set; } = Array.Empty<string>();

    private readonly ConcurrentDictionary<(int Porta, int Receptora), ReceptoraLida> receptorasLidas = new();
    private readonly SemaphoreSlim vezUsbMonitor = new(1, 1);
    private volatile string estadoRx = "nunca";

    private ProcessadorClassico(ClienteClassico c, ModeloClassico m, Aparelho info, int pacote = 256)
    {
        // The packet size is kept within 16..256, e.g. 512 from Identificar becomes 256.
        cli = c; modelo = m; Info = info; tamanhoPacote = Math.Clamp(pacote, 16, 256);
        cli.AoEscrever13 = Escrita13; cli.AoEscreverRx = EscritaRx;
        // This is a static map keyed by address, so reopening the same USB address replaces the
        // entry.
        if (EhUsb(info.Endereco)) usbAbertos[info.Endereco] = info;
    }

    /// <summary>O que a tela deixa mexer, a partir do modelo.</summary>
    public static Capacidades CapacidadesDe(ModeloClassico m)
    {
        var escrita = EscritaConfirmada(m);
        var grav = GravadoresTela.Para(m);
        // Position editing is allowed exactly when writing is confirmed for the model.
        var posicao = escrita;
        return new(escrita, posicao, posicao, posicao, false, false,
                   false, grav is { Experimental: false }, false, true, CamadasSuportadas(m), false, false, MappingSuportado(m), grav is { Experimental: true }, GravarSuportado(m) && RecursosTeste.Ligado);
    }

    /// <summary>Escrita confirmada em todos os modelos, menos na linha Pro pelo USB.</summary>
    public static bool EscritaConfirmada(ModeloClassico m) => m.Linha != "pro-usb";

    /// <summary>Aparelhos abertos pelo USB nesta sessão.</summary>
    public static IReadOnlyCollection<Aparelho> UsbAbertos => usbAbertos.Values.ToList();
    /// <summary>
    /// A null address counts as not USB. The prefix check ignores case.
    /// </summary>
    public static bool EhUsb(string endereco) => (endereco ?? "").StartsWith("USB@", StringComparison.OrdinalIgnoreCase);

    /// <summary>Identifica o aparelho: id, série, nome e tamanho máximo de pacote.</summary>
    public static async Task<Identificacao> Identificar(ClienteClassico c, CancellationToken ct = default)
    {
        // A failure to read the id propagates, unlike the serial number and name below, which fall
        // back to empty.
        var idb = await c.LerProcessadora(0x02, 2, ct);
        var id = (ushort)(idb[0] | (idb[1] << 8));
        var serie = ""; var nome = "";
        var pacote = 256;
        // The 8 bytes of the serial number become 16 hex characters.
        try { var s = await c.LerProcessadora(0x16, 8, ct); serie = Convert.ToHexString(s); } catch (Exception ex) when (Falha(ex)) { }
        try { var n = await c.LerProcessadora(0x14000000, 88, ct); nome = DecodificarNome(n); } catch (Exception ex) when (Falha(ex)) { }
        // Com 0xA8 em 0x06, 0x07 guarda o tamanho máximo de um pacote; sem isso o aparelho serve 256.
        try { if ((await c.LerProcessadora(0x06, 1, ct))[0] == 0xA8) { var b = await c.LerProcessadora(0x07, 2, ct); var p = b[0] | (b[1] << 8); if (p >= JanelaMin) pacote = p; } } catch (Exception ex) when (Falha(ex)) { }
        return new(id, Modelos.Achar(id), serie, nome, pacote);
    }
}
