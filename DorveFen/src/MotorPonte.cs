/*
 * Starts the child engine process, or adopts one left running, and talks to it over a named pipe
 * with one JSON object per line. Pedir tags each request with a new id, parks a
 * TaskCompletionSource in pend and blocks until the background Ler loop completes it with the
 * matching "r" reply; Ler also forwards "saude" and "aviso" messages to the page. Every setting
 * the page asks for (resolution, scale, sync, output window, layers, previews, safety screen,
 * videos, audio, shadow mode) is kept here so that Reaplicar can replay it on a fresh engine. The
 * Vigiar thread checks the engine once per second and restarts it under lk with growing backoff.
 * Pixels reach the engine through MemoriaImagem objects, guarded by lkMem, whose name and version
 * travel inside the JSON requests.
 */
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using DorveFen.Banco;
using DorveFen.Motor;

namespace DorveFen;

/// <summary>
/// A ponte entre a interface (este processo) e o motor (processo filho). Sobe
/// o motor ao iniciar (ou adota o que ficou rodando), fala o protocolo sobre o
/// pipe e o vigia: se o motor morre ou trava, é reiniciado e recebe de novo a
/// última configuração (resolução, escala, saída, camadas, conteúdo).
/// </summary>
public sealed class MotorPonte : IDisposable
{
    /// <summary>Por quanto tempo o motor mantém a saída depois que a interface
    /// fecha (12 h).</summary>
    public const int ManterS = 3600 * 12;

    /// <summary>
    /// Sent in the "ola" handshake and compared with the engine's answer and with the value
    /// recorded in motor.json; a mismatch rejects the connection, or kills a leftover engine,
    /// instead of talking to it.
    /// </summary>
    private const int Protocolo = 5;

    /// <summary>A ponte viva (as rotas da página chegam por ela).</summary>
    public static MotorPonte Atual;

    /// <summary>Mensagens para a página (saúde, avisos, reinícios).</summary>
    public static Action<string> AvisarPagina;

    /// <summary>Nomes amigáveis dos monitores por id ("DISPLAY1"...).</summary>
    public static Func<IReadOnlyDictionary<string, string>> NomesMonitores;

    /// <summary>O retângulo do monitor onde está a Mesa (a janela do DorveFen).</summary>
    public static Func<(int X, int Y, int W, int H)?> MonitorDaMesa;

    /// <summary>Se o modo ensaio está ligado (bloqueia a segurança e muda o áudio).</summary>
    public static Func<bool> EnsaioLigado;

    /// <summary>
    /// Replies still awaited, keyed by request id. Ler completes the entry whose id comes back, and
    /// Desligar fails every remaining entry with IOException, so callers blocked in Pedir wake at
    /// once on a disconnect instead of waiting out their timeout.
    /// </summary>
    readonly ConcurrentDictionary<long, TaskCompletionSource<JsonElement>> pend = new();
    public string Exe { get; }
    /// <summary>
    /// Data folder: passed to the engine with --dados and read here for solo.json,
    /// apresentacao.json and motor.json; shadow sessions write their subfolders under it.
    /// </summary>
    private readonly string dados;
    private Process proc;
    private NamedPipeClientStream pipe;
    private CanalLinhas canal;
    /// <summary>
    /// Request id counter, raised with Interlocked by both Pedir and EnviarChave, so ids stay
    /// unique across the page threads, the watchdog and the reconnect paths.
    /// </summary>
    private long seq;
    /// <summary>
    /// Last health message with its "t" field removed. saudeEm is its arrival tick, also reset by
    /// Conectar so a fresh link gets the full TravadoMs grace before Vigiar calls it hung.
    /// </summary>
    private JsonObject saude;
    private long saudeEm;
    /// <summary>
    /// Volatile because the Vigiar thread reads them: Iniciar and ReconectarSeRodando set
    /// querRodando and clear parando; Parar, AoFechar and Dispose do the opposite, which stops any
    /// further restart.
    /// </summary>
    private volatile bool querRodando;
    private volatile bool parando;
    /// <summary>
    /// True when the current link came from TentarAdotar instead of a process started here; it is
    /// only reported through Info.
    /// </summary>
    private bool adotado;
    /// <summary>
    /// Tick before which Vigiar makes no new restart attempt; set to 0 after a restart that
    /// connects.
    /// </summary>
    private long proximaTentativa;
    /// <summary>
    /// Created once by IniciarVigia and left running for the life of the process.
    /// </summary>
    private Thread vigia;

    /// <summary>
    /// Memories the engine writes the program and preview thumbnails into; the On flags say whether
    /// each is in use, so ReaplicarMesa can turn them back on after a restart.
    /// </summary>
    private MemoriaImagem prevMini; private bool prevMiniOn;
    /// <summary>
    /// sombraCfg is the last shadow configuration sent, without its "simular" and "pausar" fields,
    /// and is replayed on a restart while sombraModo holds.
    /// </summary>
    private bool sombraModo; private JsonObject sombraCfg;
    private MemoriaImagem sombraMini; private MemoriaImagem sombraFoto;
    /// <summary>
    /// seguranca is whether the safety screen is on, segImagem whether mem[7] holds its picture,
    /// and segPreto whether it is shown as plain black; SegurancaPreto reports the last only while
    /// safety is on.
    /// </summary>
    private bool seguranca; private bool segImagem; private bool segPreto;
    private MemoriaImagem mini; private bool miniOn;

    // o que foi pedido (reaplicado se o motor reiniciar)
    private string gpu = ""; private string escala = "auto";
    /// <summary>
    /// Defaults kept until the page or an adopted engine changes them; Reaplicar sends each of them
    /// to every new engine.
    /// </summary>
    private string sincronia = "relogio"; private int resW = 1920; private int resH = 1080;
    /// <summary>
    /// Seconds passed to the engine as --espera and with the "espera" request; Espera only accepts
    /// 5 to 604800.
    /// </summary>
    private int esperaS = 600;
    // apresentação: "padrao"|"vsync"|"tearing", guardada em apresentacao.json
    private string apresentacao = "padrao";
    /// <summary>Memórias de imagem por camada (0..6) e a da tela de segurança (7).</summary>
    private readonly MemoriaImagem[] mem = new MemoriaImagem[8];

    /// <summary>O último pedido de cada camada: reaplicado após um reinício do motor,
    /// com as imagens mais recentes.</summary>
    private readonly JsonObject[] camadaPedido = new JsonObject[7];

    /// <summary>
    /// Last preview request per layer (0..6); Trocar moves it into camadaPedido when preview and
    /// program swap.
    /// </summary>
    private readonly JsonObject[] prevPedido = new JsonObject[7];

    /// <summary>
    /// Preview images per layer, written by Previa through Gravar with slot 7 + n.
    /// </summary>
    private readonly MemoriaImagem[] memPrev = new MemoriaImagem[7];

    // Todas as entradas de mem/memPrev/camadaPedido/prevPedido passam por aqui.
    private readonly object lkMem = new();

    // a saída aberta (reaberta quando o motor reinicia)
    private JsonObject saida;

    // volta a 'preto' (e eventualmente fecha a saída) ao chegar a conteudoAte
    private string conteudo = "preto"; private long conteudoAte; private bool fecharDepois;

    // a mesa por monitor, resolvida fora da thread do pipe
    private Task mesaTarefa; private volatile SaidaEmergencia.Ret mesaCache;
    /// <summary>
    /// ReavaliarCobertura ignores health that arrived less than 700 ms after this tick, since it
    /// may describe the window from before the open.
    /// </summary>
    private long abrirEm;            // o último abrir em ticks
    /// <summary>
    /// Makes coverage checks run at most every 2 s once they get past their entry conditions.
    /// </summary>
    private long proximaReaval;      // próxima reavaliação da cobertura (ticks)
    /// <summary>
    /// Cleared by every open, so each newly opened output can warn the operator once.
    /// </summary>
    private bool avisouCobrindo;     // o aviso de cobertura já foi dado

    /// <summary>
    /// audioCfg is the page's audio configuration with an "ensaio" field added; audioEnsaio is the
    /// rehearsal state last put into it, compared by ConferirEnsaioAudio.
    /// </summary>
    private JsonObject audioCfg; private bool audioEnsaio;
    /// <summary>
    /// bancoPode stays null until the first Banco permission check, so that first result is sent
    /// without a log line or page warning; bancoConferido is the tick of the last check.
    /// </summary>
    private bool? bancoPode; private long bancoConferido;

    /// <summary>
    /// Video load requests by video id ("banco:" plus the Banco id for Banco items), replayed by
    /// ReaplicarVideos; entries carrying "bancoId" make ConferirBanco run.
    /// </summary>
    private readonly Dictionary<string, JsonObject> videos = new();
    private readonly object lkVid = new();
    /// <summary>
    /// Holds only "seguir" or "seguranca"; read from solo.json, changed by Solo, and sent with the
    /// "banco" and "manter" requests.
    /// </summary>
    private string bancoAoFechar = "seguir";
    /// <summary>
    /// The last 20 "videoFim" warnings, appended by Ler under lkVid with the oldest dropped first.
    /// </summary>
    public readonly List<JsonElement> UltimosFins = new();

    public bool ModoSombra => sombraModo;
    /// <summary>
    /// Trocas counts swaps the engine accepted; SegurancaDesde is the Unix millisecond time when
    /// safety last went from off to on.
    /// </summary>
    public long Trocas { get; private set; }
    public long SegurancaDesde { get; private set; }

    /// <summary>Onde está o DorveFen.Motor.exe procurado; null se não estiver.</summary>
    public static string AcharExe()
    {
        // Folder of the running executable, or the app base directory when no process path is
        // known.
        var pasta = Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory;
        // The assembly version drives both the list of candidate paths and the version check on
        // each found file.
        var v = typeof(MotorPonte).Assembly.GetName().Version;
        var exe = AcharExeEm(pasta, v);
        try
        {
            // Only the logging sits in the try, so a failure to log cannot change the returned
            // path.
            if (exe != null) MainForm.Log("motor: achado em " + exe);
            else
            {
                // An engine of another version is only mentioned in the log; it is never returned
                // or started.
                var outra = OutraVersaoEm(pasta, v);
                MainForm.Log("motor: não achado; procurei: " + string.Join("; ", CaminhosProcurados(pasta, v))
                    + (outra != null ? " (há um motor de outra versão em " + outra + ", não usado)" : ""));
            }
        }
        catch { }
        return exe;
    }

    /// <summary>O primeiro caminho procurado que existe e é da versão deste app.</summary>
    public static string AcharExeEm(string pasta, Version v) => CaminhosProcurados(pasta, v).FirstOrDefault(p => File.Exists(p) && VersaoServe(p, v));

    /// <summary>Se o exe é da versão deste app (major, minor e build iguais). Sem
    /// versão no exe, ou num build de desenvolvimento, qualquer um serve.</summary>
    public static bool VersaoServe(string exe, Version v)
    {
        // A null version, or a build number below 100, is treated as a development build and
        // accepts any engine file.
        if (v == null || v.Build < 100) return true;
        try
        {
            var fv = FileVersionInfo.GetVersionInfo(exe);
            // A file with no version resource reads 0.0.0 and is accepted.
            if (fv.FileMajorPart == 0 && fv.FileMinorPart == 0 && fv.FileBuildPart == 0) return true;
            return fv.FileMajorPart == v.Major && fv.FileMinorPart == v.Minor && fv.FileBuildPart == v.Build;
        }
        catch { return true; }
    }

    /// <summary>Um exe de outra versão presente num dos caminhos procurados.</summary>
    public static string OutraVersaoEm(string pasta, Version v) => CaminhosProcurados(pasta, v).FirstOrDefault(p => File.Exists(p) && !VersaoServe(p, v));

    /// <summary>Verificador de deploy: retorna 0 se o motor desta versão foi achado.</summary>
    public static int Conferir(TextWriter o, string pasta = null, Version v = null, bool? canalMotor = null)
    {
        // When the channel carries no engine (canalMotor, or Canal.Motor when that is null, is
        // false) the check passes with 0 and says so.
        if (!(canalMotor ?? Canal.Motor)) { o.WriteLine("motor: canal sem motor"); return 0; }
        pasta ??= Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory; v ??= typeof(MotorPonte).Assembly.GetName().Version;
        var exe = AcharExeEm(pasta, v);
        // Returns 0 when found and 1 when not, printing the searched paths in the failure case.
        if (exe != null) { o.WriteLine("motor: " + exe); return 0; }
        o.WriteLine("motor: NAO ACHADO (procurei: " + string.Join("; ", CaminhosProcurados(pasta, v)) + ")"); return 1;
    }

    /// <summary>Texto de erro quando não acha o motor.</summary>
    public static string MsgSemMotor(string pasta, Version v)
        => "DorveFen.Motor.exe não foi achado. Procurei em: " + string.Join("; ", CaminhosProcurados(pasta, v))
            + ". Extraia o .zip inteiro na mesma pasta (o DorveFen-….exe e a pasta motor\\ lado a lado).";

    /// <summary>Os caminhos onde o motor é procurado, na ordem.</summary>
    public static List<string> CaminhosProcurados(string pasta, Version v)
    {
        var nomes = new List<string>();
        // For builds of 100 and up the versioned name is "0.2." plus build minus 99 in two digits:
        // build 105 gives "0.2.06", build 100 gives "0.2.01"; smaller builds get no versioned
        // names.
        var ver = v != null && v.Build >= 100 ? $"0.2.{v.Build - 99:00}" : null;
        // Search order for build 105 in folder P: P\motor-0.2.06\DorveFen.Motor.exe,
        // P\motor\DorveFen.Motor.exe, P\DorveFen.Motor-0.2.06.exe, P\DorveFen.Motor.exe; the first
        // existing file of the right version wins.
        if (ver != null) nomes.Add(Path.Combine("motor-" + ver, "DorveFen.Motor.exe"));
        nomes.Add(Path.Combine("motor", "DorveFen.Motor.exe"));
        if (ver != null) nomes.Add("DorveFen.Motor-" + ver + ".exe");
        nomes.Add("DorveFen.Motor.exe");
        return nomes.Select(n => Path.Combine(pasta, n)).ToList();
    }

    /// <summary>
    /// A missing exe leaves Exe null, which makes Iniciar answer "sem_motor". Solo mode, the Banco
    /// close behaviour and the presentation mode are loaded from disk here; unreadable files or
    /// unknown values keep the field defaults.
    /// </summary>
    public MotorPonte(string exe, string pastaDados)
    {
        Exe = exe != null && File.Exists(exe) ? exe : null;
        dados = pastaDados;
        try { var ds = JsonDocument.Parse(File.ReadAllText(Path.Combine(dados, "solo.json"))).RootElement;
            SoloAtivo = DorveFen.Motor.MotorProtocolo.B(ds, "solo");
            var b = DorveFen.Motor.MotorProtocolo.S(ds, "bancoAoFechar", "");
            if (b == "seguir" || b == "seguranca") bancoAoFechar = b; } catch { }
        try { var m = DorveFen.Motor.MotorProtocolo.S(JsonDocument.Parse(File.ReadAllText(Path.Combine(dados, "apresentacao.json"))).RootElement, "modo", "");
            if (m == "padrao" || m == "vsync" || m == "tearing") apresentacao = m; } catch { }
        AudioApps.Iniciar(dados);
        // AudioApps gets the live engine pid, or an empty array while no engine process runs.
        AudioApps.NossosPids = () => Pid is { } p ? new[] { p } : Array.Empty<int>();
    }

    /// <summary>A mesa no monitor onde o DorveFen está (lookup fora do pipe, cache).</summary>
    private SaidaEmergencia.Ret Mesa()
    {
        // Without a monitor provider the cache is returned as it stands, null if it was never
        // filled.
        if (MonitorDaMesa == null) return mesaCache;
        var t = mesaTarefa;
        // A new lookup starts only when none is in flight, so repeated calls share one background
        // task.
        if (t == null || t.IsCompleted)
            mesaTarefa = t = Task.Run(() =>
            {
                try { var r = MonitorDaMesa?.Invoke();
                    if (r != null) mesaCache = new SaidaEmergencia.Ret(r.Value.X, r.Value.Y, r.Value.W, r.Value.H); }
                catch { /* o cache fica como está */ }
            });
        // Blocks at most 500 ms, and only when there is no cached value yet; otherwise the last
        // cached rectangle is returned at once while the refresh runs.
        if (mesaCache == null) t.Wait(500);
        return mesaCache;
    }

    /// <summary>Abre a saída no motor, com a decisão de ficar por cima ou não da Mesa.</summary>
    private JsonElement AbrirNoMotor(JsonObject s, int ms, out JsonObject envio)
    {
        var temDecisao = SaidaEmergencia.TemDecisao(s);
        var modo = s["modo"]?.GetValue<string>() ?? "tela";

        SaidaEmergencia.Ret mesa = null;
        SaidaEmergencia.Ret pedido = null;
        List<(string ID, SaidaEmergencia.Ret r)> monitores = null;
        // Geometry is gathered only when SaidaEmergencia says this request needs it; the Mesa
        // rectangle comes from the cache, not from the pipe thread.
        if (SaidaEmergencia.PrecisaGeometria(s, modo))
        {
            mesa = Mesa();
            try
            {
                // A failed monitor list is logged and leaves monitores null; the open still goes
                // ahead and PrepararAbrir decides with what it has.
                var mon = Pedir("monitores", null, 3000);
                if (mon.TryGetProperty("monitores", out var lista) && lista.ValueKind == JsonValueKind.Array)
                    monitores = lista.EnumerateArray().Select(m => (
                        DorveFen.Motor.MotorProtocolo.S(m, "id", ""),
                        new SaidaEmergencia.Ret((int)DorveFen.Motor.MotorProtocolo.N(m, "x", 0), (int)DorveFen.Motor.MotorProtocolo.N(m, "y", 0), (int)DorveFen.Motor.MotorProtocolo.N(m, "w", 0), (int)DorveFen.Motor.MotorProtocolo.N(m, "h", 0)))).ToList();
            }
            catch (Exception e) { MainForm.Log("motor: lista de monitores para a decisão do abrir: " + e.Message); }
            // The requested monitor rectangle is used only for the cover log line below.
            pedido = SaidaEmergencia.RetSaida(s["monitor"]?.GetValue<string>() ?? "", monitores);
        }

        // envio is what is sent and what Saida stores as the open output, so later replays and
        // AoFechar see the same topmost decision.
        envio = SaidaEmergencia.PrepararAbrir(s, monitores, mesa);
        var cobrindo = envio["topmost"].GetValue<bool>();
        if (modo == "tela")
        {
            MainForm.Log("motor: " + SaidaEmergencia.LinhaDecisao(temDecisao, mesa != null && pedido != null, cobrindo));
            if (!temDecisao) MainForm.Log("motor: " + SaidaEmergencia.LinhaCobertura(mesa, pedido, cobrindo));
        }
        // Set before the request so ReavaliarCobertura discards health that predates this open and
        // may warn once more for it.
        abrirEm = Environment.TickCount64; avisouCobrindo = false;
        return Pedir("abrir", envio, ms);
    }

    /// <summary>O cheque periódico da cobertura: se a saída passou a cobrir a Mesa,
    /// avisa o operador (log, balão e página). Roda da vigia, fora do pipe.</summary>
    private void ReavaliarCobertura()
    {
        // Runs from Vigiar once a second but proceeds only when it has health and an open output,
        // is connected, the health came at least 700 ms after the last open and is no more than 3
        // s old. Example: opened at tick 10000, health at 10500 is skipped.
        var now = Environment.TickCount64;
        if (now < proximaReaval) return;
        var sa = saude; var sd = saida;
        if (sa == null || sd == null || !Conectado || saudeEm < abrirEm + 700 || now - saudeEm > 3000) return;
        // The 2 s spacing applies only to checks that passed the conditions above.
        proximaReaval = now + 2000;
        var modo = sa["modo"]?.GetValue<string>() ?? "";
        var topmost = true;
        // A stored output without a readable topmost flag is treated as topmost.
        try { topmost = sd["topmost"]?.GetValue<bool>() ?? true; } catch { /* versão sem o campo */ }
        var cobertura = SaidaEmergencia.RetDaSaude(sa);
        var mesa = Mesa();      // cache, fora da thread do pipe
        // avisouCobrindo is passed in so Avisar can hold back a repeat warning for the same open.
        if (!SaidaEmergencia.Avisar(modo, topmost, cobertura, mesa, avisouCobrindo)) return;
        avisouCobrindo = true;
        const string aviso = SaidaEmergencia.MsgCobrindo;
        MainForm.Log("motor: " + aviso);
        BalaoEmergencia.Mostrar(aviso);
        // A failing page callback is swallowed; the log line and balloon are already out.
        try { AvisarPagina?.Invoke(JsonSerializer.Serialize(new { motor = new { aviso = "cobrindo-mesa", texto = aviso } })); } catch { }
    }

    /// <summary>Lê o modo solo guardado em disco (sem instanciar o motor).</summary>
    public static bool SoloGuardado(string pastaDados)
    {
        // A missing or malformed file reads as solo off.
        try { return DorveFen.Motor.MotorProtocolo.B(JsonDocument.Parse(File.ReadAllText(Path.Combine(pastaDados, "solo.json"))).RootElement, "solo"); }
        catch { return false; }
    }

    public bool Conectado => canal != null;
    public bool SaidaAtiva => saida != null;
    /// <summary>
    /// Null when there is no process, it has exited, or querying it throws.
    /// </summary>
    public int? Pid { get { try { return proc is { HasExited: false } ? proc.Id : null; } catch { return null; } } }
    public int Reinicios { get; private set; }

    /// <summary>
    /// Without an engine file, returns an error object listing the searched paths. Otherwise marks
    /// the engine as wanted, starts it under lk unless already connected, makes sure the watchdog
    /// runs and returns Estado; a null gpuPedida keeps the current GPU choice.
    /// </summary>
    public object Iniciar(string gpuPedida = null)
    {
        if (Exe == null)
        {
            var pasta = Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory;
            Erro = MsgSemMotor(pasta, typeof(MotorPonte).Assembly.GetName().Version);
            return new { ok = false, erro = "sem_motor", texto = Erro, procurei = CaminhosProcurados(pasta, typeof(MotorPonte).Assembly.GetName().Version), pasta };
        }
        if (gpuPedida != null) gpu = gpuPedida;
        querRodando = true; parando = false;
        // lk keeps this start from racing a restart in Vigiar or a stop in Parar.
        lock (lk) { if (!Conectado) Subir(); }
        IniciarVigia();
        return Estado();
    }
    public string Erro { get; private set; } = "";
    private readonly object lk = new();
    /// <summary>
    /// Vigiar keeps only the last 120 s here, and the count picks the retry delay.
    /// </summary>
    private readonly List<long> quedas = new();   // ticks das quedas recentes
    private string versaoMotor = "";
    /// <summary>Motor conectado sem mandar saúde há mais que isto é reiniciado.</summary>
    public int TravadoMs { get; set; } = 15000;

    private void IniciarVigia()
    {
        // One watchdog per instance; as a background thread it does not keep the process alive on
        // exit.
        if (vigia != null) return;
        vigia = new Thread(Vigiar) { IsBackground = true, Name = "vigia do motor" };
        vigia.Start();
    }

    /// <summary>Reconecta a uma instância do motor já rodando.</summary>
    public bool ReconectarSeRodando()
    {
        if (Exe == null) return false;
        // Returns the current state when already connected or when adoption fails; only a fresh
        // adoption marks the engine as wanted and starts the watchdog.
        lock (lk) { if (Conectado || !TentarAdotar()) return Conectado; }
        querRodando = true; parando = false; IniciarVigia();
        return true;
    }

    /// <summary>
    /// Called with lk held, from Iniciar and from Vigiar. Tries to adopt a leftover engine,
    /// otherwise starts a new process on a fresh pipe name and replays every stored setting into
    /// it.
    /// </summary>
    private void Subir()
    {
        // Cleared so that the generic "no response" text below is used only when Conectar did not
        // set a more precise reason.
        Erro = "";
        if (TentarAdotar()) return;   // o motor que ficou ao sair foi reusado
        var pipeName = DorveFen.Motor.MotorProtocolo.NovoNomePipe();
        // The engine gets the pipe name, the data folder, this process id and the wait seconds;
        // --sombra and --gpu are added only when set.
        var args = new List<string> { "--pipe", pipeName, "--dados", dados, "--pai", Environment.ProcessId.ToString(), "--espera", esperaS.ToString() };
        if (sombraModo) args.Add("--sombra");
        if (gpu != "") { args.Add("--gpu"); args.Add(gpu); }
        var psi = new ProcessStartInfo(Exe) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(Exe) };
        foreach (var a in args) psi.ArgumentList.Add(a);
        // Extra variables override inherited ones of the same name.
        if (AmbienteMotor != null) foreach (var kv in AmbienteMotor) psi.Environment[kv.Key] = kv.Value;
        proc = Process.Start(psi) ?? throw new InvalidOperationException("não abriu o motor");
        MainForm.Log($"motor: iniciado pid {proc.Id}");
        // The motor gets 10 s to accept the pipe. On failure it is killed and proc is cleared, so
        // the vigia sees no process and retries with backoff.
        // Conectar may already have said why (a motor of another protocol version).
        if (!Conectar(pipeName, 10000)) { if (Erro == "") Erro = "o motor não respondeu"; try { proc.Kill(); } catch { } proc = null; return; }
        adotado = false;
        // Only a newly started engine gets the full replay; an adopted one keeps its own state,
        // which Adotar copied back here.
        Reaplicar();
    }

    /// <summary>
    /// Reads motor.json and adopts the engine it names only if the pid is positive, the pipe name
    /// is valid, the process is alive with a name starting with DorveFen.Motor, and the protocol
    /// matches. Any exception is logged and means no adoption.
    /// </summary>
    private bool TentarAdotar()
    {
        try
        {
            var f = Path.Combine(dados, "motor.json");
            if (!File.Exists(f)) return false;
            var root = JsonDocument.Parse(File.ReadAllText(f)).RootElement;
            var pid = (int)DorveFen.Motor.MotorProtocolo.N(root, "pid");
            var pipe = DorveFen.Motor.MotorProtocolo.S(root, "pipe");
            if (pid <= 0 || !DorveFen.Motor.MotorProtocolo.NomeValido(pipe)) return false;
            Process p;
            try { p = Process.GetProcessById(pid); } catch { return false; }
            if (p.HasExited || !p.ProcessName.StartsWith("DorveFen.Motor", StringComparison.OrdinalIgnoreCase)) return false;
            // A leftover engine of another protocol is killed, with up to 3 s to exit, and false
            // sends Subir on to start a new one.
            if ((int)DorveFen.Motor.MotorProtocolo.N(root, "protocolo") != Protocolo) { MainForm.Log($"motor: o motor que ficou rodando (pid {pid}) é de outro protocolo ({DorveFen.Motor.MotorProtocolo.N(root, "protocolo")}); encerrando"); try { p.Kill(); p.WaitForExit(3000); } catch { } return false; }
            // Shadow mode differs from the one wanted: connect briefly and ask "estado"; a
            // non-empty "modo" means its output is on air.
            if (DorveFen.Motor.MotorProtocolo.B(root, "sombra") != sombraModo)
            {
                // modo diferente do pedido: com a saída no ar, adota no modo dele;
                // sem saída, encerra para abrir no modo pedido
                var virou = DorveFen.Motor.MotorProtocolo.B(root, "sombra") ? "sombra" : "normal";
                proc = p;
                if (!Conectar(pipe, 3000)) { proc = null; return false; }
                // With output on air our mode switches to the engine's; without it the engine is
                // asked to exit, disconnected, and killed if still alive after 3 s.
                if (DorveFen.Motor.MotorProtocolo.S(Pedir("estado", null, 3000), "modo") != "")
                {
                    sombraModo = DorveFen.Motor.MotorProtocolo.B(root, "sombra");
                    MainForm.Log($"motor: o motor que ficou rodando (pid {pid}) é do modo {virou} e está com a saída no ar: adotado assim");
                }
                else
                {
                    MainForm.Log($"motor: o motor que ficou rodando (pid {pid}) é do modo {virou}; encerrando para abrir no modo pedido");
                    try { Pedir("sair", null, 2000); } catch { }
                    Desligar();
                    try { if (!p.WaitForExit(3000)) p.Kill(); } catch { }
                    proc = null;
                    return false;
                }
                // The probe link is dropped either way and the normal connect below opens a new
                // one.
                Desligar();
                proc = null;
            }
            proc = p;
            // After connecting, the engine's state is copied back, its wait seconds are set again
            // and the stored presentation mode is sent; no Reaplicar runs, so what is on air is
            // kept.
            if (!Conectar(pipe, 3000)) { proc = null; return false; }
            var e = Pedir("estado", null, 3000);
            Adotar(e);
            adotado = true;
            MainForm.Log($"motor: reconectado no motor que ficou rodando (pid {pid})");
            Pedir("espera", new { segundos = esperaS }, 3000);
            EnviarApresentacao("reconectado");
            return true;
        }
        catch (Exception ex) { MainForm.Log("motor: adotar: " + ex.Message); return false; }
    }

    /// <summary>Recupera o estado pedido a partir do estado do motor.</summary>
    private void Adotar(JsonElement e)
    {
        // Copies the engine's state into the requested fields so a later restart replays what is
        // actually on air.
        var modo = DorveFen.Motor.MotorProtocolo.S(e, "modo");
        if (e.TryGetProperty("res", out var r)) { resW = (int)DorveFen.Motor.MotorProtocolo.N(r, "w", resW); resH = (int)DorveFen.Motor.MotorProtocolo.N(r, "h", resH); }
        escala = DorveFen.Motor.MotorProtocolo.S(e, "escala", escala);
        sincronia = DorveFen.Motor.MotorProtocolo.S(e, "sincronia", sincronia);
        conteudo = DorveFen.Motor.MotorProtocolo.S(e, "conteudo", conteudo);
        var restaS = DorveFen.Motor.MotorProtocolo.N(e, "conteudoRestaS");
        // Remaining seconds become an absolute deadline: 2.5 s left at Unix time T ms gives T +
        // 2500; 0 or missing means no expiry.
        conteudoAte = restaS > 0 ? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + (long)(restaS * 1000) : 0;
        fecharDepois = DorveFen.Motor.MotorProtocolo.B(e, "fecharDepois");
        var g = DorveFen.Motor.MotorProtocolo.S(e, "gpu");   // vazio: não zera o que o operador escolheu
        if (g != "") gpu = g;
        // segurança e camadas voltam do motor, com as memórias de imagem dele
        lock (lkMem)
        {
        seguranca = DorveFen.Motor.MotorProtocolo.B(e, "seguranca");
        segPreto = seguranca && DorveFen.Motor.MotorProtocolo.B(e, "segurancaPreto");
        var mu = DorveFen.Motor.MotorProtocolo.S(e, "segurancaMmf");
        // The previous safety memory is disposed before opening the engine's; a failure to open is
        // ignored and leaves segImagem as it was.
        if (DorveFen.Motor.MemoriaImagem.NomeValido(mu)) { try { mem[7]?.Dispose(); mem[7] = DorveFen.Motor.MemoriaImagem.Abrir(mu, true); segImagem = true; } catch { } }
        if (e.TryGetProperty("camadas", out var cam) && cam.ValueKind == JsonValueKind.Array)
            foreach (var c in cam.EnumerateArray())
            { var n = (int)DorveFen.Motor.MotorProtocolo.N(c, "camada", -1);
                // Entries without a layer number, or outside 0..6, are skipped.
                if (n >= 0 && n <= 6)
                {
                    // The stored request is a raw copy of the engine's layer description, replayed
                    // as is after a restart.
                    camadaPedido[n] = JsonNode.Parse(c.GetRawText()).AsObject();
                    var mmf = c.TryGetProperty("imagem", out var im) && im.ValueKind == JsonValueKind.Object
                        ? DorveFen.Motor.MotorProtocolo.S(im, "mmf") : "";
                    if (DorveFen.Motor.MemoriaImagem.NomeValido(mmf))
                        try { mem[n]?.Dispose(); mem[n] = DorveFen.Motor.MemoriaImagem.Abrir(mmf, true); } catch { }
                }
            }
        }

        // An empty mode means the engine has no output window, so no output is kept for reopening.
        if (modo == "") { saida = null; return; }
        var j = e.TryGetProperty("janela", out var jj) ? jj : default;
        // a decisão de ficar por cima vem exata do motor
        var topmost = e.TryGetProperty("topmost", out var tp) && (tp.ValueKind == JsonValueKind.True || tp.ValueKind == JsonValueKind.False)
            ? tp.GetBoolean() : (bool?)null;
        saida = SaidaEmergencia.AdotarDecisao(new JsonObject
        {
            ["modo"] = modo, ["monitor"] = DorveFen.Motor.MotorProtocolo.S(e, "monitor"),
            ["x"] = (int)DorveFen.Motor.MotorProtocolo.N(j, "x"), ["y"] = (int)DorveFen.Motor.MotorProtocolo.N(j, "y"),
            ["w"] = (int)DorveFen.Motor.MotorProtocolo.N(j, "w", 960), ["h"] = (int)DorveFen.Motor.MotorProtocolo.N(j, "h", 540)
        }, topmost);
    }

    /// <summary>
    /// Retries the pipe until the deadline, giving each attempt between 100 and 1000 ms: with ms =
    /// 3000 attempts wait 1000 ms each until less remains, and the last one still gets 100 ms.
    /// Stops early if the started process has exited.
    /// </summary>
    private bool Conectar(string name, int ms)
    {
        var deadline = Environment.TickCount64 + ms;
        while (Environment.TickCount64 < deadline)
        {
            if (proc != null) { try { if (proc.HasExited) return false; } catch { } }
            // CurrentUserOnly only connects to a pipe owned by the same user; Asynchronous is
            // needed for the channel's async reads and writes.
            var p = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
            try { p.Connect(Math.Max(100, (int)Math.Min(1000, deadline - Environment.TickCount64))); }
            catch { p.Dispose(); Thread.Sleep(100); continue; }
            // canal is set before the handshake because Pedir sends through it; saudeEm is reset
            // so the new link is not judged hung at once.
            pipe = p; canal = new CanalLinhas(p); saudeEm = Environment.TickCount64;
            var c = canal;
            // The reader starts before "ola" because the reply comes back through it; it holds c
            // so it can tell later whether its channel was replaced.
            _ = Task.Run(() => Ler(c));
            try
            {
                var ola = Pedir("ola", new { cliente = "DorveFen", protocolo = Protocolo }, 3000);
                versaoMotor = DorveFen.Motor.MotorProtocolo.S(ola, "versao");
                // A protocol mismatch sets Erro, which Subir then keeps instead of its generic
                // message.
                if ((int)DorveFen.Motor.MotorProtocolo.N(ola, "protocolo") != Protocolo) { Erro = "versão do motor diferente"; Desligar(); return false; }
                return true;
            }
            catch (Exception ex) { MainForm.Log("motor: ola: " + ex.Message); Desligar(); return false; }
        }
        return false;
    }

    /// <summary>
    /// Order on a new engine: wait, GPU, resolution, scale, sync, audio, then the Mesa state, the
    /// output window, presentation, and content last. The first failing request stops the rest and
    /// is logged.
    /// </summary>
    private void Reaplicar()
    {
        try
        {
            Pedir("espera", new { segundos = esperaS }, 5000);
            if (gpu != "") Pedir("gpu", new { nome = gpu }, 5000);
            Pedir("resolucao", new { w = resW, h = resH }, 5000);
            Pedir("escala", new { modo = escala }, 5000);
            Pedir("sincronia", new { modo = sincronia }, 5000);
            if (audioCfg != null) Pedir("audio", audioCfg, 5000);
            ReaplicarMesa();
            var agora = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Timed content that ran out while the engine was down falls back to "preto", and an
            // output meant to close afterwards is forgotten instead of reopened; Estado applies
            // the same rule.
            if (conteudoAte != 0 && agora >= conteudoAte) { conteudo = "preto"; conteudoAte = 0; if (fecharDepois) { saida = null; fecharDepois = false; } }
            if (saida != null)
            {
                // Reopening gets 8 s; a refusal is logged and the replay continues.
                var rb = AbrirNoMotor(saida, 8000, out _);
                if (DorveFen.Motor.MotorProtocolo.B(rb, "ok") == false) MainForm.Log("motor: reabrir a saída: " + DorveFen.Motor.MotorProtocolo.S(rb, "erro"));
            }
            EnviarApresentacao("motor iniciado");
            // Timed content resumes with what is left: a deadline 3200 ms away sends 3.2 s, never
            // less than 1 s.
            Pedir("conteudo", conteudoAte == 0 ? (object)new { modo = conteudo } : new { modo = conteudo, segundos = Math.Max(1, (conteudoAte - agora) / 1000.0), fecharDepois }, 5000);
        }
        catch (Exception ex) { MainForm.Log("motor: reaplicar: " + ex.Message); }
    }

    /// <summary>Segurança primeiro, depois miniaturas, vídeos, camadas, prévias e
    /// sombra no motor novo.</summary>
    private void ReaplicarMesa()
    {
        // Safety state is read under lkMem; the request is built even with safety off so its
        // picture is restored, and nothing is sent when it ends up empty.
        JsonObject bs;
        bool fallback; lock (lkMem) { bs = new JsonObject(); fallback = seguranca; if (segImagem && mem[7] != null)
            bs["imagem"] = new JsonObject { ["mmf"] = mem[7].Nome, ["versao"] = mem[7].Versao };
        if (seguranca) { bs["on"] = true; bs["preto"] = segPreto; } }
        if (bs.Count > 0)
        { var rs = Pedir("seguranca", bs, 5000);
            // The reply is logged only when safety was on.
            if (fallback) MainForm.Log("motor: segurança reaplicada primeiro no reinício: " + rs.GetRawText()); }
        lock (lkMem)
        {
            if (miniOn && mini != null) Pedir("miniatura", new { mmf = mini.Nome, qps = 12 }, 5000);
            if (prevMiniOn && prevMini != null) Pedir("previaMini", new { mmf = prevMini.Nome }, 5000);
            // vídeos antes das camadas: a camada cita o id do vídeo
            ReaplicarVideos();
            for (var n = 0; n <= 6; n++)
                if (camadaPedido[n] is { } pc)
                {   // sem transição: o motor volta direto ao estado final
                    // A clone is sent so the stored request is unchanged; transition 0 brings the
                    // layer straight back to its final look.
                    var pc2 = (JsonObject)pc.DeepClone(); pc2["transicao"] = 0;
                    // Layer 0 waits up to 4 s for the video it cites before being sent.
                    if (n == 0) EsperarVideo(pc2);
                    // A stored image reference is refreshed with the current memory name and
                    // version, since the memory may have grown or been rewritten since the request
                    // was stored.
                    if (mem[n] != null && pc2["imagem"] is JsonObject)
                        pc2["imagem"] = new JsonObject { ["mmf"] = mem[n].Nome, ["versao"] = mem[n].Versao };
                    Pedir("camada", pc2, 5000);
                }
            for (var n = 0; n <= 6; n++)
                if (prevPedido[n] is { } pv)
                {
                    var pvPedido = (JsonObject)pv.DeepClone();
                    if (memPrev[n] != null && pvPedido["imagem"] is JsonObject)
                        pvPedido["imagem"] = new JsonObject { ["mmf"] = memPrev[n].Nome, ["versao"] = memPrev[n].Versao };
                    Pedir("previa", pvPedido, 5000);
                }
            // A shadow failure is logged without undoing what was already replayed.
            if (sombraModo && sombraCfg != null) { try { Pedir("sombra", sombraCfg, 5000); } catch (Exception e) { MainForm.Log("motor: sombra no reinício: " + e.Message); } }
        }
    }

    /// <summary>
    /// canal is cleared first, so Conectado turns false and the reader of this channel sees it no
    /// longer owns it. Pending requests fail with IOException.
    /// </summary>
    private void Desligar()
    {
        var c = canal; canal = null;
        try { c?.Dispose(); } catch { }
        try { pipe?.Dispose(); } catch { }
        pipe = null;
        foreach (var k in pend.Keys)
            if (pend.TryRemove(k, out var tcs)) tcs.TrySetException(new IOException("motor desconectado"));
    }

    /// <summary>
    /// Reads lines until the channel returns null or throws. Malformed JSON is skipped; "r"
    /// completes the waiting request with that id, "saude" is stored and pushed to the page with
    /// Info, and "aviso" is logged and pushed, with "janela" dropping the kept output and
    /// "videoFim" kept in UltimosFins.
    /// </summary>
    private async Task Ler(CanalLinhas c)
    {
        try
        {
            while (true)
            {
                var l = await c.LerAsync().ConfigureAwait(false);
                if (l == null) break;
                JsonElement m;
                // Cloned so the element outlives its JsonDocument.
                try { m = JsonDocument.Parse(l).RootElement.Clone(); }
                catch { continue; }
                var t = DorveFen.Motor.MotorProtocolo.S(m, "t");
                if (t == "r")
                {
                    if (pend.TryRemove((long)DorveFen.Motor.MotorProtocolo.N(m, "id"), out var tcs)) tcs.TrySetResult(m);
                }
                else if (t == "saude")
                {
                    // Parsed again as a mutable node so "t" can be removed before it is stored.
                    var j = JsonNode.Parse(l).AsObject(); j.Remove("t");
                    saude = j; saudeEm = Environment.TickCount64;
                    AvisarPagina?.Invoke(new JsonObject { ["motor"] = new JsonObject { ["saude"] = j.DeepClone(), ["ponte"] = JsonSerializer.SerializeToNode(Info()) } }.ToJsonString());
                }
                else if (t == "aviso")
                {
                    MainForm.Log("motor: aviso " + DorveFen.Motor.MotorProtocolo.S(m, "codigo") + ": " + DorveFen.Motor.MotorProtocolo.S(m, "texto"));
                    if (DorveFen.Motor.MotorProtocolo.S(m, "codigo") == "janela") saida = null;
                    if (DorveFen.Motor.MotorProtocolo.S(m, "codigo") == "videoFim")
                        lock (lkVid) { UltimosFins.Add(m); while (UltimosFins.Count > 20) UltimosFins.RemoveAt(0); }
                    AvisarPagina?.Invoke(JsonSerializer.Serialize(new { motor = new { aviso = DorveFen.Motor.MotorProtocolo.S(m, "codigo"), texto = DorveFen.Motor.MotorProtocolo.S(m, "texto"), dados = m } }));
                }
            }
        }
        catch (Exception e) { MainForm.Log("motor: leitura: " + e.Message); }
        // Only the reader of the current channel tears the link down; a reader of a replaced
        // channel exits quietly.
        if (canal == c) { MainForm.Log("motor: canal fechou"); Desligar(); }
    }

    /// <summary>
    /// Throws IOException when disconnected. The pending entry is registered before writing so a
    /// fast reply cannot be missed, and RunContinuationsAsynchronously keeps continuations off the
    /// reader. The write and the reply each wait up to ms; AggregateException is unwrapped so
    /// callers see the inner IOException or TimeoutException, and finally always removes the entry.
    /// </summary>
    public JsonElement Pedir(string t, object campos, int ms = 5000)
    {
        var c = canal ?? throw new IOException("motor desconectado");
        var id = Interlocked.Increment(ref seq);
        var tcs = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        pend[id] = tcs;
        // Msg builds the base object; the id is added here so replies can be matched.
        var j = JsonNode.Parse(DorveFen.Motor.MotorProtocolo.Msg(t, campos)).AsObject();
        j["id"] = id;
        try
        {
            c.EscreverAsync(j.ToJsonString()).Wait(ms);
            if (!tcs.Task.Wait(ms)) throw new TimeoutException("o motor não respondeu (" + t + ")");
            return tcs.Task.Result;
        }
        catch (AggregateException e) { throw e.InnerException ?? e; }
        finally { pend.TryRemove(id, out _); }
    }

    /// <summary>
    /// Each second, when the engine is wanted: Banco permission, Mesa coverage and rehearsal audio
    /// are checked, each in its own try, then the engine's health. A dead process, lost channel or
    /// silent engine leads to a restart under lk.
    /// </summary>
    private void Vigiar()
    {
        while (true)
        {
            Thread.Sleep(1000);
            if (!querRodando || parando) continue;
            try { ConferirBanco(); } catch { }
            try { ReavaliarCobertura(); } catch (Exception ve) { MainForm.Log("motor: reavaliar a cobertura da mesa: " + ve.Message); }
            try { ConferirEnsaioAudio(); } catch (Exception ae) { MainForm.Log("motor: ensaio do áudio: " + ae.Message); }
            try
            {
                bool semProcesso;
                try { semProcesso = proc == null || proc.HasExited; } catch { semProcesso = true; }
                // Hung means the process is alive and connected but no health has arrived for
                // TravadoMs (15000 ms by default).
                var travado = !semProcesso && Conectado && Environment.TickCount64 - saudeEm > TravadoMs;
                if (!semProcesso && Conectado && !travado) continue;
                // Waits out the backoff set by the previous failed restart.
                if (Environment.TickCount64 < proximaTentativa) continue;
                var motivo = semProcesso ? "o processo do motor terminou" + CodigoSaida()
                           : travado ? "o motor parou de responder" : "o canal com o motor caiu";
                MainForm.Log("motor: " + motivo + " — reiniciando");
                lock (lk)
                {
                    // Rechecked under the lock because Parar may have run since the checks above.
                    if (parando || !querRodando) continue;
                    Desligar();
                    // A live but hung or disconnected process is killed before a new one starts.
                    if (!semProcesso) { try { proc.Kill(); proc.WaitForExit(3000); } catch { } }
                    proc = null;
                    var agora = Environment.TickCount64;
                    quedas.Add(agora); quedas.RemoveAll(x => agora - x > 120000);
                    Reinicios++;
                    AvisarPagina?.Invoke(JsonSerializer.Serialize(new { motor = new { aviso = "reinicio", texto = motivo, reinicios = Reinicios } }));
                    Subir();
                    // espera progressiva quando não volta: 1s 2s 4s 8s 15s e depois 30s
                    var n = quedas.Count;
                    // quedas counts restarts in the last 120 s, at least 1 here: the third failing
                    // one within two minutes waits 4000 ms, the sixth and later 30000 ms; a
                    // connected engine clears the wait.
                    proximaTentativa = Conectado ? 0 : agora + (n <= 5 ? new[] { 1000, 2000, 4000, 8000, 15000 }[Math.Max(0, n - 1)] : 30000);
                    if (!Conectado) Erro = $"o motor não voltou ({n} tentativa(s)); tentando de novo";
                }
            }
            catch (Exception e) { MainForm.Log("motor: vigia: " + e.Message); }
        }
    }

    private string CodigoSaida() { try { return proc != null && proc.HasExited ? $" (código {proc.ExitCode})" : ""; } catch { return ""; } }

    /// <summary>
    /// The flags go first so Vigiar makes no restart during the stop. The engine is asked to exit
    /// (2 s), the link is dropped, and the process is killed if not gone after 3 s.
    /// </summary>
    public object Parar()
    {
        parando = true; querRodando = false;
        lock (lk)
        {
            try { if (Conectado) Pedir("sair", null, 2000); } catch { }
            Desligar();
            try { if (proc != null && !proc.WaitForExit(3000)) proc.Kill(); } catch { }
            proc = null;
        }
        saude = null;
        return Estado();
    }

    /// <summary>A interface fecha: com a saída ativa, o motor pode ficar no ar
    /// esperando a volta por até 12 h; senão é parado.</summary>
    public void AoFechar(bool manter)
    {
        AudioApps.AoFechar();
        bool? topmost = null, mesa = null;
        try
        {
            // Flags are read leniently; absent or non-boolean values stay null for ManterAoFechar.
            if (saida?["topmost"] is JsonValue t && t.TryGetValue<bool>(out var tv)) topmost = tv;
            if (saida?["mesaConhecida"] is JsonValue ms && ms.TryGetValue<bool>(out var msv)) mesa = msv;
        }
        catch { }
        // When ManterAoFechar refuses, keeping is cancelled and the engine is stopped like any
        // other close.
        if (manter && !SaidaEmergencia.ManterAoFechar(manter, topmost, mesa))
        { MainForm.Log("motor: DorveFen fechou com a saída sobre a Mesa (escolha do operador, Mesa conhecida): motor parado (não mantido)"); manter = false; }
        else if (manter && topmost == false)
            MainForm.Log("motor: DorveFen fechou com a saída sem TOPMOST por dúvida (Mesa desconhecida no abrir): motor MANTIDO");
        // Kept only when asked and allowed, connected, and with an output open: the engine gets
        // "manter" with 12 h and the Banco close rule, and only our side of the pipe is closed.
        if (manter && Conectado && SaidaAtiva)
        {
            parando = true; querRodando = false;
            try { Pedir("manter", new { segundos = ManterS, bancoAoFechar }, 2000); } catch { }
            Desligar();   // o filho segue vivo
            MainForm.Log("motor: DorveFen fechou; motor mantido com a saída ativa (espera até 12 h)");
            return;
        }
        Parar();
    }

    /// <summary>Garante o motor no ar (Iniciar) antes do pedido.</summary>
    private JsonElement Garantido(string t, object campos, int ms = 5000)
    {
        // Starts the engine on demand; if it still is not connected, the IOException carries Erro
        // when there is one.
        if (!Conectado) { Iniciar(); if (!Conectado) throw new IOException(Erro != "" ? Erro : "motor parado"); }
        return Pedir(t, campos, ms);
    }

    /// <summary>
    /// Off forgets the output and any timed content and closes it in the engine if connected. On
    /// builds the request with defaults x 40, y 40, 960 by 540, starts the engine when needed and
    /// opens; a refusal returns the error and leaves the previous output kept.
    /// </summary>
    public object Saida(JsonElement d)
    {
        var on = DorveFen.Motor.MotorProtocolo.B(d, "on");
        if (!on)
        {
            saida = null; conteudoAte = 0; fecharDepois = false;
            if (Conectado) Pedir("fechar", null, 2000);
            return Estado();
        }
        var modo = DorveFen.Motor.MotorProtocolo.S(d, "modo", "tela");
        var pedido = new JsonObject
        {
            ["modo"] = modo, ["monitor"] = DorveFen.Motor.MotorProtocolo.S(d, "monitor"),
            ["x"] = (int)DorveFen.Motor.MotorProtocolo.N(d, "x", 40), ["y"] = (int)DorveFen.Motor.MotorProtocolo.N(d, "y", 40),
            ["w"] = (int)DorveFen.Motor.MotorProtocolo.N(d, "w", 960), ["h"] = (int)DorveFen.Motor.MotorProtocolo.N(d, "h", 540)
        };
        if (!Conectado) { Iniciar(); if (!Conectado) throw new IOException(Erro != "" ? Erro : "motor parado"); }
        var r = AbrirNoMotor(pedido, 8000, out var envio);
        if (!DorveFen.Motor.MotorProtocolo.B(r, "ok")) return new { ok = false, erro = DorveFen.Motor.MotorProtocolo.S(r, "erro"), estado = Estado() };
        // The prepared envio is stored, not the raw request, so replays and AoFechar use the same
        // topmost decision.
        saida = envio;
        return Estado();
    }

    public object Resolucao(int w, int h)
    {
        // Each side must be 16 to 8192; the value is stored even when no engine is connected and
        // sent by Reaplicar later.
        if (w < 16 || h < 16 || w > 8192 || h > 8192) return new { ok = false, erro = "resolucao" };
        resW = w; resH = h;
        if (Conectado) Pedir("resolucao", new { w, h }, 5000);
        return Estado();
    }

    /// <summary>
    /// Only the four named scale modes are accepted; like the sync mode below, it is stored first
    /// and sent only when connected.
    /// </summary>
    public object Escala(string m) { if (m != "auto" && m != "1:1" && m != "ajustar" && m != "esticar") return new { ok = false, erro = "escala" }; escala = m; if (Conectado) Pedir("escala", new { modo = m }, 5000); return Estado(); }
    public object Sincronia(string m) { if (m != "relogio" && m != "tela") return new { ok = false, erro = "sincronia" }; sincronia = m; if (Conectado) Pedir("sincronia", new { modo = m }, 5000); return Estado(); }

    /// <summary>Apresentação: "padrao", "vsync" ou "tearing"; guardada em
    /// apresentacao.json e enviada ao motor.</summary>
    public object Apresentacao(string m)
    {
        // The mode is saved to apresentacao.json; a failed write is logged but the new mode still
        // applies for this run.
        if (m != "padrao" && m != "vsync" && m != "tearing") return new { ok = false, erro = "apresentacao" };
        apresentacao = m;
        try { Directory.CreateDirectory(dados); File.WriteAllText(Path.Combine(dados, "apresentacao.json"), new JsonObject { ["modo"] = m }.ToJsonString()); }
        catch (Exception e) { MainForm.Log("motor: guardar apresentação: " + e.Message); }
        if (Conectado) EnviarApresentacao("pedido do operador");
        return Estado();
    }

    /// <summary>Envia a apresentação pedida e loga a que ficou em vigor.</summary>
    private void EnviarApresentacao(string porque)
    {
        try
        {
            // A refusal is logged with the engine's error; otherwise the log shows the requested
            // mode against the one in force and any reason given. Exceptions are logged, not
            // thrown.
            var resposta = Pedir("apresentacao", new { modo = apresentacao }, 5000);
            if (DorveFen.Motor.MotorProtocolo.B(resposta, "ok") != true)
            { MainForm.Log($"motor: apresentação ({porque}): pedido {apresentacao}, motor recusou: {DorveFen.Motor.MotorProtocolo.S(resposta, "erro")}"); return; }
            var motivo = DorveFen.Motor.MotorProtocolo.S(resposta, "presentMotivo");
            MainForm.Log($"motor: apresentação ({porque}): pedido {apresentacao} × em vigor {DorveFen.Motor.MotorProtocolo.S(resposta, "presentEmVigor", "?")}{(motivo != "" ? " (" + motivo + ")" : "")}");
        }
        catch (Exception e) { MainForm.Log("motor: apresentação: " + e.Message); }
    }

    /// <summary>
    /// Accepts 5 to 604800 seconds, stored for future starts and sent at once when connected.
    /// </summary>
    public object Espera(int s) { if (s < 5 || s > 604800) return new { ok = false, erro = "segundos" }; esperaS = s; if (Conectado) Pedir("espera", new { segundos = s }, 5000); return Estado(); }

    /// <summary>GPU de render: vai ao motor (que sobe se preciso) e fica para a
    /// próxima subida.</summary>
    public object Gpu(int indice)
    {
        // Starts the engine if needed and waits up to 10 s; the GPU name from the reply is kept so
        // the next start passes it with --gpu.
        var r = Garantido("gpu", new { indice }, 10000);
        if (DorveFen.Motor.MotorProtocolo.B(r, "ok") && r.TryGetProperty("gpu", out var g)) gpu = g.GetString() ?? "";
        return Estado();
    }

    public object Conteudo(string modo, double segundos = 0, bool fechar = false)
    {
        // segundos 0 or less sends an untimed request; otherwise the duration and the close flag
        // go along.
        var r = Garantido("conteudo", segundos <= 0 ? (object)new { modo } : new { modo, segundos, fecharDepois = fechar });
        if (DorveFen.Motor.MotorProtocolo.B(r, "ok") != true) return new { ok = false, erro = DorveFen.Motor.MotorProtocolo.S(r, "erro") };
        conteudo = modo;
        // Example: 10 s at Unix time T ms sets the deadline to T + 10000; Estado and Reaplicar
        // switch back to "preto" after it.
        conteudoAte = segundos > 0 ? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + (long)(segundos * 1000) : 0;
        fecharDepois = segundos > 0 && fechar;
        if (segundos > 0) conteudo = "padrao";
        return Estado();
    }

    /// <summary>Mostra o conteúdo padrão por alguns segundos; sem saída aberta,
    /// abre uma em tela cheia no monitor pedido e a fecha depois.</summary>
    public object Testar(JsonElement d)
    {
        // Duration defaults to 10 s and is clamped to 1..120; without an open output a monitor id
        // is required.
        var segundos = Math.Clamp(DorveFen.Motor.MotorProtocolo.N(d, "segundos", 10), 1, 120);
        var fechar = false;
        if (saida == null)
        {
            var monitor = DorveFen.Motor.MotorProtocolo.S(d, "monitor");
            if (monitor == "") return new { ok = false, erro = "monitor" };
            var aberto = Saida(JsonDocument.Parse(JsonSerializer.Serialize(new { on = true, modo = "tela", monitor })).RootElement);
            // An output still unset means the open was refused, and its answer is returned as is.
            if (saida == null) return aberto;   // a saída recusou: devolve o erro
            fechar = true;
        }
        // fechar is true only when this test opened the output, so only then is it forgotten when
        // the time runs out.
        return Conteudo("padrao", segundos, fechar);
    }

    public object Trazer()
    {
        if (Conectado) Pedir("trazer", null);
        return Estado();
    }

    /// <summary>
    /// Selects mem[slot] by reference, so a grown memory replaces the array entry.
    /// </summary>
    private long Gravar(int slot, ImagemEntrada img, out MemoriaImagem velha) => Gravar(ref mem[slot], slot, img, out velha);

    /// <summary>Grava a imagem na memória do escritor; cresce a memória (a velha
    /// volta para ser liberada depois do pedido).</summary>
    private static unsafe long Gravar(ref MemoriaImagem m, int slot, ImagemEntrada img, out MemoriaImagem velha)
    {
        velha = null;
        if (img.W < 1 || img.H < 1 || img.W > 16384 || img.H > 16384) throw new ArgumentException("tamanho da imagem");
        var bytes = (long)img.W * img.H * 4;
        if (m == null || m.Capacidade < bytes)
        {
            var cap = Math.Max(bytes, slot == 7 ? 4L * 1024 * 1024 : 8L * 1024 * 1024);
            cap = (cap + 1024 * 1024 - 1) / (1024 * 1024) * (1024 * 1024);
            // The replaced memory goes back to the caller, who disposes it after the engine
            // request.
            velha = m;
            m = MemoriaImagem.Criar(cap);
        }
        return m.Escrever(slot, img.W, img.H, (byte*)img.Pixels, img.Stride, img.Rgba);
    }

    /// <summary>
    /// Layer must be 0..6 and layer 0 takes no image; refused when the engine is neither wanted nor
    /// connected. The request is stored for replay before it is sent.
    /// </summary>
    public object Camada(JsonObject pedido, ImagemEntrada? img = null)
    {
        var n = pedido["camada"]?.GetValue<int>() ?? -1;
        if (n < 0 || n > 6 || n == 0 && img.HasValue) return new { ok = false, erro = "camada" };
        if (!querRodando && !Conectado) return new { ok = false, erro = "motor parado" };
        MemoriaImagem velha = null;
        JsonObject envio;
        lock (lkMem)
        {
            // A clone with the page's "t" and "id" removed, so Pedir can set its own.
            envio = (JsonObject)pedido.DeepClone();
            envio.Remove("t"); envio.Remove("id");
            if (img.HasValue)
            {
                var versao = Gravar(n, img.Value, out velha);
                envio["imagem"] = new JsonObject { ["mmf"] = mem[n].Nome, ["versao"] = versao };
            }
            else if (!envio.ContainsKey("imagem") || envio["imagem"] != null)
            {
                if (mem[n] != null) envio["imagem"] = new JsonObject { ["mmf"] = mem[n].Nome, ["versao"] = mem[n].Versao };
                else envio.Remove("imagem");
            }
            var guardado = (JsonObject)envio.DeepClone();
            guardado.Remove("transicao");
            // A request without "clipe" only updates opacity and bypass on the stored one; with
            // "clipe", an empty clip clears the stored request and any other replaces it, always
            // without its transition.
            if (!guardado.ContainsKey("clipe"))
            {   // só opacidade/bypass: atualiza o pedido guardado
                if (camadaPedido[n] is { } atual)
                {
                    if (guardado["opacidade"] != null) atual["opacidade"] = guardado["opacidade"].DeepClone();
                    if (guardado["bypass"] != null) atual["bypass"] = guardado["bypass"].DeepClone();
                }
            }
            else camadaPedido[n] = (guardado["clipe"]?.GetValue<string>() ?? "") == "" ? null : guardado;
        }
        try
        {
            // Wanted but not connected: stored and reported as pending, to be sent by Reaplicar.
            if (!Conectado) return new { ok = true, pendente = true };
            var r = Pedir("camada", envio, 5000);
            if (!DorveFen.Motor.MotorProtocolo.B(r, "ok")) return new { ok = false, erro = DorveFen.Motor.MotorProtocolo.S(r, "erro") };
            return new { ok = true, camada = JsonNode.Parse(r.GetProperty("camada").GetRawText()) };
        }
        finally { velha?.Dispose(); }
    }

    /// <summary>
    /// Turning safety on is refused during rehearsal, turning it off is not. on null changes only
    /// the picture; semImagem clears it. A failed send is logged and the state is kept, so
    /// ReaplicarMesa sends safety first on the next engine.
    /// </summary>
    public object Seguranca(bool? on, ImagemEntrada? img = null, bool semImagem = false, string origem = "mesa", bool preto = false)
    {
        if (on == true && (EnsaioLigado?.Invoke() ?? false)) return new { ok = false, erro = "ensaio", seguranca };
        MemoriaImagem velha = null;
        var pedido = new JsonObject();
        lock (lkMem)
        {
            if (img.HasValue)
            {
                var versao = Gravar(7, img.Value, out velha);
                segImagem = true;
                pedido["imagem"] = new JsonObject { ["mmf"] = mem[7].Nome, ["versao"] = versao };
            }
            else if (semImagem) { segImagem = false; pedido["imagem"] = null; }
            if (on.HasValue)
            {
                // SegurancaDesde changes only on an off to on transition, not on a repeated on.
                if (on.Value && !seguranca) SegurancaDesde = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                seguranca = on.Value;
                segPreto = on.Value && preto;
                pedido["on"] = on.Value; pedido["preto"] = segPreto;
            }
        }
        JsonElement? r = null;
        // Nothing is sent when the request is empty, for instance on null without a picture
        // change.
        try { if (Conectado && pedido.Count > 0) r = Pedir("seguranca", pedido, 5000); }
        catch (Exception e) { MainForm.Log("motor: segurança: " + e.Message + " (fica guardada: entra primeiro quando o motor voltar)"); }
        finally { velha?.Dispose(); }
        // The page hears about on/off changes even when the engine did not get them.
        if (on.HasValue)
        {
            MainForm.Log($"motor: segurança {(on.Value ? "LIGADA" : "desligada")} ({origem})");
            AvisarPagina?.Invoke(JsonSerializer.Serialize(new { motor = new { seguranca = new { on = seguranca, preto = SegurancaPreto, origem } } }));
        }
        // The engine's own safety description is returned only when a reply arrived.
        JsonNode doMotor = r is { } re && re.TryGetProperty("seguranca", out var s) ? JsonNode.Parse(s.GetRawText()) : null;
        return new { ok = true, seguranca, preto = SegurancaPreto, logo = segImagem, motor = (object)doMotor, pendente = !Conectado };
    }

    public bool SegurancaLigada => seguranca;
    public bool SegurancaPreto => seguranca && segPreto;

    /// <summary>
    /// Blackout is safety with black set to the same value as on.
    /// </summary>
    public object Blackout(bool on, string origem = "mesa") => Seguranca(on, null, false, origem, on);

    public object Miniatura(bool on)
    {
        // The thumbnail memory is created on first use and kept while off, so turning it back on
        // reuses it.
        lock (lkMem) { miniOn = on; if (on && mini == null) mini = MemoriaImagem.Criar(921600); }
        try
        {
            // Send errors are returned to the page instead of thrown.
            if (Conectado) Pedir("miniatura", on ? new JsonObject { ["mmf"] = mini.Nome, ["qps"] = 12 } : new JsonObject { ["on"] = false }, 5000);
        }
        catch (Exception e) { return new { ok = false, erro = e.Message }; }
        return new { ok = true, on };
    }

    /// <summary>
    /// Null while thumbnails are off.
    /// </summary>
    public MemoriaImagem MemMiniatura => miniOn ? mini : null;

    /// <summary>
    /// Same rules as Camada for layer range and image handling, but for previews and with image
    /// slot 7 + n; "segue" true drops the stored preview.
    /// </summary>
    public object Previa(JsonObject pedido, ImagemEntrada? img = null)
    {
        var n = pedido["camada"]?.GetValue<int>() ?? -1;
        if (n < 0 || n > 6 || n == 0 && img.HasValue) return new { ok = false, erro = "camada" };
        if (!querRodando && !Conectado) return new { ok = false, erro = "motor parado" };
        MemoriaImagem velha = null;
        JsonObject envio;
        lock (lkMem)
        {
            envio = (JsonObject)pedido.DeepClone();
            envio.Remove("t"); envio.Remove("id");
            if (envio["segue"]?.GetValue<bool>() ?? false) prevPedido[n] = null;
            else
            {
                if (img.HasValue)
                {
                    var versao = Gravar(ref memPrev[n], 7 + n, img.Value, out velha);
                    envio["imagem"] = new JsonObject { ["mmf"] = memPrev[n].Nome, ["versao"] = versao };
                }
                else if (!envio.ContainsKey("imagem") || envio["imagem"] != null)
                {
                    if (memPrev[n] != null) envio["imagem"] = new JsonObject { ["mmf"] = memPrev[n].Nome, ["versao"] = memPrev[n].Versao };
                    else envio.Remove("imagem");
                }
                prevPedido[n] = (JsonObject)envio.DeepClone();
            }
        }
        try
        {
            if (!Conectado) return new { ok = true, pendente = true };
            var r = Pedir("previa", envio, 5000);
            if (!DorveFen.Motor.MotorProtocolo.B(r, "ok")) return new { ok = false, erro = DorveFen.Motor.MotorProtocolo.S(r, "erro") };
            return new { ok = true, previa = JsonNode.Parse(r.GetProperty("previa").GetRawText()) };
        }
        finally { velha?.Dispose(); }
    }

    /// <summary>Troca prévia e camada: as memórias e os pedidos guardados trocam
    /// de lugar junto com o motor.</summary>
    public object Trocar(JsonObject pedido)
    {
        // The engine does the swap first; local state changes only after it answers ok, and a
        // refusal returns its "faltam" list.
        if (!Conectado) return new { ok = false, erro = "motor parado" };
        var r = Pedir("trocar", pedido, 10000);
        if (!DorveFen.Motor.MotorProtocolo.B(r, "ok"))
            return new { ok = false, erro = DorveFen.Motor.MotorProtocolo.S(r, "erro"), faltam = r.TryGetProperty("faltam", out var f) ? JsonNode.Parse(f.GetRawText()) : null };
        lock (lkMem)
        {
            foreach (var item in pedido["camadas"].AsArray())
            {
                var n = item["camada"].GetValue<int>();
                (mem[n], memPrev[n]) = (memPrev[n], mem[n]);
                var pv = prevPedido[n];
                prevPedido[n] = null;
                // A layer whose preview had no clip ends up with no stored request; otherwise the
                // preview becomes the layer request, without transition, batch and the "tarjaIni"
                // marker, pointing at the swapped memory.
                if (pv == null || (pv["clipe"]?.GetValue<string>() ?? "") == "") camadaPedido[n] = null;
                else
                {
                    var nova = (JsonObject)pv.DeepClone();
                    nova.Remove("transicao"); nova.Remove("lote");
                    (nova["p"] as JsonObject)?.Remove("tarjaIni");
                    if (mem[n] != null && nova["imagem"] is JsonObject)
                        nova["imagem"] = new JsonObject { ["mmf"] = mem[n].Nome, ["versao"] = mem[n].Versao };
                    camadaPedido[n] = nova;
                }
            }
            Trocas++;
        }
        return new
        {
            ok = true, lote = DorveFen.Motor.MotorProtocolo.N(r, "lote"), esperouMs = DorveFen.Motor.MotorProtocolo.N(r, "esperouMs"),
            trocadas = JsonNode.Parse(r.GetProperty("trocadas").GetRawText()), camadas = JsonNode.Parse(r.GetProperty("camadas").GetRawText())
        };
    }

    public object PreviaMini(bool on)
    {
        // Same lazy creation and keep-on-off rule as Miniatura.
        lock (lkMem) { prevMiniOn = on; if (on && prevMini == null) prevMini = MemoriaImagem.Criar(921600); }
        try
        {
            if (Conectado) Pedir("previaMini", on ? new JsonObject { ["mmf"] = prevMini.Nome } : new JsonObject { ["on"] = false }, 5000);
        }
        catch (Exception e) { return new { ok = false, erro = e.Message }; }
        return new { ok = true, on };
    }

    public MemoriaImagem MemPreviaMini => prevMiniOn ? prevMini : null;

    /// <summary>Variáveis de ambiente extras para o processo do motor.</summary>
    public Dictionary<string, string> AmbienteMotor { get; set; }

    /// <summary>
    /// Runs from Vigiar; when the rehearsal flag differs from the one last sent, it is written into
    /// the stored audio config and the whole config is sent again.
    /// </summary>
    private void ConferirEnsaioAudio()
    {
        var cfg = audioCfg;
        if (cfg == null || !Conectado) return;
        var ensaio = EnsaioLigado?.Invoke() ?? false;
        if (ensaio == audioEnsaio) return;
        audioEnsaio = ensaio;
        cfg["ensaio"] = ensaio;
        Pedir("audio", cfg, 5000);
        MainForm.Log("motor: áudio " + (ensaio ? "no MODO ENSAIO: só a pré-escuta toca" : "fora do ensaio: saídas de programa de volta"));
    }

    public object Audio(JsonElement d)
    {
        // The page's config is kept with the current rehearsal flag, so rehearsal changes and
        // restarts resend it complete.
        var cfg = JsonNode.Parse(d.GetRawText()).AsObject();
        audioEnsaio = EnsaioLigado?.Invoke() ?? false;
        cfg["ensaio"] = audioEnsaio;
        audioCfg = cfg;
        // A failure in AudioApps is logged and does not stop the engine part.
        try { AudioApps.Configurar(d); } catch (Exception e) { MainForm.Log("áudio: programas: " + e.Message); }
        // Without an engine the config is only stored; Reaplicar sends it on start.
        if (!Conectado) return new { ok = true, guardado = true };
        return JsonNode.Parse(Pedir("audio", cfg, 5000).GetRawText());
    }

    public object AudioEstado(bool cfg = false)
    {
        JsonNode motor = null;
        // An engine error is reported inside the "motor" field while the overall answer stays ok,
        // so the app list still reaches the page.
        try { if (Conectado) motor = JsonNode.Parse(Pedir("audioEstado", new { cfg }, 2000).GetRawText()); }
        catch (Exception e) { motor = new JsonObject { ["ok"] = false, ["erro"] = e.Message }; }
        return new { ok = true, motor, apps = AudioApps.Estado() };
    }

    private object AudioMotor(string t, JsonElement d, int ms = 5000)
    {
        if (!Conectado) return new { ok = false, erro = "motor parado" };
        // An absent body sends an empty object.
        return JsonNode.Parse(Pedir(t, JsonNode.Parse(d.ValueKind == JsonValueKind.Undefined ? "{}" : d.GetRawText()), ms).GetRawText());
    }

    public bool SoloAtivo { get; private set; }
    public long ChavesEnviadas { get; private set; }

    /// <summary>
    /// Solo and the Banco close rule are saved together in solo.json; an unknown aoFechar keeps the
    /// current rule. Disk and engine failures are ignored.
    /// </summary>
    public object Solo(bool on, string aoFechar = null)
    {
        SoloAtivo = on;
        if (aoFechar == "seguir" || aoFechar == "seguranca") bancoAoFechar = aoFechar;
        try { Directory.CreateDirectory(dados); File.WriteAllText(Path.Combine(dados, "solo.json"), JsonSerializer.Serialize(new { solo = on, bancoAoFechar })); } catch { }
        try { if (Conectado) Pedir("banco", new JsonObject { ["aoFechar"] = bancoAoFechar }, 5000); } catch { }
        return new { ok = true, solo = SoloAtivo, bancoAoFechar };
    }

    public object Video(JsonElement d)
    {
        var acao = DorveFen.Motor.MotorProtocolo.S(d, "acao", "carregar");
        var id = DorveFen.Motor.MotorProtocolo.S(d, "id");
        // "tirar" removes the video from the replay list and, when connected, from the engine.
        if (acao == "tirar")
        {
            if (id == "") return new { ok = false, erro = "id" };
            lock (lkVid) videos.Remove(id);
            if (!Conectado) return new { ok = true };
            return JsonNode.Parse(Pedir("video", new JsonObject { ["acao"] = "tirar", ["video"] = id }, 5000).GetRawText());
        }
        if (acao != "carregar") return new { ok = false, erro = "acao" };
        JsonObject pedido;
        // A Banco video needs a local vault entry that is not corrupted; a local file must be an
        // existing absolute path.
        var banco = DorveFen.Motor.MotorProtocolo.S(d, "banco");
        if (banco != "")
        {
            var item = Local.Item(banco);
            if (item == null || item.Cofre == null) return new { ok = false, erro = "banco", texto = "este vídeo do Banco não está neste PC" };
            if (item.Estado == "corrompido") return new { ok = false, erro = "banco", texto = "o arquivo deste vídeo do Banco não confere (baixe de novo)" };
            pedido = new JsonObject
            {
                ["acao"] = "carregar", ["video"] = "banco:" + banco, ["nome"] = item.Nome,
                ["caminho"] = Local.Caminho(banco), ["bancoId"] = banco, ["banco"] = CofreJson(item.Cofre)
            };
        }
        else
        {
            var caminho = DorveFen.Motor.MotorProtocolo.S(d, "caminho");
            if (id == "" || caminho == "") return new { ok = false, erro = "caminho" };
            if (!Path.IsPathFullyQualified(caminho) || !File.Exists(caminho)) return new { ok = false, erro = "arquivo", texto = "o arquivo não existe: " + caminho };
            pedido = new JsonObject
            {
                ["acao"] = "carregar", ["video"] = id,
                ["nome"] = DorveFen.Motor.MotorProtocolo.S(d, "nome", Path.GetFileName(caminho)), ["caminho"] = caminho
            };
        }
        if (!querRodando && !Conectado) return new { ok = false, erro = "motor parado" };
        // Stored before loading, so it is replayed on the next engine even if this load fails.
        lock (lkVid) videos[pedido["video"].GetValue<string>()] = pedido;
        if (!Conectado) return new { ok = true, pendente = true, id = pedido["video"].GetValue<string>() };
        return CarregarNoMotor(pedido);
    }

    /// <summary>Carrega o vídeo no motor; do Banco, a chave vai antes por um pedido
    /// próprio e nunca passa pela página.</summary>
    private object CarregarNoMotor(JsonObject pedido)
    {
        var bancoId = pedido["bancoId"]?.GetValue<string>();
        var envio = (JsonObject)pedido.DeepClone();
        envio.Remove("bancoId");
        if (bancoId != null)
        {
            var (pode, motivo) = Chaves.PodeDestrancar();
            if (!pode) return new { ok = false, erro = "banco", motivo, texto = TextoBanco(motivo) };
            var chave = Chaves.ChaveAbrir(bancoId);
            if (chave == null) return new { ok = false, erro = "banco", motivo = "sem_chave", texto = TextoBanco("sem_chave") };
            var rc = EnviarChave(envio["video"].GetValue<string>(), chave);
            if (!DorveFen.Motor.MotorProtocolo.B(rc, "ok")) return new { ok = false, erro = "banco", texto = DorveFen.Motor.MotorProtocolo.S(rc, "erro") };
        }
        var r = Pedir("video", envio, 8000);
        if (!DorveFen.Motor.MotorProtocolo.B(r, "ok")) return new { ok = false, erro = DorveFen.Motor.MotorProtocolo.S(r, "erro") };
        return new { ok = true, id = envio["video"].GetValue<string>(), video = JsonNode.Parse(r.GetProperty("video").GetRawText()) };
    }

    /// <summary>
    /// Copies the vault's regions, block, MACs and size into the load request.
    /// </summary>
    public static JsonObject CofreJson(CofreInfo c) => new JsonObject
    {
        ["regioes"] = JsonSerializer.SerializeToNode(c.Regioes), ["bloco"] = c.Bloco, ["macs"] = c.Macs, ["tamanho"] = c.Tamanho
    };

    /// <summary>
    /// Unknown reasons, including "sem_chave", fall to the default text.
    /// </summary>
    private static string TextoBanco(string motivo) => motivo switch
    {
        "sem_login" => "Banco de Vídeos: entre com a sua licença para tocar os vídeos do Banco",
        "vencido" => "Banco de Vídeos: a permissão venceu (30 dias sem internet). Conecte para renovar",
        "relogio" => "Banco de Vídeos: o relógio do PC voltou no tempo. Acerte a hora e conecte",
        "revogado" => "Banco de Vídeos: a permissão foi retirada",
        "outro_usuario" => "Banco de Vídeos: a permissão é de outro usuário",
        _ => "Banco de Vídeos: sem a chave deste vídeo neste PC (conecte para receber)",
    };

    /// <summary>Manda a chave do vídeo ao motor montando a linha em bytes, que são
    /// zerados depois do envio.</summary>
    public JsonElement EnviarChave(string video, byte[] chave)
    {
        var c = canal ?? throw new IOException("motor desconectado");
        var id = Interlocked.Increment(ref seq);
        var tcs = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        pend[id] = tcs;
        // JsonSerializer.Serialize quotes and escapes the video id, keeping the line valid JSON.
        var cabeca = Encoding.UTF8.GetBytes($"{{\"t\":\"chave\",\"id\":{id},\"video\":{JsonSerializer.Serialize(video)},\"chave\":\"");
        var max = Base64.GetMaxEncodedToUtf8Length(chave.Length);
        var linha = new byte[cabeca.Length + max + 3];
        try
        {
            cabeca.CopyTo(linha, 0);
            // Base64 of n bytes takes 4*ceil(n/3) characters, which is exactly the maximum
            // reserved, so a 32-byte key takes 44 and the three closing bytes fill the array to
            // its last byte.
            Base64.EncodeToUtf8(chave, linha.AsSpan(cabeca.Length), out _, out var escritos);
            var i = cabeca.Length + escritos;
            linha[i++] = (byte)'"';
            linha[i++] = (byte)'}';
            linha[i++] = (byte)'\n';
            // A length other than the full array stops before anything is written.
            if (i != linha.Length) throw new InvalidOperationException("chave: tamanho");
            c.EscreverBytesAsync(linha).Wait(5000);
            if (!tcs.Task.Wait(5000)) throw new TimeoutException("o motor não respondeu (chave)");
            // Counted only once the engine has answered.
            ChavesEnviadas++;
            return tcs.Task.Result;
        }
        catch (AggregateException e) { throw e.InnerException ?? e; }
        finally
        {
            CryptographicZero(linha);
            pend.TryRemove(id, out _);
        }
    }

    private static void CryptographicZero(byte[] b) => CryptographicOperations.ZeroMemory(b);

    public object Videos(bool historico = false)
    {
        if (!Conectado) return new { ok = false, erro = "motor parado" };
        // The engine's list is returned with the solo flag and the key counter added.
        var r = JsonNode.Parse(Pedir("videos", new { historico }, 5000).GetRawText()).AsObject();
        r["solo"] = SoloAtivo;
        r["chavesEnviadas"] = ChavesEnviadas;
        return r;
    }

    private void ReaplicarVideos()
    {
        List<JsonObject> lista;
        // Copied under lkVid, then loaded without it, so page calls to Video are not held up by
        // slow loads.
        lock (lkVid) lista = videos.Values.Select(x => (JsonObject)x.DeepClone()).ToList();
        // The Banco close rule goes first so the engine has it before any Banco video loads.
        try { Pedir("banco", new JsonObject { ["aoFechar"] = bancoAoFechar }, 5000); } catch { }
        foreach (var v in lista)
        {
            try
            {
                var r = CarregarNoMotor(v);
                // A refusal is spotted by the serialized answer containing "ok":false and logged;
                // the next video is still loaded.
                if (JsonSerializer.Serialize(r).Contains("\"ok\":false")) MainForm.Log("motor: vídeo no reinício: " + JsonSerializer.Serialize(r));
            }
            catch (Exception e) { MainForm.Log("motor: vídeo no reinício: " + e.Message); }
        }
    }

    /// <summary>Espera (até 4 s) o vídeo citado pela camada ficar pronto no motor.</summary>
    private void EsperarVideo(JsonObject pedidoCamada)
    {
        // Only a layer request with a video id waits.
        var id = pedidoCamada["video"]?["id"]?.GetValue<string>();
        if (string.IsNullOrEmpty(id)) return;
        // Polls the engine's list every 50 ms for up to 4 s until the video reports "pronto" or
        // "erro"; any failed request ends the wait.
        var limite = Environment.TickCount64 + 4000;
        while (Environment.TickCount64 < limite)
        {
            try
            {
                var r = Pedir("videos", null, 5000);
                foreach (var v in r.GetProperty("videos").EnumerateArray())
                {
                    if (DorveFen.Motor.MotorProtocolo.S(v, "id") != id) continue;
                    var estado = DorveFen.Motor.MotorProtocolo.S(v, "estado");
                    if (estado == "pronto" || estado == "erro") return;
                }
            }
            catch { break; }
            Thread.Sleep(50);
        }
    }

    /// <summary>Com vídeos do Banco carregados, confere a permissão a cada 5 s e
    /// avisa o motor (e a página) quando ela muda.</summary>
    private void ConferirBanco()
    {
        // Runs from Vigiar only with Banco videos stored, a connected engine and 5 s since the
        // last check. Only a changed answer is sent; the first is sent without log or warning, and
        // bancoPode is updated only after a successful send, so a failed one is retried.
        bool temBanco;
        lock (lkVid) temBanco = videos.Values.Any(x => x["bancoId"] != null);
        if (!temBanco || !Conectado || Environment.TickCount64 - bancoConferido < 5000) return;
        bancoConferido = Environment.TickCount64;
        var (pode, motivo) = Chaves.PodeDestrancar();
        if (bancoPode == pode) return;
        try
        {
            Pedir("banco", new JsonObject { ["pode"] = pode, ["motivo"] = motivo ?? "", ["aoFechar"] = bancoAoFechar }, 5000);
            if (bancoPode.HasValue) MainForm.Log(pode ? "motor: permissão do Banco voltou" : "motor: permissão do Banco caiu (" + motivo + "): o que está no ar segue; nada novo do Banco carrega");
            if (!pode && bancoPode.HasValue) AvisarPagina?.Invoke(JsonSerializer.Serialize(new { motor = new { aviso = "banco", texto = TextoBanco(motivo) } }));
            bancoPode = pode;
        }
        catch (Exception e) { MainForm.Log("motor: banco: " + e.Message); }
    }

    /// <summary>Liga ou desliga a sombra (o motor observa sem ter a saída no ar).</summary>
    public object Sombra(JsonElement d)
    {
        // "on" defaults to true. Turning off tells the engine, forgets the shadow setup, stops the
        // engine and frees both shadow memories.
        if (!DorveFen.Motor.MotorProtocolo.B(d, "on", true))
        {
            if (!sombraModo) return new { ok = true, sombra = false };
            try { if (Conectado) Pedir("sombra", new { on = false }, 5000); } catch { }
            sombraModo = false; sombraCfg = null;
            Parar();
            lock (lkMem) { sombraMini?.Dispose(); sombraMini = null; sombraFoto?.Dispose(); sombraFoto = null; }
            MainForm.Log("motor: sombra desligada (motor parado)");
            return new { ok = true, sombra = false };
        }
        if (Exe == null) return new { ok = false, erro = "sem_motor" };
        // Shadow mode cannot start while a normal engine has its output on air.
        if (!sombraModo && Conectado && SaidaAtiva)
            return new { ok = false, erro = "saida", texto = "o motor está com a saída no ar (DorveFen solo): a sombra é para quando o Resolume manda no LED" };
        var cfg = JsonNode.Parse(d.GetRawText()).AsObject();
        cfg["on"] = true;
        lock (lkMem)
        {
            if (sombraMini == null) sombraMini = MemoriaImagem.Criar(1382400);
            cfg["mmf"] = sombraMini.Nome;
            // Each new session gets a folder named from the local date and time.
            cfg["pasta"] = Path.Combine(dados, "sombra", DateTime.Now.ToString("yyyyMMdd-HHmmss"));
        }
        var pastaAtual = sombraCfg?["pasta"];
        // While already in shadow mode the current session folder is kept.
        if (pastaAtual != null && sombraModo) cfg["pasta"] = pastaAtual.DeepClone();
        if (!sombraModo)
        {
            // Leaving normal mode stops the running engine, so the next start passes --sombra.
            if (Conectado || Pid.HasValue) Parar();
            sombraModo = true;
        }
        // Stored without "simular" and "pausar" before any engine start, so Reaplicar sends the
        // right config.
        sombraCfg = (JsonObject)cfg.DeepClone();
        sombraCfg.Remove("simular"); sombraCfg.Remove("pausar");
        if (!Conectado) { Iniciar(); if (!Conectado) return new { ok = false, erro = Erro != "" ? Erro : "motor parado" }; }
        var r = Pedir("sombra", cfg, 8000);
        if (!DorveFen.Motor.MotorProtocolo.B(r, "ok")) return new { ok = false, erro = DorveFen.Motor.MotorProtocolo.S(r, "erro") };
        MainForm.Log("motor: sombra ligada: " + r.GetRawText());
        return new { ok = true, sombra = JsonNode.Parse(r.GetProperty("sombra").GetRawText()) };
    }

    public object SombraFoto(ImagemEntrada img)
    {
        if (!sombraModo || !Conectado) return new { ok = false, erro = "sombra desligada" };
        MemoriaImagem velha;
        // Uses Gravar's 8 MiB minimum for slot 0; the old memory is freed after the engine has the
        // new one.
        lock (lkMem) Gravar(ref sombraFoto, 0, img, out velha);
        try
        {
            var r = Pedir("sombraFoto", new JsonObject { ["imagem"] = new JsonObject { ["mmf"] = sombraFoto.Nome } }, 5000);
            return JsonNode.Parse(r.GetRawText());
        }
        finally { velha?.Dispose(); }
    }

    public object SombraNoAr(JsonElement d)
    {
        if (!sombraModo || !Conectado) return new { ok = false, erro = "sombra desligada" };
        return JsonNode.Parse(Pedir("sombraNoAr", JsonNode.Parse(d.GetRawText()), 5000).GetRawText());
    }

    public JsonObject SombraEstado(int ultimas = 20)
    {
        // Without shadow mode or a connection, only the inactive state is returned.
        if (!sombraModo || !Conectado) return new JsonObject { ["ativa"] = false, ["modoSombra"] = sombraModo };
        var r = Pedir("sombraEstado", new { ultimas }, 5000);
        if (!r.TryGetProperty("sombra", out var s)) return new JsonObject { ["ativa"] = false };
        return JsonNode.Parse(s.GetRawText()).AsObject();
    }

    /// <summary>Todas as divergências da sombra, lidas em páginas de 50 (até 5000).</summary>
    public JsonArray SombraDivergencias()
    {
        var todas = new JsonArray();
        if (!sombraModo || !Conectado) return todas;
        var lidas = 0;
        // Pages of 50 starting at the count read so far; stops on a refusal, an empty page,
        // reaching the engine's total, or 5000. A total of 120 reads 50, 50 and 20.
        while (lidas < 5000)
        {
            var r = Pedir("sombraDivergencias", new { desde = lidas, max = 50 }, 5000);
            if (!DorveFen.Motor.MotorProtocolo.B(r, "ok")) break;
            var pagina = r.GetProperty("divergencias");
            foreach (var dv in pagina.EnumerateArray()) todas.Add(JsonNode.Parse(dv.GetRawText()));
            lidas += pagina.GetArrayLength();
            if (pagina.GetArrayLength() == 0 || lidas >= (int)DorveFen.Motor.MotorProtocolo.N(r, "total")) break;
        }
        return todas;
    }

    /// <summary>Cópia da miniatura da sombra (pixels, largura, altura).</summary>
    public (byte[] Solicitada, int W, int H)? SombraMiniaturas()
    {
        // Copies the shadow thumbnail row by row, as the row stride can exceed w*4; null when
        // there is no memory, reading throws, or the callback never ran.
        var m = sombraMini;
        if (m == null) return null;
        byte[] o = null;
        int ww = 0, hh = 0;
        try
        {
            m.Ler((p, w, h, st) =>
            {
                o = new byte[w * h * 4];
                for (var y = 0; y < h; y++) Marshal.Copy(p + y * st, o, y * w * 4, w * 4);
                ww = w; hh = h;
            }, out _);
        }
        catch { return null; }
        if (o != null) return (o, ww, hh);
        return null;
    }

    public string PastaDados => dados;
    public JsonObject SaudeAtual => saude?.DeepClone().AsObject();

    /// <summary>
    /// saudeHaMs is -1 until the first health arrives.
    /// </summary>
    private object Info() => new
    {
        motorEncontrado = Exe != null, rodando = Pid.HasValue, conectado = Conectado, pid = Pid, adotado,
        versao = versaoMotor, reinicios = Reinicios, erro = Erro,
        saudeHaMs = saude == null ? -1 : Environment.TickCount64 - saudeEm,
        seguranca, segurancaLogo = segImagem, segurancaPreto = SegurancaPreto, sombra = sombraModo, trocas = Trocas
    };

    public object Estado()
    {
        var agora = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The expiry rule is applied before answering, so the state shown is current.
        if (conteudoAte != 0 && agora >= conteudoAte) { conteudo = "preto"; conteudoAte = 0; if (fecharDepois) { saida = null; fecharDepois = false; } }
        return new
        {
            ok = true,
            ponte = Info(),
            pedido = new
            {
                gpu, res = new { w = resW, h = resH }, escala, sincronia, apresentacao, esperaS, conteudo,
                conteudoRestaS = conteudoAte == 0 ? 0 : Math.Round((conteudoAte - agora) / 1000.0, 1),
                saida = saida?.DeepClone()
            },
            saude = saude?.DeepClone()
        };
    }

    /// <summary>GPUs e monitores (do motor no ar, ou de uma execução "--listar"),
    /// com os nomes amigáveis e o monitor da Mesa marcado.</summary>
    public object Saidas()
    {
        JsonNode gpus = null, monitores = null;
        var padrao = -1;
        try
        {
            // A connected engine answers for GPUs and monitors; otherwise the engine file is run
            // with --listar and its output mapped to the same shape.
            if (Conectado)
            {
                var g = Pedir("gpus", null, 5000);
                var mo = Pedir("monitores", null, 5000);
                gpus = JsonNode.Parse(g.GetProperty("gpus").GetRawText());
                padrao = (int)DorveFen.Motor.MotorProtocolo.N(g, "padrao", -1);
                monitores = JsonNode.Parse(mo.GetProperty("monitores").GetRawText());
            }
            else if (Exe != null)
            {
                var psi = new ProcessStartInfo(Exe, "--listar") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
                using (var p = Process.Start(psi))
                {
                    // Reading stdout starts before the wait so a full pipe cannot block the child;
                    // after 8 s the child is killed.
                    var saidaTexto = p.StandardOutput.ReadToEndAsync();
                    if (!p.WaitForExit(8000)) { try { p.Kill(); } catch { } }
                    var j = JsonNode.Parse(saidaTexto.Result).AsObject();
                    padrao = j["padrao"]?.GetValue<int>() ?? -1;
                    gpus = new JsonArray(j["placas"].AsArray().Select(x => (JsonNode)new JsonObject
                    {
                        ["indice"] = x["Indice"].GetValue<int>(), ["nome"] = x["Nome"].GetValue<string>(),
                        ["vramMB"] = x["VramMB"].GetValue<long>(), ["luid"] = x["Luid"].GetValue<string>(), ["atual"] = false
                    }).ToArray());
                    monitores = new JsonArray(j["monitores"].AsArray().Select(x => (JsonNode)new JsonObject
                    {
                        ["id"] = x["Id"].GetValue<string>(), ["nome"] = x["Nome"].GetValue<string>(),
                        ["x"] = x["X"].GetValue<int>(), ["y"] = x["Y"].GetValue<int>(), ["w"] = x["W"].GetValue<int>(), ["h"] = x["H"].GetValue<int>(),
                        ["hz"] = x["Hz"].GetValue<int>(), ["gpu"] = x["Gpu"].GetValue<string>(), ["gpuIndice"] = x["GpuIndice"].GetValue<int>(),
                        ["mesmaGpu"] = x["GpuIndice"].GetValue<int>() == (j["padrao"]?.GetValue<int>() ?? -1),
                        ["principal"] = x["Principal"].GetValue<bool>()
                    }).ToArray());
                }
            }
            else return new { ok = false, erro = "sem_motor" };
        }
        catch (Exception e) { return new { ok = false, erro = e.Message }; }
        IReadOnlyDictionary<string, string> nomes = null;
        try { nomes = NomesMonitores?.Invoke(); } catch { }
        (int X, int Y, int W, int H)? mesa = null;
        try { mesa = MonitorDaMesa?.Invoke(); } catch { }
        if (monitores is JsonArray lista)
            foreach (var item in lista)
            {
                var mon = item.AsObject();
                var id = mon["id"].GetValue<string>();
                // Friendly names replace the engine's only when present and non-empty.
                if (nomes != null && nomes.TryGetValue(id, out var nome) && nome != "") mon["nome"] = nome;
                // The Mesa monitor is matched by its top-left corner only.
                mon["mesa"] = mesa.HasValue && mesa.Value.X == mon["x"].GetValue<int>() && mesa.Value.Y == mon["y"].GetValue<int>();
            }
        return new { ok = true, padrao, gpus, monitores };
    }

    /// <summary>As rotas "motor/..." da página.</summary>
    public static object Rota(string method, string rota, JsonElement d)
    {
        var a = Atual;
        if (a == null) return new { ok = false, erro = "sem_ponte" };
        try
        {
            switch (method, rota)
            {
                case ("GET", "motor/estado"): return a.Estado();
                case ("GET", "motor/saude"): return new { ok = true, saude = a.saude?.DeepClone(), ponte = a.Info() };
                case ("GET", "motor/saidas"): return a.Saidas();
                case ("POST", "motor/iniciar"): return a.Iniciar(DorveFen.Motor.MotorProtocolo.Tem(d, "gpu") ? DorveFen.Motor.MotorProtocolo.S(d, "gpu") : null);
                case ("POST", "motor/parar"): return a.Parar();
                case ("POST", "motor/saida"): return a.Saida(d);
                // Closing is an off request to Saida.
                case ("POST", "motor/fechar"): return a.Saida(JsonDocument.Parse("{\"on\":false}").RootElement);
                case ("POST", "motor/resolucao"): return a.Resolucao((int)DorveFen.Motor.MotorProtocolo.N(d, "w"), (int)DorveFen.Motor.MotorProtocolo.N(d, "h"));
                case ("POST", "motor/escala"): return a.Escala(DorveFen.Motor.MotorProtocolo.S(d, "modo"));
                case ("POST", "motor/sincronia"): return a.Sincronia(DorveFen.Motor.MotorProtocolo.S(d, "modo"));
                case ("POST", "motor/apresentacao"): return a.Apresentacao(DorveFen.Motor.MotorProtocolo.S(d, "modo"));
                case ("POST", "motor/espera"): return a.Espera((int)DorveFen.Motor.MotorProtocolo.N(d, "segundos"));
                // A missing index is sent as -1 and left to the engine to judge.
                case ("POST", "motor/gpu"): return a.Gpu((int)DorveFen.Motor.MotorProtocolo.N(d, "indice", -1));
                case ("POST", "motor/padrao"): return a.Conteudo("padrao", DorveFen.Motor.MotorProtocolo.N(d, "segundos"), DorveFen.Motor.MotorProtocolo.B(d, "fecharDepois"));
                case ("POST", "motor/preto"): return a.Conteudo("preto");
                case ("POST", "motor/trazer"): return a.Trazer();
                case ("POST", "motor/testar"): return a.Testar(d);
                case ("POST", "motor/seguranca"):
                    // Without "on" nothing changes and nothing is sent; the answer just reports
                    // the current safety state.
                    return a.Seguranca(DorveFen.Motor.MotorProtocolo.Tem(d, "on") ? DorveFen.Motor.MotorProtocolo.B(d, "on") : (bool?)null,
                        null, false, DorveFen.Motor.MotorProtocolo.S(d, "origem", "mesa"));
                case ("GET", "motor/camadas"):
                    return a.Conectado ? JsonNode.Parse(a.Pedir("camadas", null).GetRawText()) : new { ok = false, erro = "motor parado" };
                case ("GET", "motor/maquina"):
                    return a.Conectado ? JsonNode.Parse(a.Pedir("maquina", null).GetRawText()) : new { ok = false, erro = "motor parado" };
                case ("POST", "motor/trocar"): return a.Trocar(JsonNode.Parse(d.GetRawText()).AsObject());
                case ("POST", "motor/sombra-noar"): return a.SombraNoAr(d);
                case ("POST", "motor/video"): return a.Video(d);
                case ("POST", "motor/video-mini"):
                    if (!a.Conectado) return new { ok = false, erro = "motor parado" };
                    return JsonNode.Parse(a.Pedir("videoMini", new JsonObject
                    {
                        ["video"] = DorveFen.Motor.MotorProtocolo.S(d, "id"),
                        ["w"] = DorveFen.Motor.MotorProtocolo.N(d, "w", 160), ["h"] = DorveFen.Motor.MotorProtocolo.N(d, "h", 90)
                    }).GetRawText());
                case ("GET", "motor/videos"):
                case ("POST", "motor/videos"): return a.Videos(DorveFen.Motor.MotorProtocolo.B(d, "historico"));
                case ("POST", "motor/solo"):
                    return a.Solo(DorveFen.Motor.MotorProtocolo.B(d, "on"), DorveFen.Motor.MotorProtocolo.Tem(d, "bancoAoFechar") ? DorveFen.Motor.MotorProtocolo.S(d, "bancoAoFechar") : null);
                case ("POST", "motor/audio"): return a.Audio(d);
                case ("GET", "motor/audio-estado"):
                case ("POST", "motor/audio-estado"): return a.AudioEstado(DorveFen.Motor.MotorProtocolo.B(d, "cfg"));
                case ("GET", "motor/audio-placas"): return a.AudioMotor("audioPlacas", d, 8000);
                case ("POST", "motor/audio-rta"): return a.AudioMotor("audioRta", d);
                case ("POST", "motor/audio-teste"): return a.AudioMotor("audioTeste", d);
                case ("POST", "motor/audio-voltar"): return a.AudioMotor("audioVoltar", d);
                case ("GET", "motor/audio-apps"): return AudioApps.Estado();
                case ("GET", "motor/audio-programas"): return AudioApps.Programas();
                case ("POST", "motor/audio-silenciar"): return AudioApps.Silenciar((int)DorveFen.Motor.MotorProtocolo.N(d, "pid", -1), DorveFen.Motor.MotorProtocolo.S(d, "saida"));
                case ("POST", "motor/audio-dessilenciar"): return AudioApps.Dessilenciar((int)DorveFen.Motor.MotorProtocolo.N(d, "pid", -1));
                case ("POST", "motor/audio-desfazer"):
                    var (desfeitas, pendentes) = AudioApps.Desfazer(false);
                    return new { ok = true, desfeitas, pendentes };
                case ("POST", "motor/audio-mixer-windows"): return DorveFen.Apresentacao.Audio.OpenMixer();
                default: return new { ok = false, erro = "rota" };
            }
        }
        catch (Exception e)
        {
            MainForm.Log("motor: " + rota + ": " + e.Message);
            return new { ok = false, erro = e.Message };
        }
    }

    /// <summary>
    /// Stops restarts, drops the link and frees every image memory under lkMem; the child process
    /// is not stopped here, which Parar and AoFechar do.
    /// </summary>
    public void Dispose()
    {
        querRodando = false; parando = true;
        Desligar();
        lock (lkMem)
        {
            for (var i = 0; i < mem.Length; i++) { mem[i]?.Dispose(); mem[i] = null; }
            for (var i = 0; i < memPrev.Length; i++) { memPrev[i]?.Dispose(); memPrev[i] = null; }
            mini?.Dispose(); mini = null;
            prevMini?.Dispose(); prevMini = null;
            sombraMini?.Dispose(); sombraMini = null;
            sombraFoto?.Dispose(); sombraFoto = null;
        }
    }

    /// <summary>Uma imagem a gravar: ponteiro para os pixels, passo da linha,
    /// tamanho e ordem dos canais.</summary>
    public readonly record struct ImagemEntrada(nint Pixels, int Stride, int W, int H, bool Rgba);
}
