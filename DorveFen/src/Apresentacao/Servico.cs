using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DorveFen.Apresentacao;

/// <summary>
/// Up to MaxSlots presentations, each addressed by slot number 1..4, plus the OSC listener and the
/// clicker.
/// </summary>
public static class Servico
{
    public const string SenderName = "DorveFen Apresentacao";       // nome original quando só há 1 apresentação; com mais, cada slot ganha o seu
    public const int MaxSlots = 4;

    // Até 4 apresentações ao mesmo tempo, cada uma com o próprio PowerPoint, a própria janela e o nome
    // do próprio sender Spout (NomeDoSender). Sem apresentação extra = 1 slot, nome como sempre foi.
    // Pelo OSC `/dorvefen/apresentacao/<n>/...`, <n> é o índice do SLOT (base 1).
    private static readonly Slot?[] _slots = new Slot?[MaxSlots + 1];
    /// <summary>
    /// Guards _slots, which is indexed by slot number; index 0 is never used.
    /// </summary>
    private static readonly object _slotsLock = new();
    /// <summary>
    /// Both fields are volatile because they are read without a lock from the OSC, stats and
    /// request threads.
    /// </summary>
    private static volatile int _quantos = 1;                      // apresentações abertas (1..4)
    private static volatile int _ativo = 1;                        // qual serve o avançar/voltar do operador de mídia, os gatilhos do mapa e o passador

    private static Gpu? _gpu;
    private static string? _gpuErr;
    private static readonly object _gpuLock = new();
    // origem do último avançar/voltar aceito (ver Repetido)
    private static string _origem = "";

    private static readonly object _travaAvanco = new();
    private static readonly Queue<string> _eventos = new();

    private static int _started;
    /// <summary>
    /// Stopwatch timestamp of the last accepted advance; 0 means none yet.
    /// </summary>
    private static long _ultimoAvanco;
    /// <summary>
    /// Slot 1 keeps the bare name, so single-show setups see no change; slot 2 becomes "DorveFen
    /// Apresentacao 2".
    /// </summary>
    public static string NomeDoSender(int n) => n > 1 ? SenderName + " " + n : SenderName;
    public static int Quantos => _quantos;
    public static int Ativo => _ativo;
    internal static string GpuErr => _gpuErr ?? "";
    /// <summary>
    /// The first failure is kept in _gpuErr and creation is never retried. From then on this
    /// returns null and GpuErr holds the message.
    /// </summary>
    internal static Gpu? ObterGpu()
    {
        lock (_gpuLock)
        {
            if (_gpu is null && _gpuErr is null)
            { try { _gpu = new Gpu(); } catch (Exception e) { _gpuErr = "GPU/Spout: " + e.Message; } }
            return _gpu;
        }
    }

    // ---------------------------------------------------------------- comandos do operador de mídia/admin
    private static void Start()
    {
        // Only the first caller proceeds. Later ones return at once, even while loading is still
        // running.
        if (Interlocked.Exchange(ref _started, 1) != 0) return;
        Carregar();
        EnsureOsc();
        new Thread(Stats) { IsBackground = true, Name = "Apresentacao stats" }.Start();
        // A clicker failure is logged and does not stop the rest from starting.
        try { Clicker.Ensure(); } catch (Exception e) { MainForm.Log("passador: " + e.Message); }        // HID do passador vira clique/tecla
    }

    /// <summary>
    /// Out-of-range numbers are clamped, not rejected: S(0) is slot 1. The slot is created on first
    /// use, so callers that must refuse bad indices check before calling.
    /// </summary>
    private static Slot S(int n) { n = Math.Clamp(n, 1, MaxSlots); lock (_slotsLock) return _slots[n] ??= new Slot(n); }
    /// <summary>
    /// Unlike S, never creates a slot.
    /// </summary>
    private static Slot? Existente(int n) { lock (_slotsLock) return n is >= 1 and <= MaxSlots ? _slots[n] : null; }
    /// <summary>
    /// A copy taken under the lock, so callers iterate without holding it.
    /// </summary>
    private static IEnumerable<Slot> Abertos() { lock (_slotsLock) return _slots.Where(s => s is not null && s.Mode != "none").ToArray()!; }

    // ---------------------------------------------------------------- comandos do operador de mídia e operador
    public static void Post(string cmd, string arg = "")
    {
        // The duplicate check runs before Start and always names the clicker as origin.
        if ((cmd is "next" or "prev") && Repetido("passador")) return;
        Start();
        S(_ativo).Post(cmd, arg);
    }
    // por índice de slot (rotas /dorvefen/apresentacao/<n>/...)
    public static void PostSlot(int slot, string cmd, string arg = "")
    {
        Start();
        if (slot is < 1 or > MaxSlots || slot > _quantos) { Registrar($"OSC: slot {slot} não existe (apresentações: {_quantos})"); return; }
        S(slot).Post(cmd, arg);
    }
    public static object Run(string cmd, string arg = "") => Run(0, cmd, arg);
    // slot: 0 = o ativo (avançar/voltar do operador de mídia, a tela quando a seleção não manda um slot); 1..4 = esse slot
    public static object Run(int slot, string cmd, string arg = "")
    {
        Start();
        // Worked out before slot is rewritten, so an explicit slot equal to the active one also
        // gets the duplicate check.
        bool alvoAtivo = slot == 0 || slot == _ativo;
        if (slot == 0) slot = _ativo;
        if (cmd == "status") return Status();
        if (cmd == "focus") { Focus.ReturnToDorveFen(); return Status(); }
        // a rota `pptxConversor` atende a tela do conversor estático (ver PptxEstatico)
        if (cmd == "pptxConversor") return PptxEstatico.Rota(arg ?? "");
        // Only commands to the active slot compete with the clicker for the same press.
        if ((cmd is "next" or "prev") && alvoAtivo && Repetido("tela")) return Status();
        if (slot is < 1 or > MaxSlots) return new { ok = false, erro = "slot" };
        // Only "open" is refused above _quantos; other commands still reach that slot and create
        // it through S.
        if (slot > _quantos && cmd == "open") return new { ok = false, erro = "slot", slot };
        if (cmd == "forcarFechar")
        {
            // pedido de quem opera: encerra o processo do PowerPoint quando a automação
            // não responde há pelo menos 5 s
            var s = Existente(slot);
            int p = s?.PidPowerPoint ?? 0;
            // The 5 s threshold matches the travadoSeg note in Status.
            if (s is null || p <= 0 || s.TravadoSeg < 5) return new { ok = false, erro = "naoTravado", slot };
            MainForm.Log($"apresentacao {slot}: o operador mandou encerrar o PowerPoint travado (pid {p}, sem responder há {s.TravadoSeg} s)");
            Registrar($"slot {slot}: PowerPoint travado encerrado pelo operador");
            // Kills only the PowerPoint process, not its tree.
            try { using var pr = Process.GetProcessById(p); pr.Kill(); }
            catch (Exception e) { return new { ok = false, erro = "desconhecido", detalhe = e.Message, slot }; }
            return Status();
        }
        // 180 for opening, 60 otherwise. A null result is answered with Status.
        return S(slot).Run(cmd, arg, cmd is "open" or "usarPowerPoint" ? 180 : 60) ?? Status();
    }
    // mesmas rotas do 3000 que o operador de mídia usa na central dele
    public static object? Rota(string method, string route, JsonElement data)
    {
        // Gives "" when data is not an object or lacks the property. Non-string values come back
        // as raw JSON text, e.g. 3 becomes "3".
        string S_(string n) => data.ValueKind == JsonValueKind.Object && data.TryGetProperty(n, out var v) ? (v.ValueKind == JsonValueKind.String ? v.GetString() : v.ToString()) ?? "" : "";
        // A missing or non-integer slot gives 0, the active one.
        int slot = data.ValueKind == JsonValueKind.Object && data.TryGetProperty("slot", out var sv) && sv.TryGetInt32(out var si) ? si : 0;
        switch (route)
        {
            case "apres/open":   return Run(slot, "open", S_("path"));
            case "apres/size":   return Run(slot, "size", S_("size"));
            case "apres/cmd":    return Run(slot, S_("cmd"), S_("arg"));
            // Status and focus ignore the slot in the request.
            case "apres/status": return Run(0, "status");
            // A missing "from" means "0".
            case "apres/thumbs": return Run(slot, "thumbs", data.ValueKind == JsonValueKind.Object && data.TryGetProperty("from", out var f) ? S_("from") : "0");
            case "apres/focus":  return Run(0, "focus");
            case "apres/slots":
                Start();
                if (method == "POST")
                {
                    // quantos is applied before ativo, so {"quantos":3,"ativo":3} works in one
                    // request even from a single slot.
                    if (data.ValueKind == JsonValueKind.Object && data.TryGetProperty("quantos", out var q) && q.TryGetInt32(out var qn)) SetQuantos(qn);
                    if (data.ValueKind == JsonValueKind.Object && data.TryGetProperty("ativo", out var a) && a.TryGetInt32(out var an)) SetAtivo(an, "tela");
                }
                return Status();
            // null tells the caller this route is not handled here.
            default: return null;
        }
    }

    // quantas apresentações (1..4): os slots acima de n recebem "encerrar"
    public static void SetQuantos(int n)
    {
        n = Math.Clamp(n, 1, MaxSlots);
        // Higher slots get "encerrar" before the count drops. They stay in _slots and keep being
        // ticked by Stats.
        for (int i = n + 1; i <= MaxSlots; i++) Existente(i)?.Run("encerrar", "", 60);
        _quantos = n;
        // An active slot left outside the new count falls back to 1.
        if (_ativo > n) _ativo = 1;
        Registrar($"apresentações: {n}" + (n > 1 ? $" (slot ativo: {_ativo})" : ""));
        Salvar();
    }

    // qual apresentação serve os comandos do operador de mídia, os gatilhos do mapa e o passador
    public static bool SetAtivo(int n, string origem)
    {
        if (n < 1 || n > _quantos) { Registrar($"{origem}: slot {n} não existe (apresentações: {_quantos})"); return false; }
        // Saved and logged only when the value changes.
        if (_ativo != n) { _ativo = n; Registrar($"{origem}: slot ativo = {n}"); Salvar(); }
        return true;
    }

    // outro slot com o mesmo PPTX aberto, senão 0
    internal static int SlotComArquivo(string path, int exceto)
    {
        foreach (var o in Abertos())
            if (o.N != exceto && o.Mode == "pptx" && string.Equals(o.Path, path, StringComparison.OrdinalIgnoreCase)) return o.N;
        return 0;
    }
    internal static System.Collections.Generic.HashSet<nint> JanelasDosOutros(int n)
    {
        var set = new System.Collections.Generic.HashSet<nint>();
        foreach (var o in Abertos()) if (o.N != n && o.TopHwnd != nint.Zero) set.Add(o.TopHwnd);
        return set;
    }
    // slot cuja janela está na frente (a raiz dela ou a do conteúdo), senão 0
    public static int SlotEmFoco()
    {
        var fg = W.GetForegroundWindow();
        if (fg == 0) return 0;
        var raiz = W.GetAncestor(fg, 2);
        foreach (var o in Abertos())
            if (o.Mode == "pptx" && (raiz == o.TopHwnd || fg == o.ContentHwnd)) return o.N;
        return 0;
    }
    // true quando o ativo está na frente
    public static bool PptEmFoco() => SlotEmFoco() == _ativo;

    // devolve o foco numa tarefa à parte, fora do caminho do comando
    public static void DevolverFoco() => Task.Run(() => { try { Focus.ReturnToDorveFen(); } catch { } });

    // O mesmo aperto pode chegar por duas origens (passador e tela): uma origem diferente da última
    // em menos de 450 ms é ignorada; a mesma origem em sequência sempre passa
    private static bool Repetido(string origem)
    {
        lock (_travaAvanco)
        {
            // Example: clicker at 0 ms and screen at 300 ms, the second is ignored; screen at 500
            // ms is accepted. Clicker twice in 100 ms, both pass. An ignored press leaves the
            // timestamp alone.
            bool ign = _ultimoAvanco != 0
                    && _origem != origem
                    && Stopwatch.GetElapsedTime(_ultimoAvanco).TotalMilliseconds < 450;
            if (!ign) { _ultimoAvanco = Stopwatch.GetTimestamp(); _origem = origem; }
            Registrar($"{origem}: avançar/voltar{(_quantos > 1 ? $" (slot {_ativo})" : "")} {(ign ? "IGNORADO (mesmo aperto)" : "aceito")}");
            return ign;
        }
    }
    /// <summary>
    /// Keeps only the last 30 entries, stamped with local time.
    /// </summary>
    public static void Registrar(string e) { lock (_eventos) { _eventos.Enqueue(DateTime.Now.ToString("HH:mm:ss.fff") + "  " + e); while (_eventos.Count > 30) _eventos.Dequeue(); } }
    private static string[] Eventos() { lock (_eventos) return _eventos.ToArray(); }

    // ---------------------------------------------------------------- estado
    private static SlotInfo Info(int n)
    {
        var s = Existente(n); var c = s?.Cache;
        // Stands in for a slot not created yet or without a cache: 1920x1080, no document.
        if (c is null) return new SlotInfo { slot = n, sender = NomeDoSender(n), w = 1920, h = 1080, doc = new { open = false } };
        // Refreshed on each read by writing into the cached object.
        c.travadoSeg = s!.TravadoSeg;
        return c;
    }
    private static object Status()
    {
        var ativo = Info(_ativo);
        // The active slot's own error wins over the GPU error; ok holds only when both are empty.
        var gpuErr = ativo.erro != "" ? ativo.erro : GpuErr;
        // os campos de topo são os do slot ativo; a lista `slots` completa vai junto
        return new
        {
            eventos = Eventos(), ok = gpuErr == "", erro = gpuErr,
            mode = ativo.mode, doc = ativo.doc, sender = ativo.sender, w = ativo.w, h = ativo.h,
            fps = ativo.fps, osc = OscPort,
            // captura chegando preta
            capturaPreta = ativo.capturaPreta,
            // conteúdo protegido na janela
            protegido = ativo.protegido,
            // estado do passador
            passador = Clicker.Brief(),
            luma = ativo.luma, quadros = ativo.quadros,
            // última navegação pelo foco
            foco = Focus.Last,
            // detalhe do erro e o aviso não-fatal da última abertura
            erroDetalhe = ativo.erroDetalhe, aviso = ativo.aviso,
            // segundos sem resposta da automação (0 = normal): "forcarFechar" vale a partir de 5
            travadoSeg = ativo.travadoSeg,
            slot = _ativo, ativo = _ativo, quantos = _quantos, max = MaxSlots,
            slots = Enumerable.Range(1, _quantos).Select(Info).ToArray(),
        };
    }

    private static void Stats()
    {
        while (true)
        {
            // Ticks every created slot once a second, including closed ones and those above
            // _quantos. One failing Tick does not stop the others.
            Thread.Sleep(1000);
            Slot[] ss; lock (_slotsLock) ss = _slots.Where(s => s is not null).ToArray()!;
            foreach (var s in ss) { try { s.Tick(); } catch { } }
        }
    }

    private static readonly string CfgPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorveFen", "apresentacao.json");
    private static void Carregar()
    {
        try
        {
            if (!File.Exists(CfgPath)) return;
            using var doc = JsonDocument.Parse(File.ReadAllText(CfgPath));
            // quantos is read first so ativo can be checked against it. Anything invalid keeps the
            // defaults.
            if (doc.RootElement.TryGetProperty("quantos", out var q) && q.TryGetInt32(out var qn)) _quantos = Math.Clamp(qn, 1, MaxSlots);
            if (doc.RootElement.TryGetProperty("ativo", out var a) && a.TryGetInt32(out var an)) _ativo = an >= 1 && an <= _quantos ? an : 1;
        }
        catch { }
    }
    private static void Salvar()
    {
        // Save errors are ignored, so the choice then lasts only until restart.
        try { Directory.CreateDirectory(Path.GetDirectoryName(CfgPath)!); File.WriteAllText(CfgPath, JsonSerializer.Serialize(new { quantos = _quantos, ativo = _ativo })); }
        catch { }
    }

    // ---------------------------------------------------------------- OSC (por onde o operador de mídia comanda)
    // `/dorvefen/apresentacao/<verbo>` comanda a apresentação ativa:
    //     .../next          avança um slide
    //     .../prev          volta um
    //     .../goto  <n>     vai ao slide `n`
    //     .../black         tampa
    //     .../ativo <n>     qual apresentação o avançar/voltar do operador de mídia e os gatilhos do mapa servem
    //                       (valores abaixo de 1 são ignorados)
    // Em next/prev/black, um argumento 0 é ignorado (soltar do botão).
    // Com slot antes do verbo (ex.: `/dorvefen/apresentacao/2/next`) o comando vai ao slot N direto,
    // sem usar a seleção; `/dorvefen/apresentacao/2/ativo` torna o slot 2 o ativo.
    // `/dorvefen/motion/...` vai ao MotionSpout.
    public static readonly int OscPort = 7010;

    /// <summary>
    /// _oscOn is never reset, so if the listener dies, OSC stays off until restart.
    /// </summary>
    public static void EnsureOsc() { if (Interlocked.Exchange(ref _oscOn, 1) == 0) new Thread(Osc) { IsBackground = true, Name = "DorveFen OSC" }.Start(); }
    private static int _oscOn;
    private static void Osc()
    {
        try
        {
            // Bound to loopback only, so port 7010 is reachable only from this machine. A bind
            // failure ends the thread through the outer catch.
            using var u = new UdpClient(new IPEndPoint(IPAddress.Loopback, OscPort));
            var ep = new IPEndPoint(IPAddress.Any, 0);
            while (true)
            {
                byte[] d = u.Receive(ref ep);
                // mensagem malformada não pode matar o recebimento: sem isso, uma exceção no parse ou no despacho derruba o thread e as apresentações param de atender até reinicio da DorveFen
                try { OscMensagem(d); }
                catch (Exception e) { MainForm.Log("osc msg: " + e.Message); }
            }
        }
        catch (Exception e) { MainForm.Log("osc: " + e.Message); }
    }

    // trata uma mensagem OSC recebida;
    // isolada por try no chamador, para que uma mensagem inesperada não derrube o recebimento
    private static void OscMensagem(byte[] d)
    {
        var (addr, arg) = ParseOsc(d);
        if (addr is null) return;
        // Motion addresses are handled before Start, so they work without starting the
        // presentation service.
        if (addr.StartsWith("/dorvefen/motion/", StringComparison.Ordinal))
        {
            // um 0 só passa em bpm, tamanho e velocidade
            if (arg is double d1 && d1 == 0 && !addr.EndsWith("/bpm") && !addr.EndsWith("/tamanho") && !addr.EndsWith("/velocidade")) return;
            MotionSpout.Osc(addr, arg);
            return;
        }
        Start();
        // roteamento por slot: `/dorvefen/apresentacao/<N>` (N = 1..4, índice do slot); sem prefixo, o slot ativo
        int slot = 0;
        string[] parts;
        const string Prefixo = "/dorvefen/apresentacao";
        if (addr.StartsWith(Prefixo, StringComparison.Ordinal))
        {
            // "/dorvefen/apresentacao/2/next" gives ["2","next"] and slot 2;
            // "/dorvefen/apresentacao/next" gives ["next"]. Other shapes are dropped. A slot of 0
            // or below falls back to the active one.
            parts = addr[Prefixo.Length..].Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 1) { }
            else if (parts.Length == 2 && int.TryParse(parts[0], out var sn)) slot = sn;
            else return;
        }
        else parts = addr.TrimEnd('/').Split('/');
        var cmd = parts.LastOrDefault() ?? "";
        if (cmd == "ativo")
        {
            // With a slot prefix, any argument except 0, or none, selects it. Without one, a
            // numeric argument of at least 1 is needed and is rounded: 2.4 selects 2.
            if (slot > 0) { if (!(arg is double a && a == 0)) SetAtivo(slot, "OSC"); return; }
            if (arg is double n && n >= 1) SetAtivo((int)Math.Round(n), "OSC");
            return;
        }
        if (cmd is not ("next" or "prev" or "black" or "goto")) return;
        if (cmd != "goto" && arg is double v && v == 0) return;
        // goto truncates: 3.9 goes to slide 3. A string or missing argument sends "".
        string a2 = (cmd == "goto" && arg is double g) ? ((int)g).ToString(CultureInfo.InvariantCulture) : "";
        // Without a slot the active one is posted to directly, skipping the duplicate check that
        // Post applies.
        if (slot > 0) PostSlot(slot, cmd, a2); else S(_ativo).Post(cmd, a2);
    }

    private static (string?, object?) ParseOsc(byte[] b)
    {
        try
        {
            int i = 0;
            // Reads up to the NUL, then jumps to the next multiple of 4 past it: "/next" at 0
            // leaves i at 8.
            string Str() { int s = i; while (i < b.Length && b[i] != 0) i++; var s2 = Encoding.ASCII.GetString(b, s, i - s); i = (i + 4) & ~3; return s2; }
            string addr = Str();
            if (!addr.StartsWith("/")) return (null, null);
            // No type tag string means no argument.
            if (i >= b.Length) return (addr, null);
            string tags = Str(); object? v = null;
            // Only the first argument is decoded; tags[0] is the leading ','.
            if (tags.Length > 1 && i + 4 <= b.Length)
            {
                var be = new byte[4]; Array.Copy(b, i, be, 0, 4);
                // OSC numbers are big-endian.
                if (BitConverter.IsLittleEndian) Array.Reverse(be);
                // Ints and floats both become double, so callers only test for double.
                v = tags[1] switch { 'f' => (double)BitConverter.ToSingle(be, 0), 'i' => (double)BitConverter.ToInt32(be, 0), 's' => Str(), _ => null };
            }
            return (addr, v);
        }
        catch { return (null, null); }
    }
}

/// <summary>
/// Lowercase property names become the JSON field names as they stand.
/// </summary>
public sealed class SlotInfo
{
    public int slot { get; init; }
    public string sender { get; init; } = "";
    /// <summary>
    /// The default "none" is what Abertos treats as closed.
    /// </summary>
    public string mode { get; init; } = "none";
    public object? doc { get; init; }
    public int w { get; init; }
    public int h { get; init; }
    public double fps { get; init; }
    public double gapMs { get; init; }
    public bool capturaPreta { get; init; }
    public bool protegido { get; init; }
    public double luma { get; init; } = -1;
    public long quadros { get; init; }
    public string ocupado { get; init; } = "";
    public string janela { get; init; } = "";
    public string erro { get; init; } = "";
    public string erroDetalhe { get; init; } = "";
    public object? aviso { get; init; }
    /// <summary>
    /// Settable because Info overwrites it on every read.
    /// </summary>
    public double travadoSeg { get; set; }   // >0: a automação do PowerPoint não respondeu há esse tempo (o que opera pode encerrar o servidor)
}
