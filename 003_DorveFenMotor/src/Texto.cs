namespace DorveFen.Motor;

using System.Runtime.InteropServices;

/// <summary>Camada 3 (pacote 2): desenha a camada de texto com Direct2D/DWrite,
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
}
