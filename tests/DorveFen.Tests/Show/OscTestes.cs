/*
 * Sends one OSC message to the UDP listener and expects a "take" tagged with the loopback sender.
 * The listener is switched off in finally.
 */
using Xunit;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace DorveFen.Tests.Show;

[Collection("Show")]
public class OscTestes
{
    static byte[] Texto(string s)
    {
        var b = Encoding.ASCII.GetBytes(s);
        // Every string gets at least one zero terminator. A 14-byte address grows to 16 bytes and
        // ",i" to 4.
        Array.Resize(ref b, (b.Length / 4 + 1) * 4);   // termina em \0 e completa até múltiplo de 4
        return b;
    }

    [Fact]
    public void MensagemDisparaTake()
    {
        Pagina.Publicar();
        int porta = Pagina.PortaUdp();
        var r = Pagina.J(OscRede.Rota("POST", "osc/rede", Pagina.J(new { on = true, porta }))!);
        Assert.True(r.GetProperty("ok").GetBoolean(), r.ToString());
        try
        {
            // The ",i" type tag means one 32-bit big-endian integer follows, here 1.
            var msg = Texto("/dorvefen/take").Concat(Texto(",i")).Concat(new byte[] { 0, 0, 0, 1 }).ToArray();
            using var u = new UdpClient();
            u.Send(msg, new IPEndPoint(IPAddress.Loopback, porta));
            var c = Pagina.Esperar("take");
            Assert.Equal("osc:127.0.0.1", c.GetProperty("de").GetString());
        }
        finally { OscRede.Rota("POST", "osc/rede", Pagina.J(new { on = false })); }
    }
}
