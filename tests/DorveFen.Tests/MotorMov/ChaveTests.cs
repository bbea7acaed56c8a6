/*
 * These tests exercise the chave request by calling Servidor's private Chave method through
 * reflection. Linha builds a one-off server, a channel writing into a memory stream, and a line
 * that carries the video id and a base64 key. It then parses what the server wrote back.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DorveFen.Motor;
using Xunit;

namespace DorveFen.Tests.MotorMov;

/// <summary>O pedido "chave", que o Servidor atende na linha crua do canal (CanalLinhas.Bruta), antes do JSON.</summary>
public sealed class ChaveTests
{
    static readonly MethodInfo Chave = typeof(Servidor).GetMethod("Chave", BindingFlags.NonPublic | BindingFlags.Instance)!;

    /// <summary>Entrega a linha ao Servidor e devolve a resposta que ele escreveu no canal.</summary>
    static (bool tratou, JsonElement r) Linha(string id, byte[] chave)
    {
        var srv = new Servidor("DorveFen.Motor.teste", new global::DorveFen.Motor.Motor(), "");
        var saida = new MemoryStream();
        // CanalLinhas is compiled into both exes; the motor's is the one Chave takes.
        var canal = Activator.CreateInstance(Chave.GetParameters()[0].ParameterType, saida)!;
        var linha = Encoding.UTF8.GetBytes($$"""{"t":"chave","id":7,"video":"{{id}}","chave":"{{Convert.ToBase64String(chave)}}"}""");
        // The returned bool says whether Chave handled the line itself.
        bool tratou = (bool)Chave.Invoke(srv, [canal, (ReadOnlyMemory<byte>)linha])!;
        return (tratou, JsonDocument.Parse(saida.ToArray()).RootElement);
    }

    [Fact]
    public void ChaveVaiParaOChaveiroEARespostaContaAsChaves()
    {
        var id = "banco:" + Guid.NewGuid().ToString("N");
        var chave = RandomNumberGenerator.GetBytes(32);
        try
        {
            var (tratou, r) = Linha(id, chave);
            Assert.True(tratou);
            Assert.Equal(("r", 7, true), (r.GetProperty("t").GetString(), r.GetProperty("id").GetInt32(), r.GetProperty("ok").GetBoolean()));
            // chaves counts the keys held, so it is at least 1 after this one; other tests may
            // have added more.
            Assert.True(r.GetProperty("chaves").GetInt32() >= 1);
            // Chaveiro is static, so the finally block removes the key to keep other tests
            // unaffected.
            Assert.Equal(chave, Chaveiro.Usar(id, k => k.Dados.ToArray()));
        }
        finally { Chaveiro.Esquecer(id); }
        Assert.False(Chaveiro.Tem(id));
    }

    [Fact]
    public void ChaveCurtaOuBancoBloqueadoSaoRecusados()
    {
        var id = "banco:" + Guid.NewGuid().ToString("N");
        var (_, r) = Linha(id, RandomNumberGenerator.GetBytes(16));
        Assert.Equal("chave inválida (precisa de 32 bytes)", r.GetProperty("erro").GetString());
        // Bloqueado is global and is reset in finally, so a failing call cannot leave it set.
        Chaveiro.Bloqueado = true;
        try { r = Linha(id, RandomNumberGenerator.GetBytes(32)).r; }
        finally { Chaveiro.Bloqueado = false; }
        Assert.Equal("a permissão do Banco de Vídeos não está valendo", r.GetProperty("erro").GetString());
        Assert.False(Chaveiro.Tem(id));
    }
}
