/*
 * Probes a file or stream with Media Foundation and records its duration, audio format, video
 * fourcc, display size, frame rate and codec name, plus whether a video frame really decodes.
 * Sondar opens a LeitorMf without a GPU and reads native media types, which needs no decoding. It
 * then enables video, asks for RGB32 and pulls samples until one arrives. Failures do not escape
 * Sondar: they end up as text in Erro, and the reader is disposed on every path.
 */
using System.Runtime.InteropServices;

namespace DorveFen.Motor;

internal sealed class SondaMf
{
    public int W, H, AudioCanais, AudioTaxa;
    public double Qps, DuracaoS;
    public bool Abre, TemAudio;
    public string Codec = "", Fourcc = "", Erro = "", AudioCodec = "";

    public static unsafe SondaMf Sondar(string caminho, IFonteMov? fonte)
    {
        var s = new SondaMf();
        LeitorMf? lm = null;
        try
        {
            lm = new LeitorMf(caminho, fonte, true, null);
            IntPtr l = lm.R;
            // The duration comes in 100-ns units, so 600,000,000 becomes 60 s.
            if (MfApi.Duracao(l, out long dur) >= 0) s.DuracaoS = dur / 1e7;

            // Audio is optional. Without it TemAudio stays false and Erro stays empty.
            if (MfApi.GetNativeMediaType(l, MfApi.STREAM_AUDIO, 0, out IntPtr ta) >= 0)
            {
                s.TemAudio = true;
                MfApi.GetGUID(ta, MfApi.MT_SUBTYPE, out Guid gsa);
                s.AudioCodec = MfApi.Fourcc(gsa);
                MfApi.GetUINT32(ta, MfApi.MT_AUDIO_CH, out uint ac);
                MfApi.GetUINT32(ta, MfApi.MT_AUDIO_RATE, out uint ar);
                s.AudioCanais = (int)ac; s.AudioTaxa = (int)ar;
                MfApi.Release(ta);
            }

            // With no video stream the probe returns early, and the finally block still disposes
            // the reader.
            int hr = MfApi.GetNativeMediaType(l, MfApi.STREAM_VIDEO, 0, out IntPtr nt);
            if (hr < 0)
            {
                s.Erro = "o arquivo não tem vídeo que o Windows reconheça";
                return s;
            }

            MfApi.GetGUID(nt, MfApi.MT_SUBTYPE, out Guid g);
            s.Fourcc = MfApi.Fourcc(g);

            // O tamanho de codificação (1440×1080 num HDV) confere com
            // cv2.CAP_PROP_FRAME_WIDTH; o da janela de exibição é o que o
            // arquivo quer mostrar — a mesma escolha que o FFmpeg faz.
            if (MfApi.GetUINT64(nt, MfApi.MT_FRAME_SIZE, out ulong fs) >= 0)
            { s.W = (int)(fs >> 32); s.H = (int)(fs & 0xFFFFFFFF); }
            // This is the MFVideoArea layout: two 4-byte offsets followed by the area's width and
            // height at bytes 8 and 12. The aperture replaces the frame size only when both are
            // positive.
            byte* ap = stackalloc byte[16];
            if (MfApi.GetBlob(nt, MfApi.MT_APERTURE, ap, 16) >= 0)
            {
                int ax = *(int*)(ap + 8), ay = *(int*)(ap + 12);
                if (ax > 0 && ay > 0) { s.W = ax; s.H = ay; }
            }
            // The rate is packed as numerator in the high 32 bits and denominator in the low 32,
            // so 30000/1001 gives about 29.97. A zero denominator leaves Qps at 0.
            if (MfApi.GetUINT64(nt, MfApi.MT_FRAME_RATE, out ulong fr) >= 0
                && (fr & 0xFFFFFFFF) != 0)
                s.Qps = (fr >> 32) / (double)(fr & 0xFFFFFFFF);
            MfApi.Release(nt);
            s.Codec = NomeCodec(s.Fourcc);

            // Confere decodificando UM quadro: o tipo nativo diz o que está no
            // container, não se o decodificador instalado fala esse idioma.
            MfApi.SetStreamSelection(l, MfApi.STREAM_VIDEO, true);
            MfApi.Ok(MfApi.MFCreateMediaType(out IntPtr mt), "tipo");
            try
            {
                MfApi.SetGUID(mt, MfApi.MT_MAJOR, MfApi.Video);
                MfApi.SetGUID(mt, MfApi.MT_SUBTYPE, MfApi.RGB32);
                MfApi.Ok(MfApi.SetCurrentMediaType(l, MfApi.STREAM_VIDEO, mt), "decodificador");
            }
            finally { MfApi.Release(mt); }
            // Ok throws on a failed read, and the catch below turns that into Erro.
            for (int i = 0; i < 30; i++)
            {
                MfApi.Ok(MfApi.ReadSample(l, MfApi.STREAM_VIDEO,
                    out uint fl, out _, out IntPtr amostra), "1º quadro");
                if (amostra != IntPtr.Zero)
                {
                    MfApi.Release(amostra);
                    s.Abre = true;
                    break;
                }
                if ((fl & 3u) != 0) break;     // erro ou fim do fluxo
            }
            // This keeps an Erro already set and only fills in the generic message when none
            // exists.
            if (!s.Abre && s.Erro == "")
                s.Erro = "o Windows abriu o arquivo mas não decodificou nenhum quadro";
        }
        catch (MfException e) { s.Erro = e.Message; }
        catch (Exception e) { s.Erro = e.Message; }
        finally { lm?.Dispose(); }
        // The same object comes back on success or failure; the caller checks Abre and Erro.
        return s;
    }

    /// <summary>
    /// Matches case-insensitively on the fourcc. A subtype string starting with the given prefix is
    /// named MPEG-2, and any other unknown value is returned unchanged.
    /// </summary>
    public static string NomeCodec(string f) => f.ToUpperInvariant() switch
    {
        "H264" or "AVC1" => "H.264",
        "HVC1" or "HEVC" or "HEV1" => "H.265 (HEVC)",
        "AV01" => "AV1",
        "VP90" => "VP9",
        "VP80" => "VP8",
        "MP4V" or "M4S2" => "MPEG-4",
        "MPG1" => "MPEG-1",
        "WMV3" => "WMV",
        "WVC1" => "VC-1",
        "MJPG" => "Motion JPEG",
        _ => f.StartsWith("e06d8026", StringComparison.OrdinalIgnoreCase) ? "MPEG-2" : f
    };
}
