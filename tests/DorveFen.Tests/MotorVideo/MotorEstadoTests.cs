using Xunit;
using System.Text.Json.Nodes;
using DorveFen.Motor;

namespace DorveFen.Tests.MotorVideo;

using Motor = DorveFen.Motor.Motor;

public class MotorEstadoTests
{
    [Fact]
    public void EstadoESaudeLevamOQueAPonteEOSoakLeem()
    {
        var motor = new Motor { GpuPedida = "0000000000012abc", ResW = 1280, ResH = 720 };
        _ = new Servidor("DorveFen.Motor.0123456789abcdef", motor, null);

        var e = motor.Estado();
        // A ponte guarda o LUID do estado e o devolve no pedido "gpu".
        Assert.Equal("0000000000012abc", e["gpu"]!.GetValue<string>());
        Assert.Equal("", e["modo"]!.GetValue<string>());
        Assert.Equal(1280, e["res"]!["w"]!.GetValue<int>());
        Assert.False(e["sombra"]!.GetValue<bool>());

        var s = motor.Saude();
        // Os tipos exatos que o soak (Program) e o servidor pedem com GetValue.
        Assert.Equal(0.0, s["qps"]!.GetValue<double>());
        Assert.Equal(0L, s["quadros"]!.GetValue<long>());
        Assert.Equal(0L, s["perdidos"]!.GetValue<long>());
        foreach (var k in new[] { "piorIntervaloMs", "cadenciaMs", "quadroMs", "quadroMaxMs", "gpuMs" }) _ = s[k]!.GetValue<double>();
        Assert.Equal(0L, s["relogioPulos"]!.GetValue<long>());
        Assert.Equal(-1L, s["vramMB"]!.GetValue<long>());
        Assert.Equal(-1, s["gpuIndice"]!.GetValue<int>());
        Assert.Equal(0, s["hz"]!.GetValue<int>());
        Assert.Equal(Motor.Versao, s["versao"]!.GetValue<string>());
        // Os campos do canal entram no pacote.
        Assert.False(s["conectado"]!.GetValue<bool>());
        Assert.Equal(600, s["esperaS"]!.GetValue<int>());
        // A saída de emergência do app lê a caixa da saída.
        Assert.Equal(new SaidaEmergencia.Ret(0, 0, 0, 0), SaidaEmergencia.RetDaSaude(s));
    }

    [Fact]
    public void AcharPlacaAceitaVazioLuidIndiceENome()
    {
        var placas = new List<PlacaInfo>
        {
            new(0, "Intel(R) UHD Graphics", 128, "0000000000011111"),
            new(1, "NVIDIA RTX A2000", 6144, "00000000000a2222"),
        };
        Assert.Equal(1, Dxgi.PlacaPadrao(placas));          // a de mais memória
        Assert.Equal(1, Dxgi.AcharPlaca(placas, ""));
        Assert.Equal(0, Dxgi.AcharPlaca(placas, "0000000000011111"));
        Assert.Equal(1, Dxgi.AcharPlaca(placas, "00000000000A2222"));
        Assert.Equal(0, Dxgi.AcharPlaca(placas, "0"));
        Assert.Equal(-1, Dxgi.AcharPlaca(placas, "7"));
        Assert.Equal(1, Dxgi.AcharPlaca(placas, "nvidia rtx a2000"));
        Assert.Equal(-1, Dxgi.AcharPlaca(placas, "Radeon"));
        Assert.Equal(-1, Dxgi.PlacaPadrao([]));
    }
}
