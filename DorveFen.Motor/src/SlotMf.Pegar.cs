using Vortice.DXGI;

namespace DorveFen.Motor;

internal sealed partial class SlotMf
{
    /// <summary>AcquireSync pelo índice da vtable (IDXGIKeyedMutex, entrada 8), que devolve o HRESULT:
    /// 0 = pegou, WAIT_TIMEOUT (0x102) = a outra ponta ainda tem a chave.</summary>
    static unsafe int Pegar(IDXGIKeyedMutex km, ulong chave, uint ms)
    {
        var p = km.NativePointer;
        return ((delegate* unmanaged[Stdcall]<IntPtr, ulong, uint, int>)(*(void***)p)[8])(p, chave, ms);
    }
}
