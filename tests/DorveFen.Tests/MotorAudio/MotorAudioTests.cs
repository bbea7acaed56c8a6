/*
 * These tests run the audio engine through the requests the app sends, with outputs on the nulo
 * device so the mix is consumed at clock pace. Each test configures outputs and channels with an
 * audio request, starts a tone or a load with audioTeste or audioCarga, then polls audioEstado or
 * audioRta until the meters settle. The last test checks that BancoBiquad filters exactly as each
 * chain's own ProcessarEq does.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using DorveFen.Motor;
using Xunit;

namespace DorveFen.Tests.MotorAudio;

// O caminho de áudio do motor pelos pedidos do app, com as saídas em "nulo" (lidas no ritmo do relógio).
public class MotorAudioTests
{
    static JsonElement J(string s) => JsonDocument.Parse(s).RootElement;

    /// <summary>
    /// Reads a numeric node as a double whatever its stored CLR type. A non-number becomes NaN, so
    /// any comparison against it is false.
    /// </summary>
    static double N(JsonNode? n) => n!.GetValueKind() == JsonValueKind.Number ? Convert.ToDouble(n.AsValue().GetValue<object>()) : double.NaN;

    /// <summary>Pede audioEstado até a condição valer (no máximo 5 s) e devolve o último estado.</summary>
    static JsonObject Ate(AudioMotor a, Func<JsonObject, bool> ok)
    {
        var sw = Stopwatch.StartNew();
        while (true)
        {
            var e = a.Pedido("audioEstado", J("{}"));
            // Metering fields may not exist yet in early states, so a null dereference inside the
            // condition only means "not ready".
            try { if (ok(e)) return e; } catch (NullReferenceException) { }
            // After 5 s the last state is returned anyway, so the assertions that follow report
            // the real values.
            if (sw.ElapsedMilliseconds > 5000) return e;
            Thread.Sleep(10);
        }
    }

    [Fact]
    public void TesteTocaNaSaidaPedidaNoNivelPedido()
    {
        using var a = new AudioMotor();
        // fone takes its source from pfl, so a tone sent to pa must leave fone at -120.
        var r = a.Pedido("audio", J("""{"saidas":[{"id":"pa","dispositivo":"nulo"},{"id":"fone","fonte":"pfl","dispositivo":"nulo"}]}"""));
        Assert.True(r["ok"]!.GetValue<bool>());
        Assert.True(a.Pedido("audioTeste", J("""{"saida":"pa","tipo":"tom","db":-20,"s":2}"""))["ok"]!.GetValue<bool>());
        var e = Ate(a, e => N(e["saidas"]!["pa"]!["vu"]!["picoL"]) > -21);
        var pa = e["saidas"]!["pa"]!;
        Assert.InRange(N(pa["vu"]!["picoL"]), -20.5, -19.5);
        Assert.InRange(N(pa["vu"]!["picoR"]), -20.5, -19.5);
        Assert.Equal("tom", pa["teste"]!.GetValue<string>());
        Assert.Equal("ok", pa["placa"]!["estado"]!.GetValue<string>());
        Assert.Equal("nulo", pa["placa"]!["dispositivo"]!.GetValue<string>());
        Assert.Equal(-120, N(e["saidas"]!["fone"]!["vu"]!["picoL"]));
        // This only checks that faltas reads as a long.
        pa["faltas"]!.GetValue<long>();   // o soak soma as faltas como long
        Assert.False(a.Pedido("audioTeste", J("""{"saida":"nenhuma"}"""))["ok"]!.GetValue<bool>());
    }

    [Fact]
    public void GateFechaAbaixoDoLimiarECompressorReduzAcima()
    {
        using var a = new AudioMotor();
        a.Pedido("audio", J("""
            {"saidas":[{"id":"pa","dispositivo":"nulo"}],
             "canais":{"carga1":{"dsp":{"comp":{"on":true,"limiar":-30,"razao":4,"joelhoDb":0,"ataqueMs":1}}},
                       "carga3":{"dsp":{"gate":{"on":true,"limiar":-6,"segurarMs":0,"retornoMs":5}}}}}
            """));
        // carga1 e carga3 tocam um tom de pico −18 dBFS: acima do limiar do compressor, abaixo do do gate.
        a.Pedido("audioCarga", J("""{"canais":3,"segundos":10}"""));
        // Waits until the compressor shows more than 8 dB of reduction and carga3's gate has
        // closed with its meter below -60.
        var e = Ate(a, e => N(e["canais"]!["carga1"]!["comp"]) > 8 && N(e["canais"]!["carga3"]!["gate"]) == 0 && N(e["canais"]!["carga3"]!["vu"]!["picoL"]) < -60);
        // (−18 − (−30)) × (1 − 1/4) = 9 dB
        Assert.InRange(N(e["canais"]!["carga1"]!["comp"]), 8, 9.5);
        // carga1 has no gate configured and reports -1, while carga3's closed gate reads 0.
        Assert.Equal(-1, N(e["canais"]!["carga1"]!["gate"]));
        Assert.Equal(0, N(e["canais"]!["carga3"]!["gate"]));
        Assert.True(N(e["canais"]!["carga3"]!["vu"]!["picoL"]) < -60);
        Assert.Equal(0, N(e["canais"]!["carga3"]!["comp"]));
    }

    [Fact]
    public void DuckingAbaixaOAlvoEnquantoOGatilhoToca()
    {
        using var a = new AudioMotor();
        a.Pedido("audio", J("""
            {"saidas":[{"id":"pa","dispositivo":"nulo"}],
             "ducking":[{"gatilho":"carga1","alvo":"carga2","quantoDb":-12,"ataqueMs":5,"retornoMs":5,"segurarMs":0}]}
            """));
        // Two load channels play for 1 s: carga1 is the trigger and carga2 the target, so the duck
        // releases when the load stops.
        a.Pedido("audioCarga", J("""{"canais":2,"segundos":1}"""));
        var e = Ate(a, e => N(e["canais"]!["carga2"]!["duckDb"]) < -11.5);
        Assert.InRange(N(e["canais"]!["carga2"]!["duckDb"]), -12.1, -11.5);
        Assert.Equal(0, N(e["canais"]!["carga1"]!["duckDb"]));
        // A carga acaba: sem gatilho, o alvo volta.
        e = Ate(a, e => N(e["canais"]!["carga2"]!["duckDb"]) > -0.5);
        Assert.InRange(N(e["canais"]!["carga2"]!["duckDb"]), -0.5, 0);
    }

    [Fact]
    public void RtaMostraOPicoDoTomDeTeste()
    {
        using var a = new AudioMotor();
        a.Pedido("audio", J("""{"saidas":[{"id":"pa","dispositivo":"nulo"}]}"""));
        a.Pedido("audioTeste", J("""{"saida":"pa","tipo":"tom","db":-20,"s":3}"""));
        // Index of the 1 kHz band among the RTA centres; the test tone's peak is expected in this
        // band.
        int k1000 = Array.IndexOf(Rta.Centros, 1000.0);
        var sw = Stopwatch.StartNew();
        JsonObject r;
        do
        {
            Thread.Sleep(20);
            r = a.Pedido("audioRta", J("""{"vista":"saida:pa"}"""));
        } while ((r["de"]?.GetValue<string>() != "saida:pa" || N(r["bandas"]![k1000]) < -30) && sw.ElapsedMilliseconds < 5000);
        Thread.Sleep(100);
        r = a.Pedido("audioRta", J("{}"));
        Assert.Equal("saida:pa", r["vista"]!.GetValue<string>());
        var b = r["bandas"]!.AsArray().Select(N).ToArray();
        Assert.Equal(Rta.Centros.Length, b.Length);
        Assert.Equal(k1000, Array.IndexOf(b, b.Max()));
        // seno de −20 dBFS: a faixa soma o lóbulo da janela de Hann (+1,8 dB)
        Assert.InRange(b[k1000], -20, -16.5);
        // The bands three steps away on each side must be more than 30 dB lower, so the energy
        // stays in one band.
        Assert.True(b[k1000] - b[k1000 - 3] > 30 && b[k1000] - b[k1000 + 3] > 30);
    }

    [Fact]
    public void BancoBiquadIgualAoProcessarEqDeCadaCadeia()
    {
        // Five EQ setups mix graphic gains and parametric filters of each type, so the bank runs
        // chains of different lengths together.
        string[] cfgs =
        [
            """{"graf":[3,-2,1,-1,2,-3,1,2,-2,1],"param":[{"tipo":"passaAltas","freq":60},{"tipo":"grave","freq":120,"ganho":2},{"tipo":"pico","freq":900,"ganho":-3,"q":1.5},{"tipo":"pico","freq":3000,"ganho":2,"q":2},{"tipo":"agudo","freq":9000,"ganho":-2},{"tipo":"passaBaixas","freq":18000}]}""",
            """{"param":[{"tipo":"pico","freq":1000,"ganho":6}]}""",
            """{"graf":[0,0,4,0,0,-5,0,0,6,0]}""",
            """{"param":[{"tipo":"passaAltas","freq":80},{"tipo":"passaBaixas","freq":12000}]}""",
            """{"param":[{"tipo":"grave","freq":100,"ganho":-4},{"tipo":"notch","freq":50,"q":5},{"tipo":"agudo","freq":8000,"ganho":3},{"tipo":"pico","freq":2500,"ganho":-6,"q":0.7}]}""",
        ];
        var banco = new BancoBiquad();
        // Two identical sets of chains are built: one feeds the shared bank and the other runs
        // ProcessarEq alone, so both start from the same state.
        var ca = cfgs.Select(c => { var d = new CadeiaDsp(); d.Configurar(DspCfg.De(J(c)), 48000); return d; }).ToArray();
        var cb = cfgs.Select(c => { var d = new CadeiaDsp(); d.Configurar(DspCfg.De(J(c)), 48000); return d; }).ToArray();
        var rng = new Random(7);
        for (int bloco = 0; bloco < 3; bloco++)
        {
            var l = new float[cfgs.Length][]; var r = new float[cfgs.Length][];
            var l2 = new float[cfgs.Length][]; var r2 = new float[cfgs.Length][];
            // The bank is cleared and refilled for each of three blocks, so the results must keep
            // matching past the first block.
            banco.Limpar();
            for (int k = 0; k < cfgs.Length; k++)
            {
                l[k] = new float[Mixer.Bloco]; r[k] = new float[Mixer.Bloco];
                // Left is noise in ±0.5. Right is a sine whose phase continues across blocks and
                // whose frequency grows with k.
                for (int i = 0; i < Mixer.Bloco; i++) { l[k][i] = (float)(rng.NextDouble() - 0.5); r[k][i] = (float)Math.Sin(0.05 * (i + bloco * Mixer.Bloco) * (k + 1)) * 0.5f; }
                l2[k] = (float[])l[k].Clone(); r2[k] = (float[])r[k].Clone();
                // Incluir only registers the buffers; they are filtered in place when Processar
                // runs.
                banco.Incluir(ca[k].Ativos, l[k], r[k]);
                cb[k].ProcessarEq(l2[k], r2[k], Mixer.Bloco);
            }
            banco.Processar(Mixer.Bloco);
            for (int k = 0; k < cfgs.Length; k++)
                for (int i = 0; i < Mixer.Bloco; i++)
                {
                    // Exact float equality: the bank must compute bit for bit what each chain
                    // computes.
                    Assert.Equal(l2[k][i], l[k][i]);
                    Assert.Equal(r2[k][i], r[k][i]);
                }
        }
    }
}
