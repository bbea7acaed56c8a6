using System.Runtime.InteropServices;

namespace DorveFen.Motor;

/// <summary>
/// Abre e prepara o <c>IMFSourceReader</c> de um stream—arquivo inteiro ou faixa
/// escolhida—exatamente uma vez. As classes de vídeo e de áudio compartilham
/// este passo, para que a listagem e a reprodução nunca divirjam.
/// O chamador libera <see cref="R"/> com <see cref="Dispose"/>.
/// </summary>
internal sealed class LeitorMf : IDisposable
{
    public IntPtr R;
    FluxoMov? fluxo;
    IntPtr bs, stm;

    public unsafe LeitorMf(string caminho, IFonteMov? fonte, bool video, MfGpu? gpu)
    {
        MfApi.Iniciar();
        IntPtr atr = IntPtr.Zero;
        try
        {
            MfApi.Ok(MfApi.MFCreateAttributes(out atr, 4), "atributos");
            if (video)
            {
                MfApi.SetUINT32(atr, MfApi.SR_ADV_VIDEO, 1);
                if (gpu != null)
                {
                    // Hardware transforms and the D3D manager are set only when a GPU is given.
                    // The probe passes null and decodes through system memory.
                    MfApi.SetUINT32(atr, MfApi.RW_HW, 1);
                    MfApi.SetUnknown(atr, MfApi.SR_D3D_MANAGER, gpu.Gerente);
                }
            }
            int hr;
            if (fonte != null)
            {
                fluxo = new FluxoMov(fonte);
                stm = Marshal.GetComInterfaceForObject(fluxo,
                    typeof(System.Runtime.InteropServices.ComTypes.IStream));
                // The byte stream reads through the COM wrapper of fluxo, so fluxo and stm are
                // kept in fields until Dispose releases the reader.
                MfApi.Ok(MfApi.MFCreateMFByteStreamOnStream(stm, out bs), "byte stream");
                if (MfApi.QI(bs, MfApi.IID_IMFAttributes, out IntPtr ba) >= 0)
                {
                    string ext = Path.GetExtension(caminho).ToLowerInvariant();
                    // A byte stream has no file name to infer the container from, so the type
                    // comes from the extension: ".mov" means QuickTime, and anything else is
                    // declared as MP4.
                    MfApi.SetString(ba, MfApi.BS_CONTENT_TYPE,
                        ext == ".mov" ? "video/quicktime" : "video/mp4");
                    MfApi.Release(ba);
                }
                hr = MfApi.MFCreateSourceReaderFromByteStream(bs, atr, out R);
            }
            else
                hr = MfApi.MFCreateSourceReaderFromURL(caminho, atr, out R);
            MfApi.Ok(hr, "abrir no Media Foundation");

            // Só a faixa pedida atravessa a ponte: demuxar as outras é
            // trabalho jogado fora a cada quadro.
            MfApi.SetStreamSelection(R, MfApi.STREAM_TODAS, false);
        }
        finally
        {
            MfApi.Release(atr);
        }
    }

    public void Dispose()
    {
        // Release order is the reverse of creation: reader, byte stream, then the stream wrapper.
        MfApi.Release(R); R = IntPtr.Zero;
        MfApi.Release(bs); bs = IntPtr.Zero;
        if (stm != IntPtr.Zero) { Marshal.Release(stm); stm = IntPtr.Zero; }
        fluxo = null;
    }
}
