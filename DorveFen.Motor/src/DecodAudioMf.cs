/*
 * Decodes the audio track of a container through Media Foundation into interleaved 32-bit float
 * frames, with timestamps measured from the `inicio` offset instead of from the file's zero. The
 * constructor opens a LeitorMf, enables the audio stream, asks for float output and then reads
 * back the channel count and rate the decoder actually chose. Ler copies whole frames into the
 * caller's buffer. When a decoded sample holds more frames than fit, the surplus is kept in
 * `resto`, and the next Ler calls serve it before reading again. Buscar seeks and drops that
 * surplus.
 */
namespace DorveFen.Motor;

/// <summary>
/// O áudio de um contêiner pelo Media Foundation, decodificado em float.
/// Aguenta faixa que começa depois do zero.
/// </summary>
internal sealed class DecodAudioMf : IDecodAudio, IDisposable
{
    readonly LeitorMf l;
    /// <summary>
    /// Surplus frames from the last sample. The array only grows, so restoN, not Length, counts the
    /// valid frames.
    /// </summary>
    float[] resto = Array.Empty<float>();
    int restoN;
    /// <summary>
    /// Time in seconds, relative to inicio, of the first frame still waiting in resto.
    /// </summary>
    double restoT;
    readonly double inicio;
    public int Canais { get; }
    public int Taxa { get; }

    public DecodAudioMf(string caminho, IFonteMov? fonte, double inicio = 0)
    {
        this.inicio = Math.Max(0, inicio);
        l = new LeitorMf(caminho, fonte, false, null);
        MfApi.Ok(MfApi.SetStreamSelection(l.R, MfApi.STREAM_AUDIO, true), "faixa de áudio");
        MfApi.Ok(MfApi.MFCreateMediaType(out IntPtr mt), "tipo");
        try
        {
            MfApi.SetGUID(mt, MfApi.MT_MAJOR, MfApi.Audio);
            MfApi.SetGUID(mt, MfApi.MT_SUBTYPE, MfApi.Float);
            MfApi.Ok(MfApi.SetCurrentMediaType(l.R, MfApi.STREAM_AUDIO, mt), "decodificador de áudio");
        }
        finally { MfApi.Release(mt); }
        // Quem dita canais e taxa é o decodificador, não o que foi pedido:
        // com áudio rodando no relógio do vídeo, esta conta é a que vale.
        MfApi.Ok(MfApi.GetCurrentMediaType(l.R, MfApi.STREAM_AUDIO, out IntPtr ft), "formato");
        MfApi.GetUINT32(ft, MfApi.MT_AUDIO_CH, out uint ch);
        MfApi.GetUINT32(ft, MfApi.MT_AUDIO_RATE, out uint rt);
        MfApi.Release(ft);
        // The floors keep Canais from being zero, since it divides buffer lengths in Ler, and keep
        // Taxa from being zero, since it turns frame counts into seconds.
        Canais = Math.Max(1, (int)ch); Taxa = Math.Max(8000, (int)rt);
    }

    public void Buscar(double s)
    {
        // Converts to 100-ns units after adding inicio: s = 2 with inicio = 1.5 seeks to
        // 35,000,000. Clearing restoN drops frames from the old position.
        MfApi.SetCurrentPosition(l.R, (long)(Math.Max(0, s + inicio) * 1e7));
        restoN = 0;
    }

    public unsafe int Ler(float[] dst, out double t)
    {
        t = 0;
        if (restoN > 0)
        {
            // With 2 channels, dst.Length 1000 and 700 frames left, k is 500. The other 200 frames
            // shift to the front and restoT advances by 500/Taxa.
            int k = Math.Min(restoN, dst.Length / Canais);
            Array.Copy(resto, 0, dst, 0, k * Canais);
            t = restoT;
            Array.Copy(resto, k * Canais, resto, 0, (restoN - k) * Canais);
            restoN -= k;
            restoT += (double)k / Taxa;
            return k;
        }
        // Null samples without error or end flags are skipped. After 64 tries it gives up and
        // returns 0.
        for (int tentativa = 0; tentativa < 64; tentativa++)
        {
            if (MfApi.ReadSample(l.R, MfApi.STREAM_AUDIO,
                out uint fl, out long ts, out IntPtr s) < 0) { MfApi.Release(s); return 0; }
            if (s == IntPtr.Zero)
            {
                if ((fl & 3u) != 0) return 0;     // erro ou fim do fluxo
                continue;
            }
            try
            {
                MfApi.Ok(MfApi.ContiguousBuffer(s, out IntPtr b), "buffer");
                try
                {
                    MfApi.Ok(MfApi.Lock(b, out byte* p, out uint nb), "lock");
                    try
                    {
                        // nb = 16384 bytes gives 4096 floats, which is 2048 frames in stereo. Any
                        // partial trailing frame is dropped.
                        int cheios = (int)(nb / 4) / Canais;
                        int k = Math.Min(cheios, dst.Length / Canais);
                        new ReadOnlySpan<float>(p, k * Canais).CopyTo(dst);
                        // This can be negative when the sample starts before inicio.
                        t = ts / 1e7 - inicio;
                        if (cheios > k)
                        {
                            if (resto.Length < (cheios - k) * Canais) resto = new float[(cheios - k) * Canais];
                            new ReadOnlySpan<float>((float*)p + k * Canais, (cheios - k) * Canais).CopyTo(resto);
                            restoN = cheios - k;
                            restoT = t + (double)k / Taxa;
                        }
                        return k;
                    }
                    finally { MfApi.Unlock(b); }
                }
                finally { MfApi.Release(b); }
            }
            finally { MfApi.Release(s); }
        }
        return 0;
    }

    public void Dispose() => l.Dispose();
}
