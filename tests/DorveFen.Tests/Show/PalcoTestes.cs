/*
 * Sets the stage state through the route and then reads it over HTTP. GET /palco/estado with the
 * matching c query code returns 200 with the state under "e", and any other code gets 403. The
 * listener is switched off in finally.
 */
using Xunit;
using System.Text.Json;

namespace DorveFen.Tests.Show;

[Collection("Show")]
public class PalcoTestes
{
    [Fact]
    public void EstadoRespondeComOCodigo()
    {
        Palco.Rota("POST", "palco/estado", Pagina.J(new { cena = "abertura" }));
        int porta = Pagina.PortaTcp();
        Palco.Rota("POST", "palco/rede", Pagina.J(new { on = true, porta, codigo = "654321" }));
        try
        {
            using var http = Pagina.Http(porta);
            var certo = http.GetAsync("/palco/estado?c=654321").GetAwaiter().GetResult();
            Assert.Equal(200, (int)certo.StatusCode);
            var e = JsonDocument.Parse(certo.Content.ReadAsStringAsync().GetAwaiter().GetResult()).RootElement;
            Assert.Equal("abertura", e.GetProperty("e").GetProperty("cena").GetString());
            Assert.Equal(403, (int)http.GetAsync("/palco/estado?c=111111").GetAwaiter().GetResult().StatusCode);
        }
        finally { Palco.Rota("POST", "palco/rede", Pagina.J(new { on = false })); }
    }
}
