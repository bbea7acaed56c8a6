/*
 * Builds raw Art-Net and sACN packets by hand. It checks that a DMX frame on UDP selects a scene
 * and that the sACN reader rejects frames it must not use. In the theory, the first packet sets 0
 * as a baseline, and the change to 5 on channel 3 must publish "cena" with n = 5, tagged with the
 * loopback sender. The teardown posts an empty configuration whatever the asserts do.
 */
using Xunit;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace DorveFen.Tests.Show;

[Collection("Show")]
public class DmxTestes
{
    static byte[] ArtDmx(byte cena)
    {
        // Only the header fields the reader checks are set. Every other byte stays zero, including
        // the universe, which matches the universo 0 the test configures.
        var p = new byte[18 + 512];
        Encoding.ASCII.GetBytes("Art-Net\0").CopyTo(p, 0);
        p[9] = 0x50;                 // OpDmx, little-endian
        p[11] = 14;                  // versão do protocolo
        p[16] = 0x02;                // 512 canais, big-endian
        p[18 + 2] = cena;            // canal 3 do perfil no endereço 1
        return p;
    }

    static byte[] Sacn(byte cena, byte seq, byte opcoes = 0, byte inicio = 0)
    {
        // Offsets follow E1.31: CID at 22–37, priority at 108, sequence at 111, options at 112,
        // universe at 113–114 and start code at 125. The channel data starts at 126.
        var p = new byte[126 + 512];
        p[1] = 0x10;
        Encoding.ASCII.GetBytes("ASC-E1.17\0\0\0").CopyTo(p, 4);
        p[21] = 4;                   // raiz: dado E1.31
        // These CID bytes come back from Ler as the hex string Fonte.
        for (int i = 0; i < 16; i++) p[22 + i] = (byte)(0xA0 + i);
        p[43] = 2;                   // enquadramento: pacote de dados
        p[108] = 100;
        p[111] = seq;
        p[112] = opcoes;
        p[114] = 1;                  // universo 1
        p[117] = 2;
        p[118] = 0xA1;
        p[122] = 1;
        p[123] = 0x02; p[124] = 0x01; // 513 = código de início + 512 canais
        p[125] = inicio;
        p[126 + 2] = cena;
        return p;
    }

    [Theory]
    [InlineData("artnet")]
    [InlineData("sacn")]
    public void QuadroEscolheCena(string proto)
    {
        Pagina.Publicar();
        int porta = Pagina.PortaUdp();
        object cfg = proto == "artnet"
            ? new { artnet = new { on = true, porta, universo = 0, endereco = 1 } }
            : new { sacn = new { on = true, porta, universo = 1, endereco = 1 } };
        var r = Pagina.J(DmxRede.Rota("POST", "dmx/rede", Pagina.J(cfg)));
        Assert.True(r.GetProperty("ok").GetBoolean(), r.ToString());
        try
        {
            using var u = new UdpClient();
            var destino = new IPEndPoint(IPAddress.Loopback, porta);
            byte seq = 0;
            // Each sACN packet takes the next sequence number, starting at 1. Art-Net packets
            // differ only in the channel value.
            byte[] Pacote(byte cena) => proto == "artnet" ? ArtDmx(cena) : Sacn(cena, ++seq);
            u.Send(Pacote(0), destino);          // primeiro quadro: linha de base
            var c = Pagina.Esperar("cena", () => u.Send(Pacote(5), destino));
            Assert.Equal(5, c.GetProperty("arg").GetProperty("n").GetInt32());
            Assert.Equal("dmx:127.0.0.1", c.GetProperty("de").GetString());
        }
        finally { DmxRede.Rota("POST", "dmx/rede", Pagina.J(new { })); }
    }

    [Fact]
    public void SacnSoLeDadosDmxDaSaida()
    {
        var q = DorveFen.Sacn.Ler(Sacn(7, 9), out _)!;
        Assert.Equal(("sacn", 1, 512, 7, 100, 9), (q.Protocolo, q.Universo, q.Dados.Length, (int)q.Dados[2], q.Prioridade, q.Sequencia));
        Assert.Equal("A0A1A2A3A4A5A6A7A8A9AAABACADAEAF", q.Fonte);
        // Options 0x80 marks preview data and yields an explanatory message. A non-zero start code
        // is rejected. 300 bytes are fewer than the 513 values the header announces, and an
        // Art-Net packet lacks the ACN identifier.
        Assert.Null(DorveFen.Sacn.Ler(Sacn(7, 9, opcoes: 0x80), out var previa));
        Assert.Contains("pré-visualização", previa);
        Assert.Null(DorveFen.Sacn.Ler(Sacn(7, 9, inicio: 0xDD), out _));
        Assert.Null(DorveFen.Sacn.Ler(Sacn(7, 9).AsSpan(0, 300), out _));   // menor que a contagem
        Assert.Null(DorveFen.Sacn.Ler(ArtDmx(7), out _));
    }
}
