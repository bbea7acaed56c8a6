using System.Runtime.InteropServices;
using System.Threading;
using Vortice.Direct3D11;
using Vortice.Mathematics;

namespace DorveFen.Motor;

/// <summary>
/// O decodificador do vídeo: entrega os quadros em ordem, na GPU, sobre um
/// <see cref="SlotMf"/>. Troca de slot não precisa reabrir o arquivo — a
/// textura vai no retângulo a cada buffer.
/// </summary>
internal sealed class DecodVideoMf : IDisposable
{
    readonly FonteVideo f;
    readonly MfGpu g;
    LeitorMf? l;
    int prox, strideSw;

    public long Buscas, Descartados, Software;
    public string UltimoErro = "";
    /// <summary>O que o container entrega de verdade — vai para o relatório,
    /// porque um "fourcc" declarado pode esconder um formato com preenchimento.</summary>
    public string Origem = "";

    public DecodVideoMf(FonteVideo f, MfGpu g) { this.f = f; this.g = g; }

    void Abrir()
    {
        l?.Dispose();
        l = new LeitorMf(f.Caminho, f.PorFluxo ? f.Fonte : null, true, g);
        MfApi.SetStreamSelection(l.R, MfApi.STREAM_VIDEO, true);
        MfApi.Ok(MfApi.MFCreateMediaType(out IntPtr mt), "tipo");
        try
        {
            MfApi.SetGUID(mt, MfApi.MT_MAJOR, MfApi.Video);
            MfApi.SetGUID(mt, MfApi.MT_SUBTYPE, MfApi.RGB32);
            MfApi.Ok(MfApi.SetCurrentMediaType(l.R, MfApi.STREAM_VIDEO, mt), "decodificador");
        }
        finally { MfApi.Release(mt); }
        if (MfApi.GetCurrentMediaType(l.R, MfApi.STREAM_VIDEO, out IntPtr ct) >= 0)
        {
            MfApi.GetUINT32(ct, MfApi.MT_STRIDE, out uint st);
            strideSw = (int)st;
            MfApi.Release(ct);
        }
        prox = 0;
    }

    /// <summary>
    /// Converts a timestamp in 100 ns units to a frame index. For example, 20,020,000 at 29.97 fps
    /// gives frame 60.
    /// </summary>
    int QuadroDe(long t100) => (int)Math.Round(t100 / 1e7 * f.Qps);

    public bool Ler(int q, SlotMf slot)
    {
        if (l == null) Abrir();
        // A seek happens only when the target is behind, or more than 45 frames ahead. Closer
        // targets are reached by decoding forward and discarding.
        if (q < prox || q > prox + 45)
        {
            // The seek lands 5000 units (0.5 ms) early so rounding never puts the first frame past
            // q. For example, q = 60 at 30 fps gives 19,995,000. prox = −1 means the position is
            // unknown until the next timestamp.
            long pos = (long)(q / f.Qps * 1e7) - 5000;
            MfApi.Ok(MfApi.SetCurrentPosition(l!.R, Math.Max(0, pos)), "buscar");
            Buscas++;
            prox = -1;
        }
        for (int t = 0; t < 2000; t++)
        {
            int hr = MfApi.ReadSample(l!.R, MfApi.STREAM_VIDEO,
                out uint fl, out long ts, out IntPtr s);
            // After a read error the reader is reopened, so the next call starts from frame 0
            // state.
            if (hr < 0) { UltimoErro = MfException.Explicar(hr); MfApi.Release(s); Abrir(); return false; }
            // Hitting the end of the stream parks prox very far ahead so the next request seeks.
            // Half of int.MaxValue keeps prox + 45 from overflowing.
            if ((fl & MfApi.FIM_DE_FLUXO) != 0 && s == IntPtr.Zero) { prox = int.MaxValue >> 1; return false; }
            if (s == IntPtr.Zero) continue;     // lacuna do contêiner, como no cv2
            try
            {
                int i = QuadroDe(ts);
                if (prox < 0 || i >= prox) prox = i + 1;    // passo vazio não anda o relógio
                // The sample is still released by the finally block when the loop continues.
                if (i < q) { Descartados++; continue; }
                Copiar(s, slot);
                return true;
            }
            finally { MfApi.Release(s); }
        }
        return false;
    }

    unsafe void Copiar(IntPtr s, SlotMf slot)
    {
        MfApi.Ok(MfApi.GetBufferByIndex(s, 0, out IntPtr buf), "buffer");
        try
        {
            // Waits up to 500 ms. The slot is released in the finally block even when the copy
            // throws.
            if (!slot.PegarMf(500)) throw new TimeoutException("textura compartilhada ocupada");
            try
            {
                if (MfApi.QI(buf, MfApi.IID_IMFDXGIBuffer, out IntPtr db) >= 0)
                {
                    try
                    {
                        MfApi.Ok(MfApi.GetResource(db, MfApi.IID_ID3D11Texture2D, out IntPtr rp), "textura");
                        MfApi.GetSubresourceIndex(db, out uint sub);
                        using var src = new ID3D11Texture2D(rp);
                        var d = src.Description;
                        if (Origem == "")
                            Origem = $"{d.Format} {d.Width}×{d.Height} fatias {d.ArraySize} sub {sub} bind {d.BindFlags} misc {d.MiscFlags}";
                        // The copy is clipped to the smaller of the probed size and the decoder
                        // texture, which can be larger than the picture.
                        uint ow = (uint)Math.Min(f.W, (int)d.Width), oh = (uint)Math.Min(f.H, (int)d.Height);
                        // LkCtx serialises use of the shared context. Flush submits the copy
                        // before the keyed mutex is released.
                        lock (g.LkCtx)
                        {
                            g.Ctx.CopySubresourceRegion(slot.TexMf, 0, 0, 0, 0, src, sub,
                                new Box(0, 0, 0, (int)ow, (int)oh, 1));
                            g.Ctx.Flush();
                        }
                        return;
                    }
                    finally { MfApi.Release(db); }
                }
                // Decodificador que não fala a ponte (ou compartilhamento
                // indisponível): o quadro vem pela memória do sistema.
                Software++;
                MfApi.Ok(MfApi.Lock(buf, out byte* p, out _), "lock");
                try
                {
                    // Without a stride from the media type, 4 bytes per pixel is assumed.
                    int stride = strideSw != 0 ? strideSw : f.W * 4;
                    var ptr = (IntPtr)p;
                    // A negative stride means rows are stored bottom-up, so the top row starts
                    // |stride| × (H − 1) bytes in; the rows are copied top-down for the upload,
                    // which takes no negative pitch.
                    if (stride < 0)
                    {
                        int a = -stride;
                        ptr = (IntPtr)((byte*)p + (long)a * (f.H - 1));
                        var tmp = new byte[(long)a * f.H];
                        fixed (byte* t = tmp)
                        {
                            for (int y = 0; y < f.H; y++)
                                Buffer.MemoryCopy((byte*)ptr - (long)a * y, t + (long)a * y, a, a);
                            lock (g.LkCtx)
                                g.Ctx.UpdateSubresource(slot.TexMf, 0, null, (IntPtr)t,
                                    (uint)a, (uint)(a * f.H));
                        }
                        return;
                    }
                    lock (g.LkCtx)
                        g.Ctx.UpdateSubresource(slot.TexMf, 0, null, ptr,
                            (uint)stride, (uint)(Math.Abs(stride) * f.H));
                }
                finally { MfApi.Unlock(buf); }
            }
            finally { slot.SoltarMf(); }
        }
        finally { MfApi.Release(buf); }
    }

    public void Dispose() { l?.Dispose(); l = null; }
}
