/*
 * Opens a moderated local audience session on a listener that has a code for questions. It posts
 * one question over HTTP with the X-DorveFen-Codigo header, then reads it back from the estado
 * route as the single question, with status "nova" and origin "rede".
 */
using Xunit;
using System.Text;

namespace DorveFen.Tests.Show;

[Collection("Show")]
public class PlateiaTestes
{
    [Fact]
    public void PerguntaChegaNaModeracao()
    {
        int porta = Pagina.PortaTcp();
        Plateia.Rota("POST", "plateia/rede", Pagina.J(new { on = true, porta, codigos = new { pergunta = "123456" } }));
        Plateia.Rota("POST", "plateia/abrir", Pagina.J(new { modo = "local", titulo = "Teste", moderacao = true, limpar = true }));
        try
        {
            using var http = Pagina.Http(porta);
            var m = new HttpRequestMessage(HttpMethod.Post, "/pergunta/enviar")
            { Content = new StringContent("""{"texto":"Qual é o plano?","nome":"Ana"}""", Encoding.UTF8, "application/json") };
            m.Headers.Add("X-DorveFen-Codigo", "123456");
            Assert.Equal(200, (int)http.Send(m).StatusCode);
            var p = Assert.Single(Pagina.J(Plateia.Rota("GET", "plateia/estado", default)!).GetProperty("perguntas").EnumerateArray());
            Assert.Equal(("Qual é o plano?", "nova", "rede"),
                (p.GetProperty("texto").GetString(), p.GetProperty("status").GetString(), p.GetProperty("origem").GetString()));
        }
        finally
        {
            // Both teardown calls run even when an assert fails, so the session is closed before
            // the listener goes off.
            Plateia.Rota("POST", "plateia/fechar", default);
            Plateia.Rota("POST", "plateia/rede", Pagina.J(new { on = false }));
        }
    }
}
