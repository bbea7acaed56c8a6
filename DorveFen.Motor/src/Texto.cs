namespace DorveFen.Motor;

using System.Runtime.InteropServices;
using Vortice.Direct3D11;
using Vortice.DXGI;

/// <summary>Desenha a camada de texto com Direct2D/DWrite,
/// por P/Invoke de COM (índices de vtable). Falhou ou não carregou as fábricas:
/// texto omitido no quadro, sem derrubar o render.</summary>
internal static class Texto
{
    // -- D2D1/DWrite por P/Invoke, vtable de COM --

    [DllImport("d2d1.dll", ExactSpelling = true)]
    private static extern int D2D1CreateFactory(int tipo, in Guid riid,
        IntPtr opcoes, out IntPtr f);

    [DllImport("dwrite.dll", ExactSpelling = true)]
    private static extern int DWriteCreateFactory(int tipo, in Guid riid, out IntPtr f);

    /// <summary>
    /// Reads the vtable pointer, which is the first pointer-sized field of a COM object.
    /// </summary>
    private static unsafe void** V(IntPtr o) => (void**)*(IntPtr*)o;

    private struct Cor { public float R, G, B, A; }

    private struct Ret { public float L, T, R, B; }

    /// <summary>
    /// The field order must match the native render target properties struct, because it is passed
    /// by layout.
    /// </summary>
    private struct PropsRt
    {
        public int Tipo, Formato, Alfa;
        public float DpiX, DpiY;
        public int Uso, Nivel;
    }

    // IIDs da SDK do Windows: ID2D1Factory e IDWriteFactory.
    private static readonly Guid IID_ID2D1Factory = new("06152247-6f50-465a-9245-118bfd3b6007");
    private static readonly Guid IID_IDWriteFactory = new("b859ee5a-d838-4b5b-a2e8-1adc7d93db48");

    // Falha de criação fica em cache nos statics: uma tentativa por processo,
    // sem refazer o par de fábricas a cada quadro.
    private static nint d2d, dw;
    private static bool falhou;

    /// <summary>
    /// Returns true only when both factories exist. Any negative HRESULT or exception sets falhou,
    /// so every later call returns false without retrying.
    /// </summary>
    private static bool Fabricas()
    {
        if (falhou) return false;                      // uma tentativa falha por processo
        if (d2d != 0 && dw != 0) return true;
        try
        {
            // Type 0 is the single-threaded Direct2D factory. The handle is zeroed on failure so
            // the check above never sees a half-created one.
            if (d2d == 0 && D2D1CreateFactory(0, in IID_ID2D1Factory,
                0, out d2d) < 0) { d2d = 0; falhou = true; return false; }
            // Type 0 is the shared DirectWrite factory.
            if (dw == 0 && DWriteCreateFactory(0, in IID_IDWriteFactory, out dw) < 0)
            { dw = 0; falhou = true; return false; }
            return true;
        }
        catch (Exception e)
        {
            Log.E($"texto: {e.Message}");
            falhou = true;
            return false;
        }
    }

    /// <summary>
    /// O atlas dos números do compositor: 12 células lado a lado ("0123456789:-"), cada uma com
    /// aspecto × altura de largura, o glifo em branco e a cobertura no alfa. O Direct2D desenha
    /// direto na superfície DXGI da textura. Null quando as fábricas faltam ou a família não está
    /// instalada (ou veio vazia): o compositor desenha 7 segmentos.
    /// </summary>
    public static unsafe (ID3D11Texture2D, ID3D11ShaderResourceView, string)? Atlas(ID3D11Device dev, ID3D11DeviceContext ctx, string familia, double aspecto)
    {
        if (string.IsNullOrWhiteSpace(familia) || !Fabricas()) return null;
        const int Alt = 128;
        const string Glifos = "0123456789:-";
        int cw = Math.Clamp((int)Math.Round(Alt * aspecto), 8, 4 * Alt);
        nint colecao = 0, formato = 0, rt = 0, pincel = 0;
        ID3D11Texture2D? tex = null;
        try
        {
            // IDWriteFactory::GetSystemFontCollection, then IDWriteFontCollection::FindFamilyName:
            // a family that is not installed would silently fall back to another font.
            if (((delegate* unmanaged[Stdcall]<nint, nint*, int, int>)V(dw)[3])(dw, &colecao, 0) < 0) return null;
            uint indice; int existe;
            fixed (char* f = familia)
                if (((delegate* unmanaged[Stdcall]<nint, char*, uint*, int*, int>)V(colecao)[5])(colecao, f, &indice, &existe) < 0 || existe == 0)
                { Log.E($"texto: a fonte \"{familia}\" não está instalada"); return null; }
            // The size keeps a digit (about 0.6 em wide, 1.2 em of line) inside its cell.
            float tam = (float)Math.Min(Alt * 0.8, cw / 0.62);
            fixed (char* f = familia)
            fixed (char* local = "pt-br")
                // IDWriteFactory::CreateTextFormat: normal weight, style and stretch.
                if (((delegate* unmanaged[Stdcall]<nint, char*, nint, int, int, int, float, char*, nint*, int>)V(dw)[15])(dw, f, colecao, 400, 0, 5, tam, local, &formato) < 0) return null;
            // SetTextAlignment and SetParagraphAlignment: centred in the cell both ways.
            ((delegate* unmanaged[Stdcall]<nint, int, int>)V(formato)[3])(formato, 2);
            ((delegate* unmanaged[Stdcall]<nint, int, int>)V(formato)[4])(formato, 2);

            tex = dev.CreateTexture2D(new Texture2DDescription(Format.B8G8R8A8_UNorm, (uint)(12 * cw), Alt, 1, 1,
                BindFlags.RenderTarget | BindFlags.ShaderResource, ResourceUsage.Default, CpuAccessFlags.None));
            using var sup = tex.QueryInterface<IDXGISurface>();
            // B8G8R8A8_UNORM (87), premultiplied alpha, 96 dpi: one DIP per pixel.
            var props = new PropsRt { Tipo = 0, Formato = 87, Alfa = 1, DpiX = 96, DpiY = 96 };
            // ID2D1Factory::CreateDxgiSurfaceRenderTarget.
            if (((delegate* unmanaged[Stdcall]<nint, nint, PropsRt*, nint*, int>)V(d2d)[15])(d2d, sup.NativePointer, &props, &rt) < 0) return null;
            var branco = new Cor { R = 1, G = 1, B = 1, A = 1 };
            // ID2D1RenderTarget::CreateSolidColorBrush.
            if (((delegate* unmanaged[Stdcall]<nint, Cor*, nint, nint*, int>)V(rt)[8])(rt, &branco, 0, &pincel) < 0) return null;
            // SetTextAntialiasMode(GRAYSCALE): ClearType has no alpha to give.
            ((delegate* unmanaged[Stdcall]<nint, int, void>)V(rt)[34])(rt, 2);
            ((delegate* unmanaged[Stdcall]<nint, void>)V(rt)[48])(rt);                         // BeginDraw
            var nada = new Cor();
            ((delegate* unmanaged[Stdcall]<nint, Cor*, void>)V(rt)[47])(rt, &nada);            // Clear
            for (int i = 0; i < Glifos.Length; i++)
            {
                var r = new Ret { L = i * cw, T = 0, R = (i + 1) * cw, B = Alt };
                char c = Glifos[i];
                // DrawText with D2D1_DRAW_TEXT_OPTIONS_CLIP, so no glyph spills into its neighbour.
                ((delegate* unmanaged[Stdcall]<nint, char*, uint, nint, Ret*, nint, int, int, void>)V(rt)[27])(rt, &c, 1, formato, &r, pincel, 2, 0);
            }
            int hr = ((delegate* unmanaged[Stdcall]<nint, ulong*, ulong*, int>)V(rt)[49])(rt, null, null);   // EndDraw
            // Direct2D drew through the device's immediate context: the compositor sets what it
            // needs per draw, and the rest goes back to the defaults it expects.
            ctx.ClearState();
            if (hr < 0) { Log.E($"texto: atlas: EndDraw 0x{hr:X8}"); return null; }
            var srv = dev.CreateShaderResourceView(tex);
            var pronto = tex;
            tex = null;
            return (pronto, srv, familia);
        }
        catch (Exception e)
        {
            Log.E("texto: atlas: " + e.Message);
            return null;
        }
        finally
        {
            tex?.Dispose();
            foreach (var o in new[] { pincel, rt, formato, colecao })
                if (o != 0) Marshal.Release(o);
        }
    }
}
