/*
 * Child process for PDFium rendering. Run loads pdfium.dll from a configurable folder, writes a
 * ready status and then serves binary commands from standard input until SAIR or end of input.
 * ABRIR keeps one document open across commands in the static fields, and PDFium pulls bytes
 * through the GetBlock callback from the shared FileStream. RENDER draws a page straight into a
 * named memory-mapped file opened by name, so only status codes and sizes go over the pipe. Each
 * answered command writes a status int and then either its data or a message, and output is
 * flushed after each command.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.IO.MemoryMappedFiles;

namespace DorveFen.Apresentacao;

// TAREFA 48 — processo FILHO de renderização: o PDFium roda aqui, fora do programa principal.
//
// Protocolo (binário, BinaryReader/BinaryWriter na entrada e na saída padrão):
//   ao iniciar: 0 (pronto) ou 4 + mensagem
//   1 ABRIR   caminho                               → 0 + páginas | status + mensagem
//   2 RENDER  índice, largura, altura, mmf, tamanho → 0           | status + mensagem
//   3 RENDER  índice, largura, mmf, tamanho         → 0 + altura  | status + mensagem
//   9 SAIR
// Status: 1 abrir falhou, 2 página falhou, 3 argumento/comando inválido, 4 exceção.
// O documento fica aberto entre comandos (FPDF_LoadCustomDocument + leitura por streaming
// do arquivo) e o pixel sai direto no mmap do pai.
[SupportedOSPlatform("windows")]
public static class PdfiumWorker
{
    /// <summary>
    /// Run's DllImport resolver matches this name and loads it from PastaDll instead of the default
    /// search.
    /// </summary>
    const string Dll = "pdfium.dll";

    /// <summary>
    /// BGRx uses 4 bytes per pixel with no alpha, which matches the w*4 stride used below.
    /// FPDF_ANNOT makes PDFium draw annotations as well.
    /// </summary>
    const int FPDFBitmap_BGRx = 3, FPDF_ANNOT = 0x01;

    [DllImport(Dll)] static extern void FPDF_InitLibrary();
    /// <summary>
    /// Field order follows PDFium's FPDF_FILEACCESS: file length, callback pointer, and the opaque
    /// parameter passed back to the callback.
    /// </summary>
    struct FileAccess { public uint FileLen; public IntPtr GetBlock; public IntPtr Param; }
    // cdecl explícito, como o PDFium chama o GetBlock.
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate int GetBlockFn(IntPtr param, uint position, IntPtr buf, uint size);
    [DllImport(Dll)] static extern IntPtr FPDF_LoadCustomDocument(ref FileAccess access, IntPtr password);
    [DllImport(Dll)] static extern void FPDF_CloseDocument(IntPtr doc);
    [DllImport(Dll)] static extern int FPDF_GetPageCount(IntPtr doc);
    [DllImport(Dll)] static extern uint FPDF_GetLastError();
    [DllImport(Dll)] static extern IntPtr FPDF_LoadPage(IntPtr doc, int index);
    [DllImport(Dll)] static extern void FPDF_ClosePage(IntPtr page);
    [DllImport(Dll)] static extern float FPDF_GetPageWidthF(IntPtr page);
    [DllImport(Dll)] static extern float FPDF_GetPageHeightF(IntPtr page);
    [DllImport(Dll)] static extern IntPtr FPDFBitmap_CreateEx(int w, int h, int format, IntPtr first, int stride);
    [DllImport(Dll)] static extern void FPDFBitmap_Destroy(IntPtr bmp);
    [DllImport(Dll)] static extern int FPDFBitmap_FillRect(IntPtr bmp, int l, int t, int w, int h, uint argb);
    [DllImport(Dll)] static extern void FPDF_RenderPageBitmap(IntPtr bmp, IntPtr page, int x, int y, int w, int h, int rotate, int flags);

    /// <summary>
    /// Used only by SemEcoQoS.
    /// </summary>
    [DllImport("kernel32.dll")] static extern bool SetProcessInformation(IntPtr h, int cls, ref PowerThrottling info, int size);
    [DllImport("kernel32.dll")] static extern IntPtr GetCurrentProcess();
    struct PowerThrottling { public uint Version, ControlMask, StateMask; }

    // — — — documento entre comandos
    static FileStream? _fs;
    /// <summary>
    /// A 64 KiB staging buffer reused by GetBlock; larger requests are filled in chunks.
    /// </summary>
    static byte[] _tmp = new byte[64 * 1024];
    /// <summary>
    /// Reassigned on each ABRIR and left referenced, so the GC keeps the delegate while PDFium
    /// still holds its pointer.
    /// </summary>
    static GetBlockFn? _getBlock;       // fixo: o PDFium guarda o ponteiro
    static FileAccess _acc;
    /// <summary>
    /// IntPtr.Zero means no document is open, and RENDER answers status 3 in that case. _pages
    /// holds the page count used to check each RENDER index.
    /// </summary>
    static IntPtr _doc;
    static int _pages;

    /// <summary>
    /// Returns 1 only after filling exactly size bytes from position, and 0 on any failure.
    /// Example: a 1000-byte file with position 900 and size 200 ends at 1100, past the end, so it
    /// returns 0 without reading.
    /// </summary>
    static int GetBlock(IntPtr param, uint position, IntPtr buf, uint size)
    {
        try
        {
            if ((long)position + size > _fs!.Length) return 0;
            _fs!.Position = position;
            uint got = 0;
            while (got < size)
            {
                int n = _fs.Read(_tmp, 0, (int)Math.Min(_tmp.Length, size - got));
                if (n <= 0) return 0;
                // buf + got moves the native destination forward by the bytes already copied.
                Marshal.Copy(_tmp, 0, buf + (int)got, n);
                got += (uint)n;
            }
            return 1;
        }
        catch { return 0; }
    }

    // onde estão as DLLs do pdfium
    public static string PastaDll()
    {
        // LH_PDFIUM_DIR overrides the default pdfium subfolder of the application directory.
        string? env = Environment.GetEnvironmentVariable("LH_PDFIUM_DIR");
        if (!string.IsNullOrEmpty(env)) return env;
        return Path.Combine(AppContext.BaseDirectory, "pdfium");
    }

    public static int Run()
    {
        string pasta = PastaDll();
        // For any other name the resolver returns IntPtr.Zero, which falls back to normal
        // resolution. A missing DLL throws on the first call, FPDF_InitLibrary.
        NativeLibrary.SetDllImportResolver(typeof(PdfiumWorker).Assembly,
            (name, asm, p) => name == Dll ? NativeLibrary.Load(Path.Combine(pasta, Dll)) : IntPtr.Zero);

        // Throttling is turned off unless LH_PDF_ECOQOS is exactly "1".
        if (Environment.GetEnvironmentVariable("LH_PDF_ECOQOS") != "1") SemEcoQoS();

        var input = new BinaryReader(Console.OpenStandardInput());
        var output = new BinaryWriter(Console.OpenStandardOutput());

        try { FPDF_InitLibrary(); }
        catch (Exception e) { output.Write(4); output.Write("init: " + e.Message); output.Flush(); return 2; }
        output.Write(0); output.Flush();

        // The view stays mapped across commands and is replaced only when a different name
        // arrives.
        MemoryMappedFile? mmf = null;
        MemoryMappedViewAccessor? acc = null;
        string? mmfName = null;

        while (true)
        {
            int cmd;
            // End of stream or any read error ends the process with code 0.
            try { cmd = input.ReadInt32(); } catch { return 0; }   // o pai fechou a entrada: sair

            try
            {
                if (cmd == 1)            // ABRIR
                {
                    string path = input.ReadString();
                    // The previous document and stream are closed first, so only one document is
                    // open at a time.
                    if (_doc != IntPtr.Zero) { FPDF_CloseDocument(_doc); _doc = IntPtr.Zero; }
                    _fs?.Dispose();
                    _fs = new FileStream(path, FileMode.Open, System.IO.FileAccess.Read,
                        FileShare.ReadWrite | FileShare.Delete, 64 * 1024);
                    // FileLen do FPDF_FILEACCESS é de 32 bits: acima de ~4 GB não cabe
                    if (_fs.Length > uint.MaxValue)
                    {
                        // Nothing is loaded and _doc is already zero, so later RENDER calls answer
                        // status 3.
                        output.Write(1); output.Write("grande");
                    }
                    else
                    {
                        _getBlock = GetBlock;                  // mantém o delegate vivo
                        // Param is not used, because GetBlock reads the static _fs.
                        _acc = new FileAccess { FileLen = (uint)_fs.Length, GetBlock = Marshal.GetFunctionPointerForDelegate(_getBlock), Param = IntPtr.Zero };
                        _doc = FPDF_LoadCustomDocument(ref _acc, IntPtr.Zero);
                        if (_doc == IntPtr.Zero)
                        {
                            // Sends back PDFium's numeric error code.
                            output.Write(1); output.Write("pdfium:" + FPDF_GetLastError());
                        }
                        else
                        {
                            _pages = FPDF_GetPageCount(_doc);
                            output.Write(0); output.Write(_pages);
                        }
                    }
                }
                else if (cmd == 2 || cmd == 3)  // RENDER: 3 ajusta a altura, 2 usa a altura dada
                {
                    int index = input.ReadInt32();
                    int width = input.ReadInt32();
                    // The field order differs by command. Command 2 reads index, width, height,
                    // name and length, while command 3 has no height field.
                    int canvasH = cmd == 2 ? input.ReadInt32() : 0;
                    string name = input.ReadString();
                    long viewLen = input.ReadInt64();

                    // With LH_PDF_WORKER_TRAVAR=1 the worker blocks forever here, after reading
                    // the request and before answering.
                    if (TravarAntes) Thread.Sleep(System.Threading.Timeout.Infinite);

                    // Width and a given height must be 1..16384, and the index must be within the
                    // last opened document. All fields are already read, so the stream stays in
                    // step with the parent even on rejection.
                    if (_doc == IntPtr.Zero || index < 0 || index >= _pages
                        || width <= 0 || width > 16384
                        || (cmd == 2 && (canvasH <= 0 || canvasH > 16384)))
                    { output.Write(3); output.Write("argumento"); }
                    else
                    {
                        // OpenExisting throws if no mapping has that name. The outer catch turns
                        // that into status 4.
                        if (name != mmfName)                      // o pai pode reusar o canvas
                        {
                            acc?.Dispose(); mmf?.Dispose();
                            mmf = MemoryMappedFile.OpenExisting(name);
                            acc = mmf.CreateViewAccessor();
                            mmfName = name;
                        }

                        IntPtr page = FPDF_LoadPage(_doc, index);
                        if (page == IntPtr.Zero) { output.Write(2); output.Write("pagina:" + FPDF_GetLastError()); }
                        else
                        {
                            try
                            {
                                double pw = FPDF_GetPageWidthF(page), ph = FPDF_GetPageHeightF(page);
                                // !(x > 0) rejects zero, negative and NaN sizes; infinities are
                                // checked separately.
                                if (!(pw > 0) || !(ph > 0) || double.IsInfinity(pw) || double.IsInfinity(ph))
                                { output.Write(2); output.Write("tamanho"); }
                                else
                                {
                                    int w = width;
                                    // For command 3 the height comes from the page aspect: width
                                    // 800 for 612x792 gives 1035.29, rounded to 1035, then clamped
                                    // to 1..16384.
                                    int h = cmd == 3 ? (int)Math.Clamp(Math.Round(w * ph / pw), 1, 16384) : canvasH;

                                    // long math avoids int overflow. The view must hold w*h*4
                                    // bytes, for example 800x1035 needs 3,312,000.
                                    if ((long)w * h * 4 > viewLen) { output.Write(3); output.Write("mapa pequeno"); }
                                    else
                                    {
                                        // Command 3 fits exactly, while command 2 may letterbox.
                                        // Example: w=h=1000 with a 612x792 page gives pgW=773 and
                                        // left=113.
                                        double scale = Math.Min(w / pw, h / ph);
                                        int pgW = Math.Max(1, (int)Math.Round(pw * scale));
                                        int pgH = Math.Max(1, (int)Math.Round(ph * scale));
                                        int left = (w - pgW) / 2, top = (h - pgH) / 2;
                                        bool desenhou = false;

                                        unsafe
                                        {
                                            byte* mappedFramePtr = null;
                                            // PointerOffset is added to reach the start of the
                                            // view from the pointer the handle gives.
                                            acc!.SafeMemoryMappedViewHandle.AcquirePointer(ref mappedFramePtr);
                                            try
                                            {
                                                mappedFramePtr += acc.PointerOffset;
                                                // PDFium writes straight into shared memory with
                                                // stride w*4, so the worker copies no pixels.
                                                IntPtr bmp = FPDFBitmap_CreateEx(w, h, FPDFBitmap_BGRx, (IntPtr)mappedFramePtr, w * 4);
                                                if (bmp == IntPtr.Zero) { output.Write(4); output.Write("bitmap"); }
                                                else
                                                {
                                                    try
                                                    {
                                                        // Black background, a white page rectangle, then the
                                                        // page drawn at that offset and size. The bars stay
                                                        // black and the page gets a white background.
                                                        FPDFBitmap_FillRect(bmp, 0, 0, w, h, 0xFF000000);     // preto
                                                        FPDFBitmap_FillRect(bmp, left, top, pgW, pgH, 0xFFFFFFFF);
                                                        FPDF_RenderPageBitmap(bmp, page, left, top, pgW, pgH, 0, FPDF_ANNOT);
                                                    }
                                                    finally { FPDFBitmap_Destroy(bmp); }
                                                    // Only the bitmap wrapper is destroyed; the shared
                                                    // memory stays with the mapping.
                                                    desenhou = true;
                                                }
                                            }
                                            finally { acc.SafeMemoryMappedViewHandle.ReleasePointer(); }
                                        }
                                        if (desenhou)
                                        {
                                            output.Write(0);
                                            // The computed height tells the parent how many rows
                                            // of the map are valid.
                                            if (cmd == 3) output.Write(h);
                                        }
                                    }
                                }
                            }
                            finally { FPDF_ClosePage(page); }
                        }
                    }
                }
                else if (cmd == 9)       // SAIR
                {
                    return 0;
                }
                else { output.Write(3); output.Write("comando"); }
            }
            catch (Exception e) { output.Write(4); output.Write(e.GetType().Name + ": " + e.Message); }

            // Flushing after every command lets the parent's blocking read get the reply.
            output.Flush();
        }
    }

    // Desliga o EcoQoS (power throttling) deste processo.
    static void SemEcoQoS()
    {
        var t = new PowerThrottling { Version = 1, ControlMask = 1, StateMask = 0 };
        // With Version 1, ControlMask 1 selects execution-speed throttling and StateMask 0 turns
        // it off. Failures are ignored.
        try { SetProcessInformation(GetCurrentProcess(), 4 /*PROCESS_POWER_THROTTLING*/, ref t, Marshal.SizeOf<PowerThrottling>()); }
        catch { }
    }

    /// <summary>
    /// Read once, when the type is initialized.
    /// </summary>
    static readonly bool TravarAntes = Environment.GetEnvironmentVariable("LH_PDF_WORKER_TRAVAR") == "1";
}
