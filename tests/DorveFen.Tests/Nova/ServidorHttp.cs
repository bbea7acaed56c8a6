using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace DorveFen.Tests.Nova;

/// <summary>Um servidor HTTP em 127.0.0.1 para os testes: responde pelo que a função devolve e
/// guarda cada pedido (método, caminho com a consulta, cabeçalhos e corpo).</summary>
public sealed class ServidorHttp : IDisposable
{
    /// <summary>
    /// Caminho holds the path together with the query, so handlers match on strings such as
    /// "/x?nodeId=1".
    /// </summary>
    public sealed record Pedido(string Metodo, string Caminho, WebHeaderCollection Cabecalhos, string Corpo);

    private readonly HttpListener l = new();
    private readonly Func<Pedido, (int Status, string Tipo, string Corpo)> responder;
    public ConcurrentQueue<Pedido> Pedidos { get; } = new();
    public int Porta { get; }

    /// <summary>Porta 0: uma livre, escolhida agora.</summary>
    public ServidorHttp(Func<Pedido, (int, string, string)> responder, int porta = 0)
    {
        this.responder = responder;
        // Port 0 is resolved by opening a TcpListener on an ephemeral port, reading the port and
        // stopping the listener. The HttpListener prefix then names a concrete port, which Porta
        // hands to the tests.
        if (porta == 0)
        {
            var t = new TcpListener(IPAddress.Loopback, 0);
            t.Start();
            porta = ((IPEndPoint)t.LocalEndpoint).Port;
            t.Stop();
        }
        Porta = porta;
        l.Prefixes.Add($"http://127.0.0.1:{porta}/");
        l.Start();
        _ = Task.Run(Atender);
    }

    /// <summary>A resposta da API da linha Pro: {code, data}.</summary>
    public static (int, string, string) Api(string data, int code = 0) =>
        (200, "application/json", $"{{\"code\":{code},\"msg\":\"{(code == 0 ? "ok" : "erro")}\",\"data\":{data}}}");

    private async Task Atender()
    {
        // Requests are handled one after another, so a slow handler delays the next request.
        while (l.IsListening)
        {
            HttpListenerContext c;
            // GetContextAsync throws once the listener is stopped or closed, which ends the loop.
            try { c = await l.GetContextAsync(); }
            catch (Exception) { return; }
            using var leitor = new StreamReader(c.Request.InputStream, Encoding.UTF8);
            var p = new Pedido(c.Request.HttpMethod, c.Request.Url!.PathAndQuery, (WebHeaderCollection)c.Request.Headers, await leitor.ReadToEndAsync());
            // The request is queued before the handler runs, so it is recorded even if the handler
            // or the write fails.
            Pedidos.Enqueue(p);
            var (status, tipo, corpo) = responder(p);
            var b = Encoding.UTF8.GetBytes(corpo);
            c.Response.StatusCode = status;
            c.Response.ContentType = tipo;
            c.Response.ContentLength64 = b.Length;
            // Write errors are ignored, for example when the client has already gone.
            try { await c.Response.OutputStream.WriteAsync(b); c.Response.Close(); } catch (Exception) { }
        }
    }

    /// <summary>
    /// ObjectDisposedException is ignored in case the listener was already closed.
    /// </summary>
    public void Dispose() { try { l.Stop(); l.Close(); } catch (ObjectDisposedException) { } }
}
