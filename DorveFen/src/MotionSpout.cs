/*
 * Sends camera frames from the webview out as a Spout sender. Attach keeps the CoreWebView2; Set
 * with on=true builds a BGRA texture, a CPU byte array and a shared buffer of w*h*4 bytes, then
 * posts the buffer to the page script, which fills it with RGBA frames. Frame swizzles the buffer
 * into the byte array under Lock and hands the GPU upload and Spout send to the thread pool,
 * dropping frames while one is still in flight. Stop notifies the page and releases the buffer,
 * texture and sender, but keeps the GPU device for reuse.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text.Json;
using DorveFen.Apresentacao;
using Microsoft.Web.WebView2.Core;
using SharpGen.Runtime;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace DorveFen;

/// <summary>Spout EMISSOR: o "Motion Capture" joga o quadro da câmera FORA da webview, num sender Spout
/// BGRA. O quadro chega por um buffer compartilhado com a webview e passa pela conversão RGBA→BGRA em C#.</summary>
public static class MotionSpout
{
    private const string Name = "DorveFen Motion";
    private static readonly object Lock = new();
    private static CoreWebView2? _cw;
    private static CoreWebView2SharedBuffer? _buf;
    private static Apresentacao.Gpu? _gpu;
    private static SpoutSender? _spout;
    private static ID3D11Texture2D? _tmp;
    private static byte[]? _bgra;
    private static int _w, _h;
    /// <summary>
    /// Set when a frame is taken and cleared once its send ends, so extra calls to Frame are
    /// skipped rather than queued.
    /// </summary>
    private static volatile bool _busy;
    /// <summary>
    /// Count of frames sent, only incremented under Lock.
    /// </summary>
    public static long Frames;

    public static void Attach(CoreWebView2 cw) => _cw = cw;

    /// <summary>{on,w,h}. on=false desmonta. Cria o sender ANTES do buffer e posta o buffer só com ele já
    /// pronto.</summary>
    public static object Set(JsonElement d)
    {
        // Anything other than an object with "on": true turns the sender off.
        if (d.ValueKind != JsonValueKind.Object || !d.TryGetProperty("on", out var on) || on.ValueKind != JsonValueKind.True)
        {
            Stop();
            return new { ok = true, on = false };
        }
        // Defaults to 1920x1080; the 8192 cap keeps w*h*4 at most 268,435,456, within int range.
        int w = d.TryGetProperty("w", out var pw) && pw.TryGetInt32(out var vw) ? vw : 1920;
        int h = d.TryGetProperty("h", out var ph) && ph.TryGetInt32(out var vh) ? vh : 1080;
        if (w < 16 || h < 16 || w > 8192 || h > 8192)
            return new { ok = false, erro = "tamanho" };
        try
        {
            // Disposes any previous buffer, texture and sender first, so a new size always gets
            // fresh resources.
            Stop();
            lock (Lock)
            {
                _gpu ??= new Apresentacao.Gpu();
                _spout ??= new SpoutSender(_gpu!.Device, Name);
                _spout.EnsureSize(w, h);
                var td = new Texture2DDescription
                {
                    Width = (uint)w, Height = (uint)h, MipLevels = 1, ArraySize = 1,
                    Format = Format.B8G8R8A8_UNorm, SampleDescription = new(1, 0),
                    Usage = ResourceUsage.Default, BindFlags = BindFlags.ShaderResource,
                };
                _tmp = _gpu!.Device.CreateTexture2D(td);
                _bgra = new byte[w * h * 4];
                _w = w; _h = h;
                // Four bytes per pixel: 1920x1080 needs 8,294,400 bytes.
                _buf = _cw!.Environment.CreateSharedBuffer((ulong)(w * h * 4));
            }
            // Posted only after everything under the lock exists, so the page never writes into a
            // buffer before the sender can use it.
            _cw!.PostSharedBufferToScript(_buf!, CoreWebView2SharedBufferAccess.ReadWrite,
                JsonSerializer.Serialize(new { motionSpout = true, w, h }));
            Servico.EnsureOsc();
            return new { ok = true, on = true, sender = Name, w, h };
        }
        catch (Exception e)
        {
            MainForm.Log("motion spout: " + e);
            Stop();
            return new { ok = false, erro = e.Message };
        }
    }

    /// <summary>Swizzle RGBA→BGRA do quadro + cópia pra textura sender + Send. Thread-pool: o <c>_busy</c>
    /// nunca segura a thread de UI. [R,G,B,A] little-endian = 0xAABBGGRR; BGRA = R↔B.</summary>
    public static unsafe void Frame()
    {
        // Checked without the lock to drop the frame cheaply; _buf is checked again inside, since
        // Stop may have cleared it meanwhile.
        if (_buf == null || _busy) return;
        _busy = true;
        lock (Lock)
        {
            try
            {
                if (_buf == null) { _busy = false; return; }
                // Reads the shared buffer in place as one uint per pixel.
                var s = new ReadOnlySpan<uint>((void*)_buf.Buffer, _w * _h);
                var d = MemoryMarshal.Cast<byte, uint>(_bgra!.AsSpan());
                Swizzle(s, d);
            }
            catch (Exception e)
            {
                MainForm.Log("motion quadro: " + e.Message);
                _busy = false;
                return;
            }
        }
        // GPU upload and send run off the calling thread; the finally clears _busy on every exit,
        // including the early return.
        _ = Task.Run(() =>
        {
            try
            {
                lock (Lock)
                {
                    if (_spout == null || _tmp == null) return;
                    // Row pitch is _w*4 bytes, matching the tightly packed array.
                    _gpu!.Ctx.UpdateSubresource(_bgra!, _tmp!, 0, (uint)(_w * 4));
                    _spout.Write(t =>
                    {
                        // The staging texture is copied into the texture given to the callback,
                        // then the context is flushed.
                        _gpu!.Ctx.CopyResource(t, _tmp!);
                        _gpu!.Ctx.Flush();
                    });
                    Frames++;
                }
            }
            catch (Exception e) { MainForm.Log("motion spout quadro: " + e.Message); }
            finally { _busy = false; }
        });
    }

    /// <summary>Troca R↔B em blocos vetoriais; o resto sai escalar.</summary>
    private static void Swizzle(ReadOnlySpan<uint> src, Span<uint> dst)
    {
        int i = 0, n = src.Length, k = Vector<uint>.Count;
        // Keeps alpha and green, then moves the low byte up 16 bits and the third byte down 16:
        // 0xAABBGGRR becomes 0xAARRGGBB, which is B,G,R,A in memory.
        var ga = new Vector<uint>(0xFF00FF00u);
        var b = new Vector<uint>(0x000000FFu);
        for (; i <= n - k; i += k)
        {
            var p = new Vector<uint>(src.Slice(i, k));
            ((p & ga) | ((p & b) << 16) | ((p >> 16) & b)).CopyTo(dst.Slice(i, k));
        }
        // Pixels left after the last full vector are swapped one at a time.
        for (; i < n; i++)
        {
            uint p = src[i];
            dst[i] = (p & 0xFF00FF00u) | ((p & 0x000000FFu) << 16) | ((p >> 16) & 0x000000FFu);
        }
    }

    public static void Stop()
    {
        lock (Lock)
        {
            // The page is told to stop only when a buffer existed; failures to post or dispose are
            // ignored so cleanup always finishes.
            if (_buf != null) { try { _cw?.PostWebMessageAsJson("{\"motionSpoutStop\":true}"); } catch { } try { _buf.Dispose(); } catch { } _buf = null; }
            _tmp?.Dispose(); _tmp = null; _bgra = null;
            _spout?.Dispose(); _spout = null;
        }
    }

    /// <summary>
    /// w and h still show the last size after Stop; on reflects only whether a buffer exists.
    /// </summary>
    public static object Status() => new { ok = true, on = _buf != null, sender = Name, w = _w, h = _h, frames = Frames };

    /// <summary>Eco OSC local: repassa endereço e argumento pra webview, na thread de UI.</summary>
    public static void Osc(string addr, object? arg)
    {
        // Copied to a local so the queued UI callback uses the same instance.
        var cw = _cw;
        if (cw == null) return;
        // A null argument is sent as an empty args array.
        var json = JsonSerializer.Serialize(new { motion = addr, args = arg == null ? Array.Empty<object>() : [arg] });
        MainForm.OnUi(() => { try { cw.PostWebMessageAsJson(json); } catch { } });
    }
}
