using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DorveFen.Apresentacao;

internal sealed class Slot
{
    public readonly int N;
    public readonly string Sender;
    private readonly BlockingCollection<(string Cmd, string Arg, TaskCompletionSource<object?>? Done)> _fila = new();
    private readonly object _startLock = new();
    private Thread? _sta;
    private SpoutSender? _spout;
    private PptController? _ppt;
    private WindowCapture? _cap;
    private PdfSource? _pdf;
    private volatile string _mode = "none", _err = "", _errDet = "", _ocupado = "";
    private object? _aviso;            // {codigo, hora, slide} — descompasso da janela do slideshow
    private long _ultimaReabertura;    // timestamp do Stopwatch: última reabertura automática (anti-loop)
    private int _w = 1920, _h = 1080, _ultimoSlide;
    private string _pos = "monitor1";
    public volatile SlotInfo Cache;

    // taxa e cadência da captura, calculadas no Tick
    private double _fps, _gap;
    private long _lastFrames;
    private long _travadoDesde;   // timestamp do Stopwatch em que o PowerPoint ficou sem responder (0 = respondendo)
    private bool _travadoLog;     // já registrou este "travado" no log?
    private readonly Queue<double> _gaps = new();
    private readonly List<string> _thumbs = new();
    private string _thumbsFor = "";
    private bool _forcarPowerPoint; // setup: abrir pelo PowerPoint mesmo o arquivo sendo elegível para o modo estático

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern IntPtr SendMessageTimeout(IntPtr h, uint msg, IntPtr w, IntPtr l, uint flags, uint ms, out IntPtr res);

    public Slot(int n)
    {
        N = n; Sender = Servico.NomeDoSender(n);
        Cache = new SlotInfo { slot = N, sender = Sender, w = _w, h = _h };
    }

    public string Mode => _mode;
    public string Path => _mode == "pptx" ? _ppt?.Path ?? "" : _mode == "pdf" ? _pdf?.Origem ?? _pdf?.Path ?? "" : "";
    /// <summary>Janela de topo do slideshow (slot em modo PPTX) — o overlay fica acima dela.</summary>
    public IntPtr TopHwnd => _mode == "pptx" && _ppt is not null ? _ppt.TopHwnd : IntPtr.Zero;
    /// <summary>Janela do documento do slideshow — para checar foreground e a origem da captura.</summary>
    public IntPtr ContentHwnd => _mode == "pptx" && _ppt is not null ? _ppt.ContentHwnd : IntPtr.Zero;

    /// <summary>
    /// Starts the slot's thread lazily on the first command. The lock makes sure a racing Post and
    /// Run create only one thread.
    /// </summary>
    private void Start()
    {
        lock (_startLock)
        {
            if (_sta is not null) return;
            _sta = new Thread(Loop) { IsBackground = true, Name = $"Apresentacao {N} STA" };
            // COM calls on this thread go through the message filter registered in Loop, and that
            // filter only takes effect on an STA thread.
            _sta.SetApartmentState(ApartmentState.STA);
            _sta.Start();
        }
    }

    public void Post(string cmd, string arg) { Start(); _fila.Add((cmd, arg ?? "", null)); }
    /// <summary>
    /// On timeout the caller gets a "tempo" error, but the command stays queued and still runs
    /// later. Its result then lands on a task nobody waits on.
    /// </summary>
    public object? Run(string cmd, string arg, int segundos = 60)
    {
        Start();
        var tcs = new TaskCompletionSource<object?>();
        _fila.Add((cmd, arg ?? "", tcs));
        return tcs.Task.Wait(TimeSpan.FromSeconds(segundos)) ? tcs.Task.Result : new { ok = false, erro = "tempo", slot = N };
    }

    private void Loop()
    {
        MessageFilter.Register();
        // Numbers formatted on this thread, in logs and status, use a decimal point.
        System.Globalization.CultureInfo.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
        var sw = Stopwatch.StartNew();          // keep-alive do PDF
        var poll = Stopwatch.StartNew();        // recálculo do Cache
        var vigia = Stopwatch.StartNew();       // processo do PowerPoint ainda vivo?
        while (true)
        {
            // The 50 ms wait lets the periodic checks below run while the queue is idle. The loop
            // never exits; the thread is a background thread.
            if (_fila.TryTake(out var cmd, 50))
            {
                _ocupado = cmd.Cmd;
                // The Cache is refreshed before the open itself, so the file name shows while a
                // slow open is still running.
                if (cmd.Cmd == "open") { try { Cache = Info(); } catch { } }   // nome do arquivo aparece já para o operador
                object? r;
                try { r = Exec(cmd.Cmd, cmd.Arg); }
                catch (Exception e)
                {
                    var ex = ErroApresentacao.De(e);
                    _err = ex.Codigo;
                    _errDet = ex.Detalhe;
                    r = new { ok = false, erro = ex.Codigo, detalhe = ex.Detalhe, slot = N };
                    MainForm.Log($"apresentacao {N} {cmd.Cmd}: erro {ex.Codigo} — {e}");
                }
                _ocupado = "";
                // Cache is rebuilt after every command, and before Done is set. A caller that
                // reads Cache after Run returns sees the new state.
                try { Cache = Info(); } catch { }
                poll.Restart();
                cmd.Done?.TrySetResult(r);
            }
            if (_mode == "pdf" && sw.ElapsedMilliseconds > 1000)
            {
                try { _pdf!.KeepAlive(); } catch { }
                sw.Restart();
            }
            if (_mode == "pptx" && vigia.ElapsedMilliseconds > 1000)
            {
                try { Vigiar(); } catch (Exception e) { MainForm.Log($"apresentacao {N} vigia: {e.Message}"); }
                vigia.Restart();
            }
            if (poll.ElapsedMilliseconds > 700)
            {
                try { Cache = Info(); } catch { }
                poll.Restart();
            }
        }
    }

    /// <summary>
    /// The sender and the PDF source are created together, once, and kept across open and close.
    /// </summary>
    private bool EnsureSpout()
    {
        if (_spout is not null) return true;
        var gpu = Servico.ObterGpu();
        if (gpu is null) { _err = Servico.GpuErr; return false; }
        _spout = new SpoutSender(gpu.Device, Sender);
        _pdf = new PdfSource(gpu, _spout);
        return true;
    }

    private string Tag => Servico.Quantos > 1 ? $"slot {N}: " : "";

    private object? Exec(string cmd, string arg)
    {
        switch (cmd)
        {
            case "open":
            {
                if (!File.Exists(arg)) return new { ok = false, erro = "arquivo", slot = N };
                var path = System.IO.Path.GetFullPath(arg);
                var emPdf = path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase);
                // o mesmo .pptx em dois telões: o PowerPoint segura o arquivo aberto
                var outro = emPdf ? 0 : Servico.SlotComArquivo(path, N);
                if (outro > 0) return new { ok = false, erro = "jaAberto", slot = N, outro };
                // senha de ABERTURA não se arranca: sem isto o PowerPoint abria uma janela de senha no telão
                // (fora do alcance da captura) e pendurava a fila deste slot
                if (!emPdf && ErroApresentacao.TemSenha(path))
                {
                    MainForm.Log($"apresentacao {N} open: {System.IO.Path.GetFileName(path)} tem senha de abertura");
                    return new { ok = false, erro = "senha", detalhe = System.IO.Path.GetFileName(path), slot = N };
                }
                if (!EnsureSpout()) return new { ok = false, erro = _err, slot = N };
                // .pptx no modo estático: convertido e aberto pelo mesmo motor do PDF
                string? estatico = null;
                PptxEstatico.Midia? midia = null;
                // Detection and conversion run before the current document is closed. If Converter
                // returns null, the file falls through to the PowerPoint branch.
                if (!emPdf && !_forcarPowerPoint && PptxEstatico.UsarEstatico)
                {
                    midia = PptxEstatico.Detectar(path);
                    estatico = PptxEstatico.Converter(path, MainForm.Log);
                }
                // The controller is closed but kept for reuse; only Fechar disposes it.
                _cap?.Dispose(); _cap = null;
                try { _ppt?.Close(); } catch { }
                try { _pdf?.Close(); } catch { }
                _mode = "none"; _err = ""; _errDet = "";
                // During an automatic reopen this keeps _aviso and _ultimoSlide, so Queda can
                // still jump back to the slide and report the drop.
                if (!Reabrindo) { _aviso = null; _ultimoSlide = 0; }
                if (emPdf) { _pdf!.Open(path, _w, _h); _mode = "pdf"; }
                else if (estatico is not null)
                {
                    _pdf!.Open(estatico, _w, _h);
                    _pdf.Origem = path;
                    _pdf.AvisoPptx = midia!.Tem
                        ? new
                        {
                            codigo = "pptxEstatico", video = midia.video, audio = midia.audio,
                            animacao = midia.animacao, transicao = midia.transicao,
                            botao = PptxEstatico.PowerPointInstalado ? "usarPowerPoint" : null,
                        }
                        : null;
                    _mode = "pdf";
                    MainForm.Log($"apresentacao {N}: {System.IO.Path.GetFileName(path)} aberto ESTÁTICO (vídeo {midia.video}, áudio {midia.audio}, animação {midia.animacao}, transição {midia.transicao})");
                }
                else
                {
                    _ppt ??= new PptController();
                    _ppt.Open(path, _w, _h, _pos, Servico.JanelasDosOutros(N));
                    _cap = new WindowCapture(Servico.ObterGpu(), _spout!, _ppt.TopHwnd, _ppt.ContentHwnd);
                    _mode = "pptx";
                }
                Servico.Registrar(Tag + "aberto " + System.IO.Path.GetFileName(path));
                return null;
            }
            case "close":
                Fechar();
                return null;
            case "usarPowerPoint":
            {
                // aviso do conversor: fecha o estático e reabre o mesmo setup pelo PowerPoint
                // (vídeo, animações e transição voltam a funcionar); volta à página atual
                var origem = _mode == "pdf" ? _pdf?.Origem : null;
                if (string.IsNullOrEmpty(origem)) return new { ok = false, erro = "semOrigem", slot = N };
                if (!PptxEstatico.PowerPointInstalado) return new { ok = false, erro = "semPowerPoint", slot = N };
                var pagina = _pdf!.Page;
                // This flag makes the nested open skip the static path. The finally block clears
                // it even if the open fails, so later opens go back to the usual choice.
                _forcarPowerPoint = true;
                try { if (Exec("open", origem) is { } falha) return falha; }
                finally { _forcarPowerPoint = false; }
                // Page 1 is where a fresh open starts. A failed jump is ignored and the open still
                // counts as done.
                if (pagina > 1) { try { _ppt!.Goto(pagina); } catch { } }
                Servico.Registrar(Tag + "PPTX passou para o PowerPoint (vídeo/animação)");
                return null;
            }
            case "encerrar":
                Fechar();
                try { _spout?.Dispose(); } catch { }
                // The PDF source was built on this sender, so both are dropped together. The next
                // EnsureSpout creates them again.
                _spout = null; _pdf = null;
                return null;
            case "size":
            {
                // The argument looks like "1280x720". Values outside 320x180 to 7680x4320, or that
                // fail to parse, are ignored without an error. The new size applies from the next
                // open.
                var p = arg.Split('x');
                if (p.Length == 2 && int.TryParse(p[0], out var nw) && int.TryParse(p[1], out var nh)
                    && nw >= 320 && nh >= 180 && nw <= 7680 && nh <= 4320)
                { _w = nw; _h = nh; }
                return null;
            }
            case "pos":
                _pos = arg;
                if (_mode == "pptx") _ppt!.Place(arg);
                return null;
            case "thumbs":
                // A negative or non-numeric start becomes 0.
                return Thumbs(int.TryParse(arg, out var from) ? Math.Max(0, from) : 0);
            case "status":
                return null;  // o Cache é recalculado após cada comando
        }

        // With nothing open, navigation and unknown commands return null as if they worked.
        if (_mode == "none") return null;
        switch (cmd)
        {
            case "next":
            {
                // em que página estava: se o PowerPoint não avançar, registra o motivo (último slide)
                var de = SlideAtual();
                var avancou = true;
                // A PDF always counts as advanced; only the PowerPoint path can report no advance.
                if (_mode == "pdf") _pdf!.Next(); else avancou = _ppt?.Next() ?? false;
                Servico.Registrar(avancou
                    ? Tag + (_mode == "pdf" ? "PDF" : "PowerPoint") + ": próximo (slide " + de + " → " + SlideAtual() + ")"
                    : Tag + "PowerPoint: último slide — não avança para a tela \"fim da apresentação\" (o clique seguinte encerraria o slideshow)");
                break;
            }
            case "prev":
                if (_mode == "pdf") _pdf!.Prev(); else _ppt?.Prev();
                if (Servico.Quantos > 1) Servico.Registrar(Tag + "anterior");
                break;
            case "goto":
            { var pg = (int)double.Parse(arg, System.Globalization.CultureInfo.InvariantCulture); if (_mode == "pdf") _pdf!.Goto(pg); else _ppt?.Goto(pg); break; }
            case "black": if (_mode == "pdf") _pdf!.Black(); else _ppt?.Black(); break;
            case "resume":
                // Black toggles on the PDF source, so resume only calls it while black is on.
                if (_mode == "pdf") { if (_pdf!.BlackOn) _pdf.Black(); }
                else _ppt?.Resume();
                break;
            default: return new { ok = false, erro = "comando", slot = N };
        }
        return null;
    }

    private void Fechar()
    {
        _aviso = null; _ultimoSlide = 0;
        _cap?.Dispose(); _cap = null;
        try { _ppt?.Dispose(); } catch { }
        _ppt = null;
        try { _pdf?.Close(); } catch { }
        _mode = "none"; _err = ""; _errDet = "";
        _thumbs.Clear(); _thumbsFor = "";
    }

    private string SlideAtual()
    {
        try
        {
            return _mode switch
            {
                "pptx" => Convert.ToString(((dynamic)_ppt!.Status()).slide) ?? "?",
                "pdf" => _pdf!.Page.ToString(),
                _ => "?",
            };
        }
        catch { return "?"; }
    }

    private SlotInfo Info()
    {
        object? doc = _mode switch
        {
            "pptx" => _ppt?.Status(),
            "pdf" => _pdf?.Status(),
            _ => new { open = false },
        };
        // A black capture only counts after more than 3 s, so short black frames don't raise it.
        bool preta = _mode == "pptx" && _cap is not null && _cap.Black && _cap.BlackSeconds > 3;
        bool protegido = false;
        try { protegido = _mode == "pptx" && _ppt?.Protected == true; }
        catch { }
        // The sender's real size is used once it exists; until then the configured size is shown.
        int w = _spout?.Width ?? 0, h = _spout?.Height ?? 0;
        return new SlotInfo
        {
            slot = N, sender = Sender, mode = _mode, doc = doc ?? new { open = false }, erro = _err ?? "",
            w = w > 0 ? w : _w, h = h > 0 ? h : _h,
            fps = Math.Round(_fps, 1), gapMs = Math.Round(_gap), capturaPreta = preta,
            protegido = protegido,
            luma = _cap?.MaxLuma ?? -1, quadros = _cap?.FramesArrived ?? 0,
            janela = _mode == "pptx" ? _ppt?.WindowInfo ?? "" : "",
            ocupado = _ocupado ?? "", erroDetalhe = _errDet ?? "",
            aviso = _aviso, travadoSeg = TravadoSeg,
        };
    }

    /// <summary>Segundos em que o PowerPoint ficou sem responder a mensagens (SendMessageTimeout 1,5 s); 0 = respondendo.</summary>
    public double TravadoSeg => _travadoDesde == 0 ? 0 : Math.Round(Stopwatch.GetElapsedTime(_travadoDesde).TotalSeconds);
    /// <summary>PID do POWERPNT do documento (slot em modo PPTX) — para o diagnóstico de sessão.</summary>
    public int PidPowerPoint => _mode == "pptx" ? _ppt?.Pid ?? 0 : 0;

    // ------------------------------------------------------------- vigilância do slideshow
    // Se o PowerPoint some (terminou, travou e o Windows o encerrou, ou alguém o fechou), a captura manda
    // o último quadro para sempre. O slot detecta e tenta reabrir.

    private void Vigiar()
    {
        var ppt = _ppt;
        if (ppt is null) return;
        var top = ppt.TopHwnd;
        try
        {
            // The slide number comes from Cache, which can be up to about 700 ms old. Only
            // positive numbers replace the last known slide.
            int sl = (int)((dynamic)Cache.doc).slide;
            if (sl > 0) _ultimoSlide = sl;
        }
        catch { }
        // The checks go from worst to mildest: dead process, then vanished window, then minimized.
        // Each of the first two ends the check.
        if (!ppt.ProcessoVivo) { Queda("pptFechou", "o processo do PowerPoint terminou (fechou sozinho, travou e foi encerrado, ou alguém fechou)"); return; }
        // a própria janela do slideshow sumiu sem o processo morrer
        if (top != IntPtr.Zero && !W.IsWindow(top)) { Queda("slideshowFechou", "a janela do slideshow sumiu (Esc no slideshow, fim da apresentação ou alguém fechou)"); return; }
        // minimizada (Win+D, clique na área de trabalho): o spout congela com o último quadro e o vídeo para.
        // Mostra de novo atrás das outras janelas sem roubar o foreground.
        if (top != IntPtr.Zero && W.IsIconic(top))
        {
            // SW_SHOWNOACTIVATE together with HWND_BOTTOM restores the window without taking focus
            // from the operator's window.
            W.ShowWindow(top, 4 /* SW_SHOWNOACTIVATE */);
            W.SetWindowPos(top, new IntPtr(W.HWND_BOTTOM), 0, 0, 0, 0, W.SWP_NOMOVE | W.SWP_NOSIZE | W.SWP_NOACTIVATE);
            try { ppt.Place(_pos); } catch { }
            MainForm.Log($"apresentacao {N}: a janela do slideshow foi minimizada (Win+D?); restaurada atrás das outras");
            Servico.Registrar(Tag + "slideshow estava minimizado (congela o vídeo): restaurado");
            _aviso = new { codigo = "minimizada", hora = DateTime.Now.ToString("HH:mm:ss"), slide = _ultimoSlide };
        }
    }

    private void Queda(string codigo, string motivo)
    {
        // antes do Descartar zerar Path; reabertura automática: arquivo sumiu ou reabriu há pouco = não insiste
        var path = _ppt?.Path ?? "";
        int onde = _ultimoSlide;
        MainForm.Log($"apresentacao {N}: {motivo} — arquivo {System.IO.Path.GetFileName(path)}, slide {onde}");
        Servico.Registrar(Tag + (codigo == "pptFechou" ? "o PowerPoint fechou sozinho" : "o slideshow foi encerrado") + $" no slide {onde}");
        _cap?.Dispose(); _cap = null;
        // o processo terminou: o controlador descarta a sessão
        if (codigo == "pptFechou") _ppt!.Descartar(motivo);
        _mode = "none";
        // reabrir o mesmo arquivo que causou a queda logo em seguida é o loop cego: insiste uma vez só
        if (path == "" || !File.Exists(path) || (_ultimaReabertura != 0 && Stopwatch.GetElapsedTime(_ultimaReabertura).TotalSeconds <= 120))
        {
            _err = codigo == "pptFechou" ? "pptCaiuDeNovo" : codigo;
            _errDet = motivo;
            _aviso = new { codigo = _err, hora = DateTime.Now.ToString("HH:mm:ss"), slide = onde };
            MainForm.Log($"apresentacao {N}: não reabre sozinho (já reabriu há menos de 2 min); o operador decide");
            Cache = Info();
            return;
        }
        _ultimaReabertura = Stopwatch.GetTimestamp();
        // Reabrindo tells the nested open to keep _aviso and _ultimoSlide. The finally block
        // clears it even when the open throws.
        Reabrindo = true;
        _forcarPowerPoint = true;
        _ocupado = "open";
        Cache = Info();   // o operador vê "reabrindo" em vez de a queda sumir do nada
        try
        {
            Exec("open", path);
            if (onde > 1) { try { _ppt!.Goto(onde); } catch { } }
            _aviso = new { codigo = codigo == "pptFechou" ? "reabertoQueda" : "reabertoSlideshow", hora = DateTime.Now.ToString("HH:mm:ss"), slide = onde };
            MainForm.Log($"apresentacao {N}: reaberto sozinho no slide {onde}");
            Servico.Registrar(Tag + $"reaberto sozinho no slide {onde}");
        }
        catch (Exception e)
        {
            var ex = ErroApresentacao.De(e);
            _err = ex.Codigo; _errDet = ex.Detalhe;
            _aviso = new { codigo = "reabrirFalhou", hora = DateTime.Now.ToString("HH:mm:ss"), slide = onde };
            MainForm.Log($"apresentacao {N}: reabrir falhou: {e}");
        }
        finally { Reabrindo = false; _forcarPowerPoint = false; _ocupado = ""; Cache = Info(); }
    }
    private bool Reabrindo;

    public void Tick()
    {
        // travado: o PowerPoint deste slot para de responder a mensagens. IsHungAppWindow ou SendMessageTimeout
        // (WM_NULL, SMTO_ABORTIFHUNG, 1,5 s); após 5 s sem responder, registra uma vez no log.
        var top = TopHwnd;
        // Message 0 is WM_NULL and flag 2 is SMTO_ABORTIFHUNG. A zero result means the window
        // timed out after 1.5 s or the call failed.
        bool sem = top != IntPtr.Zero && W.IsWindow(top)
            && (W.IsHungAppWindow(top) || SendMessageTimeout(top, 0, IntPtr.Zero, IntPtr.Zero, 2, 1500, out _) == IntPtr.Zero);
        if (sem)
        {
            // The first unresponsive check only records the start time. The log line is written
            // once, after 5 s.
            if (_travadoDesde == 0) _travadoDesde = Stopwatch.GetTimestamp();
            else if (!_travadoLog && TravadoSeg >= 5)
            {
                _travadoLog = true;
                MainForm.Log($"apresentacao {N}: o PowerPoint não responde há {TravadoSeg} s (slide {_ultimoSlide})");
            }
        }
        else
        {
            // The "responds again" line is logged only when the hang was logged.
            if (_travadoDesde != 0 && _travadoLog) MainForm.Log($"apresentacao {N}: o PowerPoint voltou a responder");
            _travadoDesde = 0; _travadoLog = false;
        }
        var f = _spout?.Frames ?? 0;
        // This is the frames sent since the previous Tick. It reads as a per-second rate only when
        // Tick runs once a second.
        _fps = f - _lastFrames;
        _lastFrames = f;
        var g = _cap?.TomarGapMs() ?? 0;     // máximo do intervalo desde o último status
        _gaps.Enqueue(g);
        while (_gaps.Count > 5) _gaps.Dequeue();
        // Shows the worst gap of the last five ticks. For example, gaps of 16, 40 and 18 ms show
        // 40.
        _gap = _gaps.Count > 0 ? _gaps.Max() : 0;
    }

    /// <summary>Miniaturas JPEG dos slides (data URI), a partir de <paramref name="from"/> com as já recebidas. Limite de 1,2 s por vez: as demais vêm no próximo poll.</summary>
    private object Thumbs(int from)
    {
        var doc = Path;
        if (string.IsNullOrEmpty(doc)) return new { ok = true, slot = N, path = "", total = 0, from = 0, done = true, thumbs = Array.Empty<string>() };
        if (_thumbsFor != doc) { _thumbs.Clear(); _thumbsFor = doc; }
        int total = _mode == "pptx" ? _ppt!.SlideCount : _pdf!.Total;
        var sw = Stopwatch.StartNew();
        var cache = _mode == "pptx" ? CacheDir(doc) : null;
        // The stopwatch starts at 0, so each call adds at least one thumbnail while any remain.
        // The rest wait for the next call.
        while (_thumbs.Count < total && sw.ElapsedMilliseconds < 1200)
        {
            int i = _thumbs.Count + 1;
            try
            {
                byte[] jpg;
                if (_mode == "pptx")
                {
                    // cache PNG por (arquivo + slide); JPEG leve para a interface
                    var png = System.IO.Path.Combine(cache!, $"{i:0000}.png");
                    if (!File.Exists(png)) _ppt!.ExportThumb(i, png, ThumbW);
                    jpg = ToJpeg(png);
                }
                else jpg = _pdf!.Thumb(i, ThumbW);
                _thumbs.Add("data:image/jpeg;base64," + Convert.ToBase64String(jpg));
            }
            catch (Exception e)
            {
                MainForm.Log($"miniatura {N}/{i}: {e.Message}");
                // The empty entry keeps list index i-1 lined up with slide i.
                _thumbs.Add("");   // marca para não reexportar a cada poll
            }
        }
        // from is the count the caller already has. Values past the list are clamped, so nothing
        // is skipped.
        from = Math.Min(from, _thumbs.Count);
        return new { ok = true, slot = N, path = doc, total, from, done = _thumbs.Count >= total,
            thumbs = _thumbs.Skip(from).ToArray() };
    }
    private const int ThumbW = 320;

    /// <summary>Pasta de cache das miniaturas PNG de um documento pptx (chave = caminho + tamanho + data de alteração).</summary>
    private static string CacheDir(string path)
    {
        var fi = new FileInfo(path);
        // The key is the first 16 hex digits of a SHA-1 over path, length and write time. Saving
        // the file again gives a new folder, so old PNGs are not reused.
        var chave = Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(
            $"{fi.FullName}|{fi.Length}|{fi.LastWriteTimeUtc.Ticks}"))).Substring(0, 16);
        var baseDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "dorvefen-apres-miniaturas");
        var dir = System.IO.Path.Combine(baseDir, chave);
        // Cleanup only runs when a new cache folder is made. It deletes folders last written more
        // than 7 days ago.
        if (!Directory.Exists(dir))
        {
            // limpeza de caches com mais de 7 dias
            try
            {
                foreach (var d in Directory.Exists(baseDir) ? Directory.GetDirectories(baseDir) : Array.Empty<string>())
                    if (Directory.GetLastWriteTimeUtc(d) < DateTime.UtcNow.AddDays(-7)) Directory.Delete(d, true);
            }
            catch { }
            Directory.CreateDirectory(dir);
        }
        return dir;
    }

    /// <summary>PNG do cache convertido em JPEG (qualidade 72) em memória.</summary>
    private static byte[] ToJpeg(string png)
    {
        // The Bitmap keeps the PNG file locked until it is disposed.
        using var bmp = new System.Drawing.Bitmap(png);
        var enc = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders().First(c => c.MimeType == "image/jpeg");
        using var ep = new System.Drawing.Imaging.EncoderParameters(1);
        ep.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 72L);
        using var ms = new MemoryStream();
        bmp.Save(ms, enc, ep);
        return ms.ToArray();
    }
}

/// <summary>Filtro de mensagens OLE: repete as chamadas rejeitadas pelo PowerPoint ocupado (até 30 s) em vez de falhar.</summary>
internal sealed class MessageFilter : IOleMessageFilter
{
    [System.Runtime.InteropServices.DllImport("ole32.dll")]
    private static extern int CoRegisterMessageFilter(IOleMessageFilter newFilter, out IOleMessageFilter oldFilter);

    public static void Register()
    {
        try { CoRegisterMessageFilter(new MessageFilter(), out _); }
        catch (Exception e) { MainForm.Log("filtro COM: " + e.Message); }
    }

    /// <summary>
    /// 0 is SERVERCALL_ISHANDLED.
    /// </summary>
    public int HandleInComingCall(int dwCallType, IntPtr hTaskCaller, int dwTickCount, IntPtr lpInterfaceInfo)
        => 0; // processar

    public int RetryRejectedCall(IntPtr hTaskCallee, int dwTickCount, int dwRejectType)
    {
        // 2 = SERVERCALL_RETRYLATER (o PowerPoint está ocupado); mais de 30 s, desiste
        if (dwRejectType != 2 || dwTickCount >= 30000) return -1;
        return 100; // tenta de novo em 100 ms
    }

    public int MessagePending(IntPtr hTaskCallee, int dwTickCount, int dwPendingType)
        => 2; // PENDINGMSG_WAITDEFPROCESS
}
