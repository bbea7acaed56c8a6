/*
 * Checks that a deck button press over HTTP is queued only when the X-Deck-Codigo header matches
 * the code given when the listener was switched on. The finally block switches the listener off
 * even if an assert fails.
 */
using Xunit;
using System.Text;

namespace DorveFen.Tests.Show;

[Collection("Show")]
public class DeckTestes
{
    [Fact]
    public void AcaoComCodigoEntraNaFila()
    {
        Pagina.Publicar();
        int porta = Pagina.PortaTcp();
        Pagina.J(Deck.Rota("POST", "deck/rede", Pagina.J(new { on = true, porta, codigo = "123456" }))!);
        try
        {
            using var http = Pagina.Http(porta);
            int Apertar(string codigo)
            {
                var m = new HttpRequestMessage(HttpMethod.Post, "/deck/acao")
                { Content = new StringContent("""{"d":"","b":"b1"}""", Encoding.UTF8, "application/json") };
                m.Headers.Add("X-Deck-Codigo", codigo);
                return (int)http.Send(m).StatusCode;
            }
            // A wrong code gets 403 and queues nothing. The right code gets 200 and queues one
            // take carrying the button id from the body.
            Assert.Equal(403, Apertar("654321"));
            Assert.Empty(Pagina.Publicar());
            Assert.Equal(200, Apertar("123456"));
            var c = Assert.Single(Pagina.Publicar());
            Assert.Equal(("take", "b1"), (c.GetProperty("acao").GetString(), c.GetProperty("botao").GetString()));
        }
        finally { Deck.Rota("POST", "deck/rede", Pagina.J(new { on = false })); }
    }
}
