/*
 * Runs PDFium in a separate worker process, started with redirected stdin and stdout, and talks to
 * it with a binary protocol. Each request is an int command code followed by its arguments: 1
 * opens a file, 2 renders a page, 3 renders a thumbnail, 9 asks the worker to exit. Each reply
 * starts with an int status, where 0 means success and anything else is followed by a message
 * string. Pixels come back through a named memory-mapped file rather than the pipe. Every read
 * passes through Esperar, which kills the worker on a crash or timeout and raises PdfMotorFalhou.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Threading.Tasks;

namespace DorveFen.Apresentacao;

/// <summary>
/// Renderiza com o PDFium num PROCESSO À PARTE (o worker): a página volta em RGBA por memória
/// compartilhada. Se o worker cair, o DORVEFEN segue.
/// </summary>
public sealed class PdfiumRender : IPdfRender
{
    /// <summary>Exe a abrir no modo worker. Por omissão, o próprio executável.</summary>
    public static string WorkerExe = Environment.ProcessPath!;
    /// <summary>Argumentos do worker: "--pdf-worker" no exe principal.</summary>
    public static string WorkerArgs = "--pdf-worker";

    /// <summary>Tempo para abrir/contar páginas.</summary>
    public static int TempoAbrirMs = 15000;
    /// <summary>
    /// Time limit for reading the status of each page render or thumbnail request.
    /// </summary>
    public static int TempoDesenhoMs = 10000;

    Process? _p;
    BinaryWriter? _out;
    BinaryReader? _in;
    MemoryMappedFile? _mapa;
    MemoryMappedViewAccessor? _vista;
    string? _nomeMapa;
    long _cap;
    /// <summary>
    /// Set once the worker is killed or disposed. After that, every Esperar call throws
    /// PdfMotorFalhou at once, so this instance cannot be used again.
    /// </summary>
    bool _morto;

    /// <summary>O motor PDFium está pronto neste computador?</summary>
    public static bool Disponivel => PdfiumPacote.Estado().Item1 == "ok";

    public string Nome => "pdfium";
    public int PageCount { get; }
    /// <summary>PID do worker.</summary>
    public int Pid => _p?.Id ?? 0;

    public PdfiumRender(string path)
    {
        var psi = new ProcessStartInfo(WorkerExe, WorkerArgs)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardInput = true, RedirectStandardOutput = true,
            RedirectStandardError = false,
        };
        // Pasta da DLL do PDFium para o worker.
        psi.Environment["LH_PDFIUM_DIR"] = PdfiumPacote.Estado().Item2 ?? PdfiumWorker.PastaDll();
        // If no process starts, this throws before any streams are wired up.
        _p = Process.Start(psi) ?? throw new PdfMotorFalhou("worker não iniciou");
        _out = new BinaryWriter(_p.StandardInput.BaseStream);
        _in = new BinaryReader(_p.StandardOutput.BaseStream);
        try
        {
            // Primeiro o worker diz que subiu; depois a abertura: páginas ou motivo.
            if (Esperar(() => _in.ReadInt32(), TempoAbrirMs) != 0)
                throw new PdfMotorFalhou("worker: " + Esperar(() => _in.ReadString(), 2000));
            // Command 1 carries the path, and the reply status comes next.
            _out.Write(1); _out.Write(path); _out.Flush();
            if (Esperar(() => _in.ReadInt32(), TempoAbrirMs) != 0)
            {
                string msg = Esperar(() => _in.ReadString(), 2000);
                // The reply text "pdfium:4" or an /Encrypt marker in the file turns the failure
                // into the "senha" error carrying the file name. Any other failure becomes
                // "arquivoInvalido".
                if (msg == "pdfium:4" || TemCriptografia(path)) throw new ErroApresentacao("senha", Path.GetFileName(path));
                throw new ErroApresentacao("arquivoInvalido", "PDFium: " + msg);
            }
            // The page count is only sent after a 0 status to the open command.
            PageCount = Esperar(() => _in.ReadInt32(), 2000);
        }
        catch { Dispose(); throw; }
    }

    /// <summary>PDF com criptografia: o arquivo cita /Encrypt no primeiro ou no último MB.</summary>
    static bool TemCriptografia(string path)
    {
        try
        {
            using var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            var marca = System.Text.Encoding.ASCII.GetBytes("/Encrypt");
            // Reads up to 1,048,576 bytes from the start. For a 3 MB file, the last 1,048,576
            // bytes are scanned too. A 500 KB file is read only once.
            var ini = new byte[(int)Math.Min(f.Length, 1048576)]; f.Read(ini, 0, ini.Length);
            if (ini.AsSpan().IndexOf(marca) >= 0) return true;
            if (f.Length > ini.Length) { f.Seek(-ini.Length, SeekOrigin.End); f.Read(ini, 0, ini.Length); return ini.AsSpan().IndexOf(marca) >= 0; }
        }
        catch { }
        // Any I/O error while reading ends up here as "not encrypted".
        return false;
    }

    /// <summary>Lê do worker com teto de tempo: se ele cair ou não responder, é morto.</summary>
    T Esperar<T>(Func<T> ler, int ms)
    {
        if (_morto) throw new PdfMotorFalhou("worker parado");
        // The blocking pipe read runs on a pool task so that the caller can give up on it after ms
        // milliseconds.
        var t = Task.Run(ler);
        bool ok;
        try { ok = t.Wait(ms); }
        catch (AggregateException e)
        {
            Matar();
            throw new PdfMotorFalhou("worker caiu (código " + Saida() + ")", e.InnerException);
        }
        if (!ok) { Matar(); throw new PdfMotorFalhou($"worker não respondeu em {ms} ms"); }
        return t.Result;
    }

    string Saida()
    {
        // Reports the exit code in hex, or "?" if the worker has not exited within 500 ms.
        try { return _p!.WaitForExit(500) ? "0x" + _p.ExitCode.ToString("X") : "?"; }
        catch { return "?"; }
    }

    void Matar()
    {
        _morto = true;
        try { if (_p != null && !_p.HasExited) _p.Kill(); } catch { }
    }

    void GarantirMapa(long bytes)
    {
        // The mapping is reused while it is big enough, so it only ever grows.
        if (_vista != null && _cap >= bytes) return;
        _vista?.Dispose(); _mapa?.Dispose();
        // 1920×1080×4 = 8,294,400, so a 1080p frame fits in the minimum. Larger requests get
        // exactly their byte count.
        _cap = Math.Max(bytes, 8294400L);                 // mínimo: uma página 4K
        // A new unique name is made for each mapping. The name is sent with every command so the
        // worker opens the current one.
        _nomeMapa = "DorveFenPdf_" + Environment.ProcessId + "_" + Guid.NewGuid().ToString("N");
        _mapa = MemoryMappedFile.CreateNew(_nomeMapa, _cap);
        _vista = _mapa.CreateViewAccessor();
    }

    public void RenderInto(int index, byte[] canvas, int w, int h)
    {
        GarantirMapa((long)w * h * 4);
        try
        {
            // Command 2 layout: page index, width, height, map name and map capacity.
            _out!.Write(2); _out.Write(index); _out.Write(w); _out.Write(h);
            _out.Write(_nomeMapa!); _out.Write(_cap); _out.Flush();
        }
        catch (Exception e) { Matar(); throw new PdfMotorFalhou("worker caiu (código " + Saida() + ")", e); }
        var r = Esperar(() => _in!.ReadInt32(), TempoDesenhoMs);
        if (r != 0) throw new ErroApresentacao("arquivoInvalido", $"PDFium página {index + 1}: " + Esperar(() => _in!.ReadString(), 2000));
        // Copies w×h×4 bytes from offset 0. The canvas must be at least that long.
        _vista!.ReadArray(0, canvas, 0, w * h * 4);
    }

    /// <summary>Miniatura JPEG: o worker renderiza na largura pedida e devolve a altura.</summary>
    public byte[] ThumbJpeg(int index, int width)
    {
        // Reserves room for up to 16384 rows at the requested width. For example, width 320 needs
        // 320×16384×4 = 20,971,520 bytes.
        GarantirMapa(width * 16384L * 4);
        try
        {
            _out!.Write(3); _out.Write(index); _out.Write(width);
            _out.Write(_nomeMapa!); _out.Write(_cap); _out.Flush();
        }
        catch (Exception e) { Matar(); throw new PdfMotorFalhou("worker caiu", e); }
        if (Esperar(() => _in!.ReadInt32(), TempoDesenhoMs) != 0)
            throw new ErroApresentacao("arquivoInvalido", $"PDFium miniatura {index + 1}: " + Esperar(() => _in!.ReadString(), 2000));
        // The height is chosen by the worker and only arrives after a 0 status.
        int h = Esperar(() => _in!.ReadInt32(), 2000);
        var rgba = new byte[width * h * 4];
        _vista!.ReadArray(0, rgba, 0, rgba.Length);
        using var bmp = new System.Drawing.Bitmap(width, h, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
        var bd = bmp.LockBits(new System.Drawing.Rectangle(0, 0, width, h), System.Drawing.Imaging.ImageLockMode.WriteOnly, bmp.PixelFormat);
        // Copies one row at a time because the bitmap Stride can differ from width×4.
        for (int r = 0; r < h; r++) System.Runtime.InteropServices.Marshal.Copy(rgba, r * width * 4, bd.Scan0 + r * bd.Stride, width * 4);
        bmp.UnlockBits(bd);
        using var ms = new MemoryStream();
        bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
        return ms.ToArray();
    }

    public void Dispose()
    {
        if (_p != null)
        {
            // Sends command 9 for an orderly exit, but only if the worker is still believed alive.
            try { if (!_morto && !_p.HasExited) { _out!.Write(9); _out.Flush(); } } catch { }
            // Gives the worker one second to exit, then kills it.
            try { if (!_p.WaitForExit(1000)) _p.Kill(); } catch { }
            try { _p.Dispose(); } catch { }
            _p = null;
        }
        // Marks the instance dead so that later render or thumbnail calls fail fast.
        _morto = true;
        _vista?.Dispose(); _mapa?.Dispose();
        _vista = null; _mapa = null;
    }
}
