/*
 * Checks the discovery file motor.json, which Servidor writes into its data folder and removes
 * again. xUnit makes a new instance per test, so each test gets its own temporary folder, which
 * Dispose deletes recursively.
 */
using Xunit;
using System.Text.Json;
using DorveFen.Motor;

namespace DorveFen.Tests.MotorVideo;

using Motor = DorveFen.Motor.Motor;

public sealed class ServidorTests : IDisposable
{
    readonly string dados = Directory.CreateTempSubdirectory("dorvefen-motor-").FullName;

    public void Dispose() => Directory.Delete(dados, true);

    [Fact]
    public void GravaEApagaADescoberta()
    {
        const string pipe = "DorveFen.Motor.00112233445566778899aabbccddeeff";
        var s = new Servidor(pipe, new Motor(), dados);
        string arq = Path.Combine(dados, "motor.json");

        // The file is expected to carry this process's id, the pipe name, protocol 5 and sombra
        // false, and to leave no .tmp file behind once written.
        s.GravarDescoberta();
        using (var d = JsonDocument.Parse(File.ReadAllText(arq)))
        {
            var r = d.RootElement;
            Assert.Equal(Environment.ProcessId, r.GetProperty("pid").GetInt32());
            Assert.Equal(pipe, r.GetProperty("pipe").GetString());
            Assert.Equal(5, r.GetProperty("protocolo").GetInt32());
            Assert.False(r.GetProperty("sombra").GetBoolean());
        }
        Assert.False(File.Exists(arq + ".tmp"));

        s.ApagarDescoberta();
        Assert.False(File.Exists(arq));
    }

    [Fact]
    public void NaoApagaADescobertaDeOutroProcesso()
    {
        string arq = Path.Combine(dados, "motor.json");
        File.WriteAllText(arq, "{\"pid\":1,\"pipe\":\"x\"}");
        // The file names pid 1, not this process, so ApagarDescoberta must leave it in place.
        new Servidor("DorveFen.Motor.0123456789abcdef", new Motor(), dados).ApagarDescoberta();
        Assert.True(File.Exists(arq));
    }
}
