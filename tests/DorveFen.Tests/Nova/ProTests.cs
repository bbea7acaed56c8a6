/*
 * Tests the Pro line against two local HTTP servers. One plays the device's REST API and home page
 * on a free port; the other plays the device-list service on the fixed port 19999 and lists the
 * device with the first server's port. The route test searches, opens with a password and writes a
 * layer, then inspects the recorded requests; the error test uses ProCliente directly; the last
 * test calls the embedded probe and list routes. Each test builds and disposes both servers, so
 * port 19999 is bound and released once per test.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using DorveFen.Nova.Pro;
using Xunit;
using static DorveFen.Tests.Nova.Ambiente;

namespace DorveFen.Tests.Nova;

/// <summary>A linha Pro pela API REST, o UCenter (127.0.0.1:19999, porta que o código fixa) e a
/// sondagem da página do aparelho, contra servidores HTTP em 127.0.0.1.</summary>
[Collection("Nova")]
public sealed class ProTests : IDisposable
{
    private readonly Ambiente amb = new(recursosTeste: false);
    private readonly ServidorHttp aparelho;
    private readonly ServidorHttp ucenter;

    public ProTests()
    {
        // Requests are routed by path plus query. Login hands out token t1 only when the body
        // contains "certa" and returns code 10003 otherwise; unknown paths get 404.
        aparelho = new ServidorHttp(p => p.Caminho switch
        {
            "/unico/v1/node/summary?nodeId=1" => ServidorHttp.Api("""{"sn":"PRO123","modelId":25131,"version":"V1.2.3","general":{"name":"Palco"}}"""),
            "/unico/v1/user/login" => p.Corpo.Contains("\"certa\"") ? ServidorHttp.Api("""{"token":"t1"}""") : ServidorHttp.Api("null", 10003),
            "/unico/v1/layer/window" => ServidorHttp.Api("null"),
            "/" => (200, "text/html", "<html><title>NovaStar Unico</title></html>"),
            _ => (404, "text/plain", "não"),
        });
        // This server is built after aparelho because its listing embeds aparelho.Porta, and it is
        // given the fixed port 19999 instead of 0.
        ucenter = new ServidorHttp(p => p.Caminho == "/unico/v1/ucenter/device-list?clientType=0"
            ? ServidorHttp.Api($$"""{"list":[{"SN":"PRO123","ip":"127.0.0.1","modelId":25131,"deviceName":"Palco","protocols":[{"linkType":"http","port":{{aparelho.Porta}}}]}]}""")
            : (404, "text/plain", "não"), 19999);
    }

    public void Dispose()
    {
        amb.Dispose();
        aparelho.Dispose();
        // Disposing frees port 19999 so the next test's constructor can bind it again.
        ucenter.Dispose();
    }

    [Fact]
    public void ProcurarAbrirComASenhaECamada()
    {
        var achou = Rota("POST", "nova/procurar");
        // A search without an address finds the device through the list service; Single fails if
        // more than one pro entry shows up.
        var pro = achou.GetProperty("aparelhos").EnumerateArray().Single(a => a.GetProperty("Linha").GetString() == "pro");
        // The Id is "pro:" plus the serial, the model comes from modelId 25131, and the address
        // uses the port the list advertised.
        Assert.Equal(("pro:PRO123", "VX1000 Pro", "127.0.0.1:" + aparelho.Porta, "V1.2.3"),
            (pro.GetProperty("Id").GetString(), pro.GetProperty("Modelo").GetString(), pro.GetProperty("Endereco").GetString(), pro.GetProperty("Firmware").GetString()));

        // A wrong password gets code 10003 from the server, and the route reports it as a refused
        // password.
        var errada = Rota("POST", "nova/abrir", new { id = "pro:PRO123", senha = "errada" });
        Assert.False(Ok(errada));
        Assert.Contains("recusou a senha", Erro(errada));

        Assert.True(Ok(Rota("POST", "nova/abrir", new { id = "pro:PRO123", senha = "certa" })));
        var camada = Rota("POST", "nova/camada", new { acao = "janela", layerId = 2, x = 10, y = 20, w = 640, h = 360 });
        Assert.True(Ok(camada), camada.ToString());
        // The layer write must be a PUT that carries the login token as a header and an exact
        // Content-Length (the body is ASCII, so characters equal bytes). In its body, w and h
        // become width and height.
        var put = aparelho.Pedidos.Single(p => p.Caminho == "/unico/v1/layer/window");
        Assert.Equal(("PUT", "t1"), (put.Metodo, put.Cabecalhos["token"]));
        Assert.Equal(put.Corpo.Length.ToString(), put.Cabecalhos["Content-Length"]);
        var corpo = JsonDocument.Parse(put.Corpo).RootElement;
        Assert.Equal((2, 10, 20, 640, 360), (corpo.GetProperty("layerId").GetInt32(), corpo.GetProperty("x").GetInt32(),
            corpo.GetProperty("y").GetInt32(), corpo.GetProperty("width").GetInt32(), corpo.GetProperty("height").GetInt32()));
    }

    [Fact]
    public async Task ErroApi_SenhaRecusadaEPortaFechada()
    {
        using var c = new ProCliente("127.0.0.1", aparelho.Porta, "http");
        // ProCliente turns the refused login into code -2.
        Assert.Equal(-2, (await Assert.ThrowsAsync<ProCliente.ErroApi>(() => c.Entrar("errada"))).Code);

        // A free port, released at once so the connection is refused.
        var t = new TcpListener(IPAddress.Loopback, 0);
        t.Start();
        var porta = ((IPEndPoint)t.LocalEndpoint).Port;
        t.Stop();
        using var fechada = new ProCliente("127.0.0.1", porta, "http");
        // A connection failure becomes code -4 and is also logged in UltimosErros with the port
        // number.
        Assert.Equal(-4, (await Assert.ThrowsAsync<ProCliente.ErroApi>(() => fechada.Get("node/summary?nodeId=1", 2))).Code);
        Assert.Contains(ProCliente.UltimosErros(), l => l.Contains(porta.ToString()));
    }

    [Fact]
    public void Unico_SondarAPaginaEOUCenter()
    {
        // Rota returns an object; serialising it to a JsonElement lets the test read its
        // properties by name. The probe must find the device page at the root URL of the device's
        // port.
        var sonda = JsonSerializer.SerializeToElement(UnicoEmbutido.Rota("POST", "unico/web/sondar",
            JsonSerializer.SerializeToElement(new { ip = "127.0.0.1" })));
        Assert.Equal($"http://127.0.0.1:{aparelho.Porta}/", sonda.GetProperty("pagina").GetString());

        var uc = JsonSerializer.SerializeToElement(UnicoEmbutido.Rota("GET", "unico/ucenter", default));
        Assert.True(uc.GetProperty("responde").GetBoolean());
        var a = uc.GetProperty("aparelhos")[0];
        Assert.Equal(("PRO123", "VX1000 Pro"), (a.GetProperty("sn").GetString(), a.GetProperty("modelo").GetString()));
    }
}
