using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading;
using Vortice.Direct3D11;

namespace DorveFen.Apresentacao;

/// <summary>
/// Fonte PDF da apresentação: o motor escolhido (PDFium em processo separado ou Windows.Data.Pdf)
/// desenha a página num quadro RGBA que sobe para a textura compartilhada. Se o PDFium falhar,
/// segue com o Windows.Data.Pdf.
/// </summary>
public sealed class PdfSource
{
    readonly Gpu _gpu;
    readonly SpoutSender _spout;
    IPdfRender? _doc;
    public string Path = "";
    public int Page;
    int _w, _h, _total;
    public int Total => _total;
    public bool BlackOn;
    public double LastRenderMs;
    string _motor = "", _escolha = "";
    public string Motor => _motor;
    /// <summary>De onde este arquivo veio, ou null.</summary>
    public string? Origem;
    /// <summary>Aviso para o painel; quando presente, vale no lugar do aviso do PDFium.</summary>
    public object? AvisoPptx;

    public PdfSource(Gpu gpu, SpoutSender spout) { _gpu = gpu; _spout = spout; }

    public void Open(string path, int w, int h)
    {
        Path = System.IO.Path.GetFullPath(path); _w = w; _h = h;
        // Raising the generation makes a proof still running for the previous file drop its
        // result.
        DescartarProva();
        _doc?.Dispose(); _doc = null; _total = 0; _motor = "";
        var doc = PdfRenderFactory.Abrir(Path, w, h, MainForm.Log, out var escolha, out var comProva);
        // A document with zero pages is rejected and disposed, so _total is positive whenever _doc
        // is set.
        if (doc.PageCount <= 0) { doc.Dispose(); throw new ErroApresentacao("arquivoInvalido", "PDF sem páginas"); }
        _doc = doc; _total = doc.PageCount; _motor = doc.Nome; _escolha = escolha;
        Page = 1; BlackOn = false;
        Show();
        // The first frame is drawn with the chosen engine before the proof starts.
        if (comProva) IniciarProva(Path, w, h);
    }

    // A prova do outro motor corre num thread de menor prioridade; o vencedor só entra no
    // próximo quadro se contar o mesmo número de páginas.

    int _geracao;                                              // (lock _provaLock)
    readonly object _provaLock = new();
    IPdfRender? _provaVencedor;
    string? _provaMotivo;
    bool _provaPronta;

    void IniciarProva(string path, int w, int h)
    {
        int g;
        // The thread keeps the generation it started with and compares it when done.
        lock (_provaLock) g = ++_geracao;
        new Thread(() =>
        {
            IPdfRender? b = null;
            string? motivo;
            // If Provar throws, b stays null and only the reason is reported.
            try { b = PdfRenderFactory.Provar(path, w, h, MainForm.Log, out motivo); }
            catch (Exception e) { motivo = "windows (prova falhou: " + e.Message + ")"; }
            lock (_provaLock)
            {
                if (g != _geracao)                              // outro arquivo na frente: abandonar
                {
                    if (b != null) b.Dispose();
                    return;
                }
                // The result is applied by the next Show or KeepAlive on the calling thread, not
                // here.
                _provaVencedor = b; _provaMotivo = motivo; _provaPronta = true;
            }
        })
        { IsBackground = true, Name = "DorveFen PDF prova", Priority = ThreadPriority.BelowNormal }.Start();
    }

    void DescartarProva()
    {
        lock (_provaLock)
        {
            _geracao++;
            _provaVencedor?.Dispose();
            _provaVencedor = null;
            _provaPronta = false;
        }
    }

    void AplicarProva()
    {
        IPdfRender? vencedor;
        string? motivo;
        lock (_provaLock)
        {
            // The result is taken under the lock and disposed outside it.
            if (!_provaPronta) return;
            vencedor = _provaVencedor; motivo = _provaMotivo;
            _provaVencedor = null; _provaPronta = false;
        }
        // The reason is updated even when no winner is returned.
        _escolha = motivo!;               // o Status fala o que venceu
        if (vencedor == null) return;
        // A winner with a different page count is dropped, so Page stays within Total.
        if (vencedor.PageCount != _total) { vencedor.Dispose(); return; }
        var antigo = _doc;
        _doc = vencedor;
        _motor = vencedor.Nome;
        // The new engine is already in place. An error while disposing the old one is ignored.
        try { antigo?.Dispose(); } catch { }
    }

    void VoltarParaWindows(Exception e)
    {
        MainForm.Log($"pdf: motor PDFium falhou em {System.IO.Path.GetFileName(Path)} ({e.Message}); seguindo com o Windows.Data.Pdf");
        try { _doc?.Dispose(); } catch { }
        _doc = new WinRtPdfRender(Path);
        _total = _doc.PageCount;
        _motor = _doc.Nome;
        _escolha = "windows (pdfium falhou)";
    }

    public void Goto(int n)
    {
        if (_doc == null) return;
        Page = Math.Clamp(n, 1, Total);
        BlackOn = false;
        Show();
    }
    public void Next() => Goto(Page + 1);
    public void Prev() => Goto(Page - 1);
    public void Black() { BlackOn = !BlackOn; Show(); }

    /// <summary>Renderiza a página atual (ou preto) e sobe para a textura compartilhada.</summary>
    public void Show()
    {
        AplicarProva();                                  // a prova já terminou? este quadro já é do vencedor
        var sw = Stopwatch.StartNew();
        var canvas = new byte[_w * _h * 4];
        for (int i = 3; i < canvas.Length; i += 4) canvas[i] = 255;
        if (!BlackOn)
        {
            try { _doc!.RenderInto(Page - 1, canvas, _w, _h); }
            catch (PdfMotorFalhou e) { VoltarParaWindows(e); _doc!.RenderInto(Page - 1, canvas, _w, _h); }
            // Alpha is forced again because the engine may write values below 255.
            for (int i = 3; i < canvas.Length; i += 4) canvas[i] = 255;   // quadro sempre opaco
        }
        Upload(canvas);
        LastRenderMs = sw.Elapsed.TotalMilliseconds;
    }

    unsafe void Upload(byte[] canvas)
    {
        // The GPU lock serializes use of the device context across threads.
        lock (_gpu.Lock)
        {
            _spout.EnsureSize(_w, _h);
            _spout.Write(tex =>
            {
                fixed (byte* p = canvas)
                    _gpu.Ctx.UpdateSubresource(tex, 0, null, (IntPtr)p, (uint)(_w * 4), 0);   // RowPitch explícito
                // Flush submits the queued copy to the GPU immediately.
                _gpu.Ctx.Flush();
            });
        }
    }

    /// <summary>Reenvia a textura atual sem redesenhar, para manter o compartilhamento vivo.</summary>
    public void KeepAlive()
    {
        if (_doc == null) return;
        // A winner is swapped in here, but the frame stays from the old engine until the next
        // Show.
        AplicarProva();
        lock (_gpu.Lock)
        {
            // The empty callback republishes the current texture unchanged.
            _spout.Write(_ => { });
        }
    }

    public object Status() => new { open = _doc != null, kind = "pdf", path = Path, slide = Page, total = Total,
                                    state = BlackOn ? "black" : "running", w = _w, h = _h, renderMs = Math.Round(LastRenderMs, 1),
                                    motor = _motor, motorEscolha = _escolha, origem = Origem, avisoPdf = AvisoPdf() };

    /// <summary>Aviso para o painel: o AvisoPptx, se houver; senão, no modo diferente de windows,
    /// o PDFium ausente ou com pacote inválido.</summary>
    object? AvisoPdf()
    {
        if (AvisoPptx != null) return AvisoPptx;
        if (PdfRenderFactory.Modo == "windows") return null;
        var (estado, pasta) = PdfiumPacote.Estado();
        // "sha" maps to pdfiumSha. Any other non-ok state maps to pdfiumAusente.
        if (estado != "ok") return new { codigo = estado == "sha" ? "pdfiumSha" : "pdfiumAusente", botao = "baixarPdfium" };
        return null;
    }

    public void Close()
    {
        DescartarProva();
        _doc?.Dispose(); _doc = null; _total = 0; _motor = ""; Path = ""; Origem = null; AvisoPptx = null;
    }

    /// <summary>Miniatura JPEG da página N.</summary>
    public byte[] Thumb(int n, int width)
    {
        // n is 1-based. The engines take a 0-based index.
        try { return _doc!.ThumbJpeg(n - 1, width); }
        catch (PdfMotorFalhou e) { VoltarParaWindows(e); return _doc!.ThumbJpeg(n - 1, width); }
    }

    /// <summary>Preferências: qual motor de PDF abre e o estado do PDFium.</summary>
    public static object RotaPref(string method, JsonElement d)
    {
        // The download action is handled before mode validation, so it needs no mode.
        if (method == "POST" && d.ValueKind == JsonValueKind.Object
                && d.TryGetProperty("acao", out var ac) && ac.GetString() == "baixar")
        {
            var t = PdfiumPacote.BaixarAgora();
            MainForm.Log("preferências: baixar o motor de PDF");
            return new { ok = true, baixando = t.Estado() };
        }
        if (method == "POST")
        {
            var modo = d.ValueKind == JsonValueKind.Object && d.TryGetProperty("modo", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString() : null;
            // Only windows, auto and pdfium are accepted. The saved preference applies from the
            // next PDF opened.
            if (!(modo == "windows" || modo == "auto" || modo == "pdfium"))
                return new { ok = false, erro = "Falta {modo}: windows, auto ou pdfium." };
            try { PdfRenderFactory.GravarPref(modo); }
            catch (Exception e) { return new { ok = false, erro = "Não consegui guardar a preferência: " + e.Message }; }
            MainForm.Log("preferências: motor de PDF " + modo + " (vale para o próximo PDF aberto)");
        }
        // A non-empty LH_PDF_MOTOR is reported as the source that forces the mode, so modo can
        // differ from pref.
        var env = Environment.GetEnvironmentVariable("LH_PDF_MOTOR");
        var (estado, pasta) = PdfiumPacote.Estado();
        // A missing saved preference is reported as "windows".
        return new { ok = true, modo = PdfRenderFactory.Modo, pref = PdfRenderFactory.LerPref() ?? "windows",
                     forcadoPor = string.IsNullOrEmpty(env) ? null : "LH_PDF_MOTOR", pdfium = estado == "ok",
                     pdfiumEstado = estado, pdfiumPasta = pasta,
                     baixando = Baixar.Status("pdfium")?.Estado() };
    }
}
