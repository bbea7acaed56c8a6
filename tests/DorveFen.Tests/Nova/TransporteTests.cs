using System.Net;
using System.Net.Sockets;
using DorveFen.Nova.Classic;
using Xunit;

namespace DorveFen.Tests.Nova;

/// <summary>O transporte TCP e o caminho duplo (rede com o USB de reserva), contra simuladores em 127.0.0.1.</summary>
[Collection("Nova")]
public sealed class TransporteTests : IAsyncLifetime
{
    private readonly SimuladorClassico rede = new(), reserva = new();

    public Task InitializeAsync()
    {
        rede.Iniciar();
        reserva.Iniciar();
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        await rede.DisposeAsync();
        await reserva.DisposeAsync();
    }

    [Fact]
    public async Task TransporteTcp_RecusaPrazoRespostaAtrasadaEQueda()
    {
        // A free port is obtained and released at once, so the connection is refused.
        var fechada = new TcpListener(IPAddress.Loopback, 0);
        fechada.Start();
        var porta = ((IPEndPoint)fechada.LocalEndpoint).Port;
        fechada.Stop();
        var recusa = await Assert.ThrowsAsync<ErroClassico>(() => TransporteTcp.Conectar("127.0.0.1", porta, 1000, default));
        Assert.Equal("recusou", recusa.Motivo);

        await using var cli = new ClienteClassico(await TransporteTcp.Conectar("127.0.0.1", rede.PortaTcp, 1000, default));
        // A resposta que chega depois do prazo não pode ser tomada pela do pedido seguinte.
        rede.AtrasoProgramaRxMs = 300;
        // A 300 ms delay on the simulated receiver reply makes this read end with the reason
        // "tempo".
        var tempo = await Assert.ThrowsAsync<ErroClassico>(() => cli.Ler(TipoDestino.Receptora, 0, 0, 0x08000000, 16, default, 100, 1));
        Assert.Equal("tempo", tempo.Motivo);
        // The next read must get its own answer: the model register, read little-endian, gives
        // 25100 and not the stale reply.
        var id = await cli.LerProcessadora(Reg.Modelo, 2);
        Assert.Equal(25100, id[0] | id[1] << 8);

        rede.DerrubarConexoes();
        var caiu = await Assert.ThrowsAsync<ErroClassico>(() => cli.LerProcessadora(Reg.Modelo, 2));
        // Either reason is accepted for a dropped connection.
        Assert.Contains(caiu.Motivo, new[] { "caiu", "fechou" });
    }

    [Fact]
    public async Task CaminhoDuplo_ARedeCaiEOPedidoSegueNoUsbDeReserva()
    {
        var serie = Convert.ToHexString(rede.Serie);
        // The "usb" leg here is a TCP connection to the second simulator, labelled reserva.
        var usb = await TransporteTcp.Conectar("127.0.0.1", reserva.PortaTcp, 1000, default);
        var dup = new CaminhoDuplo(await TransporteTcp.Conectar("127.0.0.1", rede.PortaTcp, 1000, default),
            "127.0.0.1", rede.PortaTcp, serie, usb, "reserva");
        await using var cli = new ClienteClassico(dup);
        // The first read goes over the network: rede serves one connection and reserva records no
        // switch.
        await cli.LerProcessadora(Reg.Serie, 8);
        Assert.Equal(("tcp", 1, 0), (dup.Tipo, rede.ConexoesAtendidas, reserva.Trocas));

        rede.DerrubarConexoes();
        // After rede drops, the same read succeeds through the reserve with the same serial. The
        // switch is counted once on each side, and RedeCaida is set.
        Assert.Equal(serie, Convert.ToHexString(await cli.LerProcessadora(Reg.Serie, 8)));
        Assert.Equal(("usb", 1, true), (dup.Tipo, dup.Trocas, dup.RedeCaida));
        Assert.Equal(1, reserva.Trocas);

        // Sem a reserva também, não há caminho.
        reserva.DerrubarConexoes();
        // With both paths down, the read fails with sem-conexao.
        var sem = await Assert.ThrowsAsync<ErroClassico>(() => cli.LerProcessadora(Reg.Serie, 8));
        Assert.Equal("sem-conexao", sem.Motivo);
    }
}
