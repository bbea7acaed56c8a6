using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace DorveFen.Motor;

/// <summary>
/// Um quadro compartilhado entre o Media Foundation (dono) e o motor (lê).
/// A ponta do MF grava com <c>CopySubresourceRegion</c>.
/// A coordenação é o espelho do <c>temQ</c> da cadeia OpenCV: o que tem quadro
/// novo guarda a chave 0, o que já consumiu a chave 1.
/// </summary>
internal sealed partial class SlotMf : IDisposable
{
    public readonly ID3D11Texture2D TexMf, TexMotor;
    readonly IDXGIKeyedMutex kmMf, kmMotor;
    /// <summary>
    /// PegarMf acquires with whichever key was last released, so the decoder can take the texture
    /// back even if the engine has not read it. PegarMotor tries only while key 1 is pending, and
    /// it does not wait.
    /// </summary>
    volatile int chave;     // 0 = MF pode escrever · 1 = consumido

    public SlotMf(MfGpu g, ID3D11Device motor, int w, int h)
    {
        // B8G8R8A8 matches the RGB32 output of the decoder. SharedKeyedMutex is what lets the
        // engine's device open the same texture.
        var t2 = new Texture2DDescription(
            Vortice.DXGI.Format.B8G8R8A8_UNorm, (uint)w, (uint)h, 1, 1,
            BindFlags.ShaderResource | BindFlags.RenderTarget, ResourceUsage.Default, CpuAccessFlags.None,
            1, 0, ResourceOptionFlags.SharedKeyedMutex);
        TexMf = g.Device.CreateTexture2D(t2);
        using (var r = TexMf.QueryInterface<IDXGIResource>())
            TexMotor = motor.OpenSharedResource<ID3D11Texture2D>(r.SharedHandle);
        kmMf = TexMf.QueryInterface<IDXGIKeyedMutex>();
        kmMotor = TexMotor.QueryInterface<IDXGIKeyedMutex>();
    }

    public bool PegarMf(int ms = 100) => Pegar(kmMf, (ulong)chave, (uint)ms) == 0;
    public void SoltarMf() { kmMf.ReleaseSync(1); chave = 1; }

    public bool PegarMotor() => chave == 1 && Pegar(kmMotor, 1, 0) == 0;
    public void SoltarMotor() { kmMotor.ReleaseSync(0); chave = 0; }

    public void Dispose()
    {
        kmMf.Dispose(); kmMotor.Dispose();
        TexMotor.Dispose(); TexMf.Dispose();
    }
}
