using Xunit;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace DorveFen.Tests.Show;

/// <summary>Os testes de show usam a fila externa do Deck, que é uma só: rodam em série.</summary>
[CollectionDefinition("Show", DisableParallelization = true)]
public sealed class ColecaoShow { }

/// <summary>O lado da página: publica o estado por deck/estado e recolhe os comandos da fila.</summary>
static class Pagina
{
    public const string Estado = """{"evId":"ev1","acoes":[{"id":"take"},{"id":"cena"},{"id":"panic","perigo":true}],"botoes":[{"id":"b1","acao":"take"}]}""";

    public static JsonElement J(object o) => JsonSerializer.SerializeToElement(o);

    public static JsonElement J(string json) => JsonDocument.Parse(json).RootElement.Clone();

    /// <summary>Publica o estado da página e recolhe os comandos da fila: os que a resposta traz
    /// (com o deck ligado) e os de deck/comandos, que a página pede quando a mesa a acorda.</summary>
    public static List<JsonElement> Publicar() =>
        new[] { Deck.Rota("POST", "deck/estado", J(Estado)), Deck.Rota("POST", "deck/comandos", default) }
            .SelectMany(r => J(r!).GetProperty("cmds").EnumerateArray()).ToList();

    /// <summary>Publica de novo até chegar um comando com essa ação (no máximo 5 s).</summary>
    public static JsonElement Esperar(string acao, Action? entre = null)
    {
        var fim = DateTime.UtcNow.AddSeconds(5);
        while (DateTime.UtcNow < fim)
        {
            foreach (var c in Publicar())
                if (c.GetProperty("acao").GetString() == acao) return c;
            entre?.Invoke();
            Thread.Sleep(30);
        }
        throw new Xunit.Sdk.XunitException("nenhum comando " + acao + " na fila");
    }

    public static int PortaUdp()
    {
        using var u = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)u.Client.LocalEndPoint!).Port;
    }

    public static int PortaTcp()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int p = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return p;
    }

    public static HttpClient Http(int porta) => new() { BaseAddress = new Uri($"http://127.0.0.1:{porta}"), Timeout = TimeSpan.FromSeconds(5) };
}
