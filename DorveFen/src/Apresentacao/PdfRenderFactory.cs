/*
 * Checks that a file looks like a PDF, then opens it with one of two renderers: Windows.Data.Pdf
 * in process, or PDFium. Abrir works out the mode from the test-features switch, an environment
 * variable and a preference file. In auto mode it looks in a JSON cache of earlier choices, keyed
 * by file identity and canvas size. When no choice is cached it returns the Windows renderer and
 * sets provar, so the caller can run Provar with the same path and size. Provar times both engines
 * on page 0, stores the winner in the cache and returns the PDFium instance only when PDFium wins.
 * WinRtPdfRender draws a page centered into a BGRA canvas or renders it as a JPEG thumbnail.
 */
using Windows.Data.Pdf;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;

namespace DorveFen.Apresentacao;

// Falha do motor PDFium.
public sealed class PdfMotorFalhou : Exception
{
    public PdfMotorFalhou(string m, Exception? inner = null) : base(m, inner) { }
}

// Qual motor renderiza o PDF.
//   windows  — Windows.Data.Pdf, em processo (padrão).
//   pdfium   — PDFium, quando a DLL está presente.
//   auto     — PROVA os dois na abertura, escolhe o mais rápido e GUARDA a escolha para a próxima vez.
public static class PdfRenderFactory
{
    /// <summary>
    /// A null path makes LerPref return null, so Modo then takes only the environment variable or
    /// falls back to windows.
    /// </summary>
    public static string? PrefPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorveFen", "pdf-motor-pref.txt");
    /// <summary>
    /// Maps each Chave string to an object with a motor field and the measured times. A null or
    /// empty path turns off both reading and writing of the cache.
    /// </summary>
    public static string? EscolhasPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorveFen", "pdf-motor.json");

    // "pdfium" pedido mas DLL ausente cai em windows.
    public static string Modo
    {
        // Order of precedence: with the test switch off the answer is windows. Otherwise
        // LH_PDF_MOTOR wins when it names one of the three modes. After that comes the preference
        // file, where only auto or pdfium count. Example: env " PDFium " becomes pdfium, and env
        // "x" with preference "auto" gives auto. The DLL check happens in Abrir, not here.
        get
        {
            // Fora dos recursos de teste, sempre `windows`.
            if (!RecursosTeste.Ligado) return "windows";
            string env = (Environment.GetEnvironmentVariable("LH_PDF_MOTOR") ?? "").Trim().ToLowerInvariant();
            if (env is "windows" or "auto" or "pdfium") return env;
            string pref = LerPref() ?? "";
            return pref is "auto" or "pdfium" ? pref : "windows";
        }
    }
    /// <summary>
    /// Any read error becomes null, so an unreadable preference acts like a missing one. The stored
    /// value is trimmed and lowercased on read.
    /// </summary>
    public static string? LerPref() { try { return PrefPath != null && File.Exists(PrefPath) ? File.ReadAllText(PrefPath).Trim().ToLowerInvariant() : null; } catch { return null; } }
    /// <summary>
    /// Creates the folder first and writes the word as given, since LerPref normalizes it on read.
    /// Unlike LerPref, IO errors are thrown to the caller.
    /// </summary>
    public static void GravarPref(string modo) { Directory.CreateDirectory(Path.GetDirectoryName(PrefPath)!); File.WriteAllText(PrefPath!, modo); }

    // Antes de QUALQUER motor: o arquivo existe, não está vazio e tem o cabeçalho %PDF-.
    public static void Validar(string path)
    {
        FileInfo fi;
        // The FileInfo constructor throws on a malformed path. That is reported as arquivoInvalido
        // with the system message.
        try { fi = new FileInfo(path); }
        catch (Exception e) { throw new ErroApresentacao("arquivoInvalido", e.Message, e); }
        if (!fi.Exists) throw new ErroApresentacao("arquivoInvalido", "arquivo não encontrado");
        // Files under 32 bytes are rejected before they are opened.
        if (fi.Length < 32) throw new ErroApresentacao("arquivoInvalido", "arquivo vazio ou cortado");
        // The signature is searched anywhere in the first 1024 bytes, not only at offset 0. Only
        // the n bytes actually read are searched, so a short file is not compared against zero
        // padding.
        var cab = new byte[1024];
        int n;
        // The sharing flags let validation open a file that another process is writing to or
        // deleting.
        using (var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            n = s.Read(cab, 0, cab.Length);
        var assinatura = System.Text.Encoding.ASCII.GetBytes("%PDF-");
        if (cab.AsSpan(0, n).IndexOf(assinatura) < 0)
            throw new ErroApresentacao("arquivoInvalido", "não é um PDF (cabeçalho %PDF- ausente)");
    }

    /// <summary>
    /// Returns an open renderer and a readable reason. provar is true only in auto mode with no
    /// usable cached choice. ErroApresentacao from PDFium (a bad file) is rethrown, while any other
    /// PDFium failure falls back to Windows.
    /// </summary>
    public static IPdfRender Abrir(string path, int w, int h, Action<string>? log, out string motivo, out bool provar)
    {
        Validar(path);
        provar = false;
        string modo = Modo;
        if (modo == "windows") { motivo = "windows (padrão)"; return new WinRtPdfRender(path); }
        // Reached only for pdfium or auto. Without the DLL, both fall back to Windows.
        if (!PdfiumRender.Disponivel) { motivo = "windows (sem pdfium.dll)"; return new WinRtPdfRender(path); }
        if (modo == "pdfium")
        {
            try { motivo = "pdfium (pedido)"; return new PdfiumRender(path); }
            catch (ErroApresentacao) { throw; }
            catch (Exception e) { log?.Invoke("pdf: PDFium indisponível (" + e.Message + "); usando o Windows.Data.Pdf"); }
            motivo = "windows (pdfium indisponível)";
            return new WinRtPdfRender(path);
        }
        // The key holds size and modification time, so editing the file or changing the canvas
        // size means probing again. An unknown cached value also leads to probing.
        string? esc = LerEscolha(Chave(path, w, h));
        // A cached pdfium choice that fails now falls back to Windows, but its cache entry is left
        // in place.
        if (esc == "pdfium") { try { motivo = "pdfium (escolha guardada)"; return new PdfiumRender(path); } catch (ErroApresentacao) { throw; } catch (Exception e) { log?.Invoke("pdf: PDFium falhou (" + e.Message + ")"); motivo = "windows (pdfium falhou)"; return new WinRtPdfRender(path); } }
        if (esc == "windows") { motivo = "windows (escolha guardada)"; return new WinRtPdfRender(path); }
        provar = true; motivo = "windows (provando os dois…)";
        return new WinRtPdfRender(path);
    }

    // Prova: renderiza a MESMA página com os dois motores e escolhe pelo tempo do segundo render.
    // Devolve o PDFium já aberto se ele ganhar; senão null. Falha de um dos motores não derruba o outro.
    public static IPdfRender? Provar(string path, int w, int h, Action<string>? log, out string motivo)
    {
        // double.MaxValue means failed or not measured. It loses every comparison and is shown as
        // "falhou" and stored as -1.
        IPdfRender? win = null, pdfium = null;
        double tw = double.MaxValue, tp = double.MaxValue;
        // Both engines draw into this one BGRA canvas of w*h*4 bytes.
        var canvas = new byte[w * h * 4];
        // A page count of zero skips timing. If Medir throws, win stays non-null and is disposed
        // below.
        try { win = new WinRtPdfRender(path); if (win.PageCount > 0) tw = Medir(win, canvas, w, h); }
        catch (Exception e) { log?.Invoke("pdf: prova, Windows.Data.Pdf falhou (" + e.Message + ")"); }
        // On failure PDFium is disposed and set to null, so it cannot win.
        try { pdfium = new PdfiumRender(path); if (pdfium.PageCount > 0) tp = Medir(pdfium, canvas, w, h); }
        catch (Exception e) { log?.Invoke("pdf: prova, PDFium falhou (" + e.Message + ")"); pdfium?.Dispose(); pdfium = null; }
        // Contagens de páginas diferentes: um dos motores é desclassificado.
        if (win != null && pdfium != null && win.PageCount != pdfium.PageCount)
        {
            log?.Invoke($"pdf: {Path.GetFileName(path)} páginas diferentes (windows {win.PageCount}, pdfium {pdfium.PageCount})");
            // The engine that reports fewer pages, with 0 counting as fewer, is disqualified.
            // Example: windows 10 and pdfium 12 sets tp to MaxValue. Windows 0 and pdfium 5 sets
            // tw to MaxValue.
            if (win.PageCount > 0 && (pdfium.PageCount <= 0 || win.PageCount < pdfium.PageCount)) tp = double.MaxValue; else if (pdfium.PageCount > 0) tw = double.MaxValue;
        }
        // This probe's Windows instance is always released; the caller keeps the one Abrir
        // returned.
        win?.Dispose();
        // Strict less-than, so a tie, or both failing, goes to windows.
        bool ganhouPdfium = pdfium != null && tp < tw;
        motivo = $"{(ganhouPdfium ? "pdfium" : "windows")} (prova: windows {Fmt(tw)} ms, pdfium {Fmt(tp)} ms)";
        log?.Invoke($"pdf: {Path.GetFileName(path)} {w}x{h} → {motivo}");
        // Guarda a escolha para a próxima abertura.
        if (tw < double.MaxValue || tp < double.MaxValue)
            try { GuardarEscolha(Chave(path, w, h), ganhouPdfium ? "pdfium" : "windows", tw, tp); } catch { }
        // null tells the caller to keep its Windows renderer.
        if (!ganhouPdfium) { pdfium?.Dispose(); return null; }
        return pdfium;
    }
    /// <summary>
    /// One decimal in invariant culture, so 12.345 becomes "12.3".
    /// </summary>
    static string Fmt(double v) => v == double.MaxValue ? "falhou" : v.ToString("F1", System.Globalization.CultureInfo.InvariantCulture);

    // Mede o segundo render da primeira página.
    static double Medir(IPdfRender r, byte[] canvas, int w, int h)
    {
        // The first render warms caches and is not timed. Exceptions go up to Provar's catch
        // blocks.
        r.RenderInto(0, canvas, w, h);   // aquece
        var sw = System.Diagnostics.Stopwatch.StartNew();
        r.RenderInto(0, canvas, w, h);
        return sw.Elapsed.TotalMilliseconds;
    }
    static string Chave(string path, int w, int h)
    {
        // Format: lowercased full path | length | last-write ticks | WxH.
        var fi = new FileInfo(path);
        return $"{fi.FullName.ToLowerInvariant()}|{fi.Length}|{fi.LastWriteTimeUtc.Ticks}|{w}x{h}";
    }
    /// <summary>
    /// Serializes reads and writes of the cache within this process only.
    /// </summary>
    static readonly object _escLock = new();
    static string? LerEscolha(string chave)
    {
        if (string.IsNullOrEmpty(EscolhasPath)) return null;
        // A missing file, malformed JSON, a missing key or a missing motor property all yield
        // null, which leads to probing.
        try { lock (_escLock) { if (!File.Exists(EscolhasPath)) return null; var d = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, System.Text.Json.JsonElement>>(File.ReadAllText(EscolhasPath)); return d != null && d.TryGetValue(chave, out var v) && v.TryGetProperty("motor", out var m) ? m.GetString() : null; } }
        catch { return null; }
    }
    static void GuardarEscolha(string chave, string motor, double tw, double tp)
    {
        if (string.IsNullOrEmpty(EscolhasPath)) return;
        try { lock (_escLock) {
            var d = new Dictionary<string, object?>();
            // Existing entries are copied as JsonElement. An unreadable file is dropped and
            // replaced by a file holding just the new entry.
            if (File.Exists(EscolhasPath)) { try { foreach (var kv in System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, System.Text.Json.JsonElement>>(File.ReadAllText(EscolhasPath))!) d[kv.Key] = kv.Value; } catch { } }
            // Times are rounded to 0.1 ms, a failed engine is stored as -1, and em holds the UTC
            // time of the probe.
            d[chave] = new { motor, windowsMs = tw == double.MaxValue ? -1 : Math.Round(tw, 1), pdfiumMs = tp == double.MaxValue ? -1 : Math.Round(tp, 1), em = DateTime.UtcNow };
            while (d.Count > 300) d.Remove(d.Keys.First());   // não deixa crescer sem limite
            Directory.CreateDirectory(Path.GetDirectoryName(EscolhasPath)!);
            // Writes to .tmp and moves it over the cache, so the file is replaced whole rather
            // than rewritten in place.
            var tmp = EscolhasPath + ".tmp"; File.WriteAllText(tmp, System.Text.Json.JsonSerializer.Serialize(d)); File.Move(tmp, EscolhasPath, true);
        } } catch { }
    }
}

/// <summary>
/// Each WinRT async call is waited on synchronously, so every method blocks the calling thread
/// until rendering ends.
/// </summary>
public sealed class WinRtPdfRender : IPdfRender
{
    // O documento é carregado uma vez e fica aberto; cada render só pega a página.
    readonly PdfDocument _doc;
    public string Nome => "windows";
    public int PageCount { get; }
    /// <summary>
    /// A load error with that HResult, or whose message mentions password or senha, becomes a
    /// "senha" error carrying the file name. Any other error becomes arquivoInvalido.
    /// </summary>
    public WinRtPdfRender(string path)
    {
        try
        {
            var f = StorageFile.GetFileFromPathAsync(path).AsTask().GetAwaiter().GetResult();
            _doc = PdfDocument.LoadFromFileAsync(f).AsTask().GetAwaiter().GetResult();
        }
        catch (Exception e) when (e.HResult == unchecked((int)0x8007052B)
            || e.Message.Contains("password", StringComparison.OrdinalIgnoreCase)
            || e.Message.Contains("senha", StringComparison.OrdinalIgnoreCase))
        {
            throw new ErroApresentacao("senha", Path.GetFileName(path), e);
        }
        catch (Exception e) { throw new ErroApresentacao("arquivoInvalido", e.Message, e); }
        PageCount = (int)_doc.PageCount;
    }
    public void RenderInto(int index, byte[] canvas, int w, int h)
    {
        using var page = _doc.GetPage((uint)index);
        // Fits the page inside the canvas and keeps its aspect ratio. Example: a 612x792 page into
        // 1000x1000 gives scale 1.2626, so dw=773 and dh=1000.
        double scale = Math.Min((double)w / page.Size.Width, (double)h / page.Size.Height);
        uint dw = (uint)Math.Max(1, Math.Round(page.Size.Width * scale));
        uint dh = (uint)Math.Max(1, Math.Round(page.Size.Height * scale));
        using var stream = new InMemoryRandomAccessStream();
        // Renders a BMP into memory, which is then decoded to raw premultiplied BGRA.
        page.RenderToStreamAsync(stream, new PdfPageRenderOptions { DestinationWidth = dw, DestinationHeight = dh, BitmapEncoderId = BitmapEncoder.BmpEncoderId }).AsTask().GetAwaiter().GetResult();
        BitmapDecoder dec = BitmapDecoder.CreateAsync(stream).AsTask().GetAwaiter().GetResult();
        byte[] bgra = dec.GetPixelDataAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, new BitmapTransform(), ExifOrientationMode.IgnoreExifOrientation, ColorManagementMode.DoNotColorManage).AsTask().GetAwaiter().GetResult().DetachPixelData();
        // Copying uses the size the decoder reports, not dw and dh.
        int rw = (int)dec.PixelWidth, rh = (int)dec.PixelHeight;
        // Zeroing leaves transparent black bars around the page.
        Array.Clear(canvas, 0, w * h * 4);
        // Centers the image. In the example above, left=(1000-773)/2=113 and top=0.
        int left = (w - rw) / 2, top = (h - rh) / 2;
        for (int row = 0; row < rh; row++)
        {
            int cy = row + top;
            // Rows that fall outside the canvas are skipped.
            if (cy < 0 || cy >= h) continue;
            int n = Math.Min(rw, w - Math.Max(left, 0));
            System.Buffer.BlockCopy(bgra, row * rw * 4, canvas, (cy * w + Math.Max(left, 0)) * 4, n * 4);
        }
    }
    public byte[] ThumbJpeg(int index, int width)
    {
        // miniatura JPEG na largura pedida
        using var page = _doc.GetPage((uint)index);
        uint dw = (uint)width;
        // Height follows the page aspect: width 200 for 612x792 gives 258.8, rounded to 259. The
        // Max(1, …) guards a zero page width.
        uint dh = (uint)Math.Max(1, Math.Round(width * page.Size.Height / Math.Max(1, page.Size.Width)));
        using var stream = new InMemoryRandomAccessStream();
        page.RenderToStreamAsync(stream, new PdfPageRenderOptions { DestinationWidth = dw, DestinationHeight = dh, BitmapEncoderId = BitmapEncoder.JpegEncoderId }).AsTask().GetAwaiter().GetResult();
        // The encoded JPEG bytes are copied out of the memory stream whole.
        var data = new byte[stream.Size];
        using var reader = new DataReader(stream.GetInputStreamAt(0));
        reader.LoadAsync((uint)stream.Size).AsTask().GetAwaiter().GetResult();
        reader.ReadBytes(data);
        return data;
    }
    public void Dispose() { }
}
