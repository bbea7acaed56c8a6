using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using static Vortice.Direct3D11.D3D11;

namespace DorveFen.Motor;

/// <summary>
/// O dispositivo de decodificação que os vídeos do Media Foundation dividem: na placa da saída
/// (<see cref="LuidMotor"/>), com suporte a vídeo e proteção multithread, e o gerente DXGI que o
/// leitor do MF recebe. O contexto é de todos os decodificadores: quem usa trava <see cref="LkCtx"/>.
/// Os quadros vão para o dispositivo do motor (<see cref="DeviceMotor"/>) por textura compartilhada.
/// </summary>
internal sealed class MfGpu
{
    /// <summary>LUID da placa da saída; o motor define ao criar a GPU.</summary>
    public static string LuidMotor = "";
    /// <summary>O dispositivo do motor, onde as texturas compartilhadas são abertas; null sem GPU.</summary>
    public static ID3D11Device? DeviceMotor;

    static readonly object lkAtual = new();
    static MfGpu? atual;

    public readonly ID3D11Device Device;
    public readonly ID3D11DeviceContext Ctx;
    public readonly object LkCtx = new();
    /// <summary>O IMFDXGIDeviceManager com <see cref="Device"/>.</summary>
    public readonly IntPtr Gerente;
    public readonly string Luid;

    /// <summary>O dispositivo da placa da saída: o mesmo para todos os vídeos; outro só depois que a
    /// placa mudou.</summary>
    public static MfGpu Compartilhado()
    {
        lock (lkAtual)
        {
            if (atual == null || atual.Luid != LuidMotor) atual = new MfGpu(LuidMotor);
            return atual;
        }
    }

    MfGpu(string luid)
    {
        MfApi.Iniciar();
        Luid = luid;
        using var f = DXGI.CreateDXGIFactory1<IDXGIFactory2>();
        var placas = Dxgi.Placas();
        int i = Dxgi.AcharPlaca(placas, luid);
        using var a = (i >= 0 ? Dxgi.Adaptador(f, i) : null) ?? throw new InvalidOperationException("placa de vídeo " + luid + " não encontrada");
        D3D11CreateDevice(a, DriverType.Unknown, DeviceCreationFlags.VideoSupport | DeviceCreationFlags.BgraSupport,
            new[] { FeatureLevel.Level_11_1, FeatureLevel.Level_11_0 }, out ID3D11Device device, out ID3D11DeviceContext ctx).CheckError();
        Device = device;
        Ctx = ctx;
        // The decoder calls into the device from its own threads.
        using (var mt = Device.QueryInterface<ID3D11Multithread>()) mt.SetMultithreadProtected(true);
        MfApi.Ok(MfApi.MFCreateDXGIDeviceManager(out uint token, out Gerente), "gerente DXGI");
        MfApi.Ok(MfApi.ResetDevice(Gerente, Device.NativePointer, token), "gerente DXGI");
    }
}
