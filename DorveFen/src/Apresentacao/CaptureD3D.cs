/*
 * Gpu creates a hardware Direct3D 11 device, turns on its multithread protection and wraps it as a
 * WinRT device for Windows.Graphics.Capture. WindowCapture opens a free-threaded frame pool on one
 * top-level window. On each arriving frame it crops to the content window's client area, copies
 * that region into the Spout sender's texture, records the longest gap between frames, samples the
 * picture for blackness at most every 1.5 s and recreates the pool when the window size changes.
 * All use of the shared immediate context happens under Gpu.Lock. Interop holds the Win32 imports
 * and the raw COM vtable calls the projection does not expose.
 */
using System;
using System.Threading;
using Vortice.Direct3D;
using Vortice.Direct3D11;

namespace DorveFen.Apresentacao;

public sealed class Gpu : IDisposable
{
    public ID3D11Device Device;
    public ID3D11DeviceContext Ctx;
    public Windows.Graphics.DirectX.Direct3D11.IDirect3DDevice WinRtDevice;
    /// <summary>
    /// Taken by WindowCapture around every use of Ctx from the frame callback; other code touching
    /// Ctx is expected to take it too.
    /// </summary>
    public readonly object Lock = new();
    public string AdapterName = "";

    public Gpu()
    {
        // Asks for feature level 11.1 first, then 11.0; a negative HRESULT throws through
        // CheckError.
        D3D11.D3D11CreateDevice(null, DriverType.Hardware, DeviceCreationFlags.BgraSupport,
            new[] { FeatureLevel.Level_11_1, FeatureLevel.Level_11_0 },
            out Device, out Ctx).CheckError();
        // Multithread protection is on because the free-threaded frame pool calls back on its own
        // thread.
        using (var mt = Device.QueryInterface<ID3D11Multithread>()) mt.SetMultithreadProtected(true);
        using var dxgi = Device.QueryInterface<Vortice.DXGI.IDXGIDevice>();
        using (var ad = dxgi.GetAdapter()) AdapterName = ad.Description.Description;
        Interop.CheckHr(Interop.CreateDirect3D11DeviceFromDXGIDevice(dxgi.NativePointer, out var p));
        WinRtDevice = WinRT.MarshalInterface<Windows.Graphics.DirectX.Direct3D11.IDirect3DDevice>.FromAbi(p);
        // The raw pointer from the create call is released once the WinRT wrapper has been made
        // from it.
        System.Runtime.InteropServices.Marshal.Release(p);
    }

    /// <summary>
    /// Releases the WinRT wrapper first, then the context, then the device.
    /// </summary>
    public void Dispose()
    {
        WinRtDevice?.Dispose();
        Ctx?.Dispose();
        Device?.Dispose();
    }
}

/// <summary>
/// Captura uma janela pelo Graphics.Capture (WGC) e copia a área do topo (sem a
/// borda do Windows) para uma textura GPU por quadro.
/// </summary>
public sealed class WindowCapture : IDisposable
{
    readonly Gpu _gpu;
    readonly SpoutSender _spout;
    readonly IntPtr _topHwnd, _contentHwnd;
    Windows.Graphics.Capture.GraphicsCaptureItem _item;
    Windows.Graphics.Capture.Direct3D11CaptureFramePool _pool;
    Windows.Graphics.Capture.GraphicsCaptureSession _session;
    Windows.Graphics.SizeInt32 _lastSize;

    /// <summary>
    /// FramesArrived is incremented atomically; LastFrameTicks is a Stopwatch timestamp and stays 0
    /// until the first frame.
    /// </summary>
    public long FramesArrived, LastFrameTicks;
    public event Action<long> OnFrame;

    // o maior intervalo entre quadros da janela desde a última leitura, em ms
    // (a leitura zera). WGC não entrega quadro com tela parada.
    public double TomarGapMs() => Interlocked.Exchange(ref _gapMax, 0)
        * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
    /// <summary>
    /// _gapMax is in Stopwatch ticks; with a Frequency of 10,000,000, a gap of 2,500,000 reads as
    /// 250 ms in TomarGapMs. _lastCheck holds the timestamp of the last blackness sample.
    /// </summary>
    long _gapMax, _lastCheck;

    ID3D11Texture2D _stage;     // textura de leitura da CPU para detectar a janela "preta"
    /// <summary>
    /// Size of the current staging texture, used to decide when to reallocate it.
    /// </summary>
    int _sw, _sh;
    /// <summary>
    /// Timestamp of the first black sample in the current run of black samples, or 0 when the last
    /// sample was not black.
    /// </summary>
    public long BlackSinceTicks;

    /// <summary>
    /// Notes collected in the constructor about the cursor and border settings; failures there land
    /// here instead of being thrown.
    /// </summary>
    public string BorderInfo = "";
    public Func<(int w, int h)> OutputSize = () => (0, 0);
    // luminância máxima amostrada no quadro (0-255, -1 = ainda não mediu, ver Black)
    public double MaxLuma = -1;

    /// <summary>
    /// The pool is sized to the window with two buffers, and the handler is attached before
    /// StartCapture so no frame is missed.
    /// </summary>
    public WindowCapture(Gpu gpu, SpoutSender spout, IntPtr topHwnd, IntPtr contentHwnd)
    {
        _gpu = gpu;
        _spout = spout;
        _topHwnd = topHwnd;
        _contentHwnd = contentHwnd;
        _item = Interop.CreateItemForWindow(topHwnd);
        _lastSize = _item.Size;
        _pool = Windows.Graphics.Capture.Direct3D11CaptureFramePool.CreateFreeThreaded(
            gpu.WinRtDevice, Windows.Graphics.DirectX.DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, _lastSize);
        _pool.FrameArrived += OnFrameArrived;
        _session = _pool.CreateCaptureSession(_item);
        try { _session.IsCursorCaptureEnabled = false; }
        catch (Exception e) { BorderInfo += "cursor: " + e.Message + "; "; }
        BorderInfo += Interop.TrySetBorderRequired(_session, false);
        _session.StartCapture();
    }

    /// <summary>
    /// Runs on a pool thread; the frame is disposed when the method returns.
    /// </summary>
    void OnFrameArrived(Windows.Graphics.Capture.Direct3D11CaptureFramePool sender, object args)
    {
        using var frame = sender.TryGetNextFrame();
        if (frame == null) return;
        var t0 = System.Diagnostics.Stopwatch.GetTimestamp();
        System.Threading.Interlocked.Increment(ref FramesArrived);
        // The gap is taken before LastFrameTicks is updated, and the first frame, with no previous
        // timestamp, is skipped.
        if (LastFrameTicks != 0 && t0 - LastFrameTicks > _gapMax) _gapMax = t0 - LastFrameTicks;
        LastFrameTicks = t0;
        var content = frame.ContentSize;

        // Copiar só a área do topo (exclui a borda do Windows)
        try
        {
            Interop.GetCaptureCrop(_topHwnd, _contentHwnd, out int cx, out int cy, out int cw, out int ch);
            // Clamping keeps the copy box inside the frame: crop 8,31,1920,1080 in a 1920x1111
            // frame gives a width of 1912 and a height of 1080.
            cx = Math.Max(0, cx); cy = Math.Max(0, cy);
            cw = Math.Min(cw, content.Width - cx);
            ch = Math.Min(ch, content.Height - cy);
            // An empty or negative region skips the copy, but the size check and OnFrame below
            // still run.
            if (cw > 0 && ch > 0)
            {
                using var src = Interop.TextureFromSurface(frame.Surface);
                // Resize, copy and black check all share the immediate context, so they stay under
                // one lock.
                lock (_gpu.Lock)
                {
                    _spout.EnsureSize(cw, ch);
                    _spout.Write(dst =>
                    {
                        _gpu.Ctx.CopySubresourceRegion(dst, 0, 0, 0, 0, src, 0,
                            new Vortice.Mathematics.Box(cx, cy, 0, cx + cw, cy + ch, 1));
                        _gpu.Ctx.Flush();
                    });
                    // preta? lê alguns pixels espalhados e mede a luminância máxima.
                    if (t0 - _lastCheck > System.Diagnostics.Stopwatch.Frequency * 3 / 2)
                    {
                        _lastCheck = t0;
                        // Reading a staging texture makes the CPU wait for the GPU copy, so the
                        // sample runs at most once every 1.5 s rather than on every frame.
                        CheckBlack(src, cx, cy, cw, ch);
                    }
                }
            }
        }
        catch (Exception e) { Console.WriteLine("[cap] " + e.Message); }

        // A size change recreates the pool for later frames; this frame was already copied with
        // the clamped box.
        if (content.Width != _lastSize.Width || content.Height != _lastSize.Height)
        {
            _lastSize = content;
            _pool.Recreate(_gpu.WinRtDevice,
                Windows.Graphics.DirectX.DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, content);
        }
        // Raised for every frame taken from the pool, even when the copy above failed.
        OnFrame?.Invoke(t0);
    }

    /// <summary>
    /// Black means the brightest sampled channel is below 4 out of 255; the initial -1 counts as
    /// not black.
    /// </summary>
    public bool Black => MaxLuma >= 0 && MaxLuma < 4;
    /// <summary>
    /// 0 while not black; otherwise the seconds since the first black sample.
    /// </summary>
    public double BlackSeconds => BlackSinceTicks != 0
        ? (System.Diagnostics.Stopwatch.GetTimestamp() - BlackSinceTicks) / (double)System.Diagnostics.Stopwatch.Frequency : 0;

    void CheckBlack(ID3D11Texture2D src, int cx, int cy, int cw, int ch)
    {
        try
        {
            // The staging texture is reallocated only when the crop size changes.
            if (_stage == null || _sw != cw || _sh != ch)
            {
                _stage?.Dispose();
                _sw = cw; _sh = ch;
                _stage = _gpu.Device.CreateTexture2D(new Texture2DDescription
                {
                    Width = (uint)cw, Height = (uint)ch, MipLevels = 1, ArraySize = 1,
                    Format = Vortice.DXGI.Format.B8G8R8A8_UNorm,
                    SampleDescription = new Vortice.DXGI.SampleDescription(1, 0),
                    Usage = ResourceUsage.Staging, CPUAccessFlags = CpuAccessFlags.Read
                });
            }
            _gpu.Ctx.CopySubresourceRegion(_stage, 0, 0, 0, 0, src, 0, new Vortice.Mathematics.Box(cx, cy, 0, cx + cw, cy + ch, 1));
            var m = _gpu.Ctx.Map(_stage, 0, MapMode.Read);
            try
            {
                unsafe
                {
                    var basep = (byte*)m.DataPointer;
                    int max = 0;
                    // The grid is 36 rows by 64 columns; gy*(ch-1)/35 reaches the last row
                    // exactly, so with ch = 1080, gy = 35 gives row 1079.
                    for (int gy = 0; gy < 36; gy++)
                    {
                        var row = basep + (long)gy * (ch - 1) / 35 * (long)m.RowPitch;
                        for (int gx = 0; gx < 64; gx++)
                        {
                            // Column offsets are scaled the same way and multiplied by 4 bytes per
                            // BGRA pixel; the alpha byte is not read.
                            var p = row + gx * (cw - 1) / 63 * 4;
                            // Luminance here is the largest of the three colour channels, not a
                            // weighted sum.
                            int lum = Math.Max(p[0], Math.Max(p[1], p[2]));   // BGRA
                            if (lum > max) max = lum;
                        }
                    }
                    MaxLuma = max;
                }
            }
            finally { _gpu.Ctx.Unmap(_stage, 0); }
            // The start time is set only on the first black sample and kept while black continues;
            // any non-black sample resets it.
            if (Black) { if (BlackSinceTicks == 0) BlackSinceTicks = System.Diagnostics.Stopwatch.GetTimestamp(); }
            else BlackSinceTicks = 0;
        }
        catch (Exception e) { Console.WriteLine("[cap preto] " + e.Message); }
    }

    /// <summary>
    /// The session is closed before the pool; the Gpu and the SpoutSender passed in are not
    /// disposed here.
    /// </summary>
    public void Dispose()
    {
        try { _stage?.Dispose(); } catch { }
        _stage = null;
        try { _session?.Dispose(); } catch { }
        try { _pool?.Dispose(); } catch { }
        _session = null; _pool = null; _item = null;
    }
}

static class Interop
{
    static readonly Guid GraphicsCaptureItemIid = new("79C3F95B-31F7-4EC2-A464-632EF5D30760");
    static readonly Guid DxgiAccessIid = new("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1");
    static readonly Guid Tex2DIid = typeof(ID3D11Texture2D).GUID;
    static readonly Guid Session3Iid = new("F2CDD966-22AE-5EA1-9596-3A289344C3BE");

    [System.Runtime.InteropServices.DllImport("d3d11.dll", ExactSpelling = true)]
    public static extern int CreateDirect3D11DeviceFromDXGIDevice(IntPtr dxgiDevice, out IntPtr graphicsDevice);

    [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
    static extern int DwmGetWindowAttribute(IntPtr hwnd, int attr, out RECT r, int size);

    [System.Runtime.InteropServices.DllImport("user32.dll")] public static extern bool GetClientRect(IntPtr h, out RECT r);
    [System.Runtime.InteropServices.DllImport("user32.dll")] public static extern bool GetWindowRect(IntPtr h, out RECT r);
    [System.Runtime.InteropServices.DllImport("user32.dll")] public static extern bool ClientToScreen(IntPtr h, ref POINT p);

    public static Windows.Graphics.Capture.GraphicsCaptureItem CreateItemForWindow(IntPtr hwnd)
    {
        var f = WinRT.ActivationFactory.Get("Windows.Graphics.Capture.GraphicsCaptureItem")
            .AsInterface<IGraphicsCaptureItemInterop>();
        var iid = GraphicsCaptureItemIid;
        var p = f.CreateForWindow(hwnd, ref iid);
        var item = Windows.Graphics.Capture.GraphicsCaptureItem.FromAbi(p);
        System.Runtime.InteropServices.Marshal.Release(p);
        return item;
    }

    /// <summary>
    /// Only negative HRESULTs throw; zero and positive success codes pass through.
    /// </summary>
    public static void CheckHr(this int hr) { if (hr < 0) System.Runtime.InteropServices.Marshal.ThrowExceptionForHR(hr); }

    [System.Runtime.InteropServices.ComImport]
    [System.Runtime.InteropServices.Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356")]
    [System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
    interface IGraphicsCaptureItemInterop
    {
        IntPtr CreateForWindow([System.Runtime.InteropServices.In] IntPtr window, [System.Runtime.InteropServices.In] ref Guid iid);
        IntPtr CreateForMonitor([System.Runtime.InteropServices.In] IntPtr monitor, [System.Runtime.InteropServices.In] ref Guid iid);
    }

    /// <summary>A textura D3D11 por trás da superfície WinRT do quadro (IDirect3DDxgiInterfaceAccess).</summary>
    public static unsafe ID3D11Texture2D TextureFromSurface(Windows.Graphics.DirectX.Direct3D11.IDirect3DSurface surface)
    {
        // QueryInterface adds a reference, which the finally releases after the texture pointer
        // has been taken.
        var unk = ((WinRT.IWinRTObject)surface).NativeObject.ThisPtr;
        System.Runtime.InteropServices.Marshal.QueryInterface(unk, DxgiAccessIid, out var access).CheckHr();
        try
        {
            var iid = Tex2DIid;
            IntPtr tex;
            // GetInterface é o primeiro método depois do IUnknown
            ((delegate* unmanaged[Stdcall]<IntPtr, Guid*, IntPtr*, int>)(*(void***)access)[3])(access, &iid, &tex).CheckHr();
            // The new wrapper takes over the reference returned by GetInterface; the caller
            // disposes it.
            return new ID3D11Texture2D(tex);
        }
        finally { System.Runtime.InteropServices.Marshal.Release(access); }
    }

    /// <summary>
    /// Tira a borda amarela da captura: a projeção 19041 não tem IsBorderRequired, então vai pela
    /// IGraphicsCaptureSession3 quando o Windows a tem. Devolve uma nota curta e nunca lança.
    /// </summary>
    public static unsafe string TrySetBorderRequired(Windows.Graphics.Capture.GraphicsCaptureSession session, bool required)
    {
        try
        {
            var unk = ((WinRT.IWinRTObject)session).NativeObject.ThisPtr;
            if (System.Runtime.InteropServices.Marshal.QueryInterface(unk, Session3Iid, out var s3) < 0)
                return "borda: Windows sem IsBorderRequired; ";
            try
            {
                // put_IsBorderRequired vem depois dos 6 do IInspectable e do get_IsBorderRequired
                int hr = ((delegate* unmanaged[Stdcall]<IntPtr, byte, int>)(*(void***)s3)[7])(s3, required ? (byte)1 : (byte)0);
                // A failing HRESULT is reported as eight hex digits.
                return hr < 0 ? $"borda: 0x{hr:X8}; " : "borda: " + (required ? "com" : "sem") + "; ";
            }
            finally { System.Runtime.InteropServices.Marshal.Release(s3); }
        }
        catch (Exception e) { return "borda: " + e.Message + "; "; }
    }

    public struct POINT { public int X, Y; }
    public struct RECT { public int L, T, R, B; }

    /// <summary>
    /// x and y are the content window's client origin measured from the top-left of the top
    /// window's rectangle; w and h are the client size.
    /// </summary>
    public static void GetCaptureCrop(IntPtr top, IntPtr content, out int x, out int y, out int w, out int h)
    {
        // If the DWM query fails, the plain window rectangle is used instead.
        if (DwmGetWindowAttribute(top, 9, out var wr, System.Runtime.InteropServices.Marshal.SizeOf<RECT>()) != 0)
            GetWindowRect(top, out wr);
        GetClientRect(content, out var cr);
        var pt = new POINT { X = 0, Y = 0 };
        ClientToScreen(content, ref pt);
        x = pt.X - wr.L; y = pt.Y - wr.T; w = cr.R - cr.L; h = cr.B - cr.T;
    }
}
