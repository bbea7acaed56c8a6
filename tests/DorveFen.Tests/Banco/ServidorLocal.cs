/*
 * Runs an HttpListener on loopback at a port from PortaTcp, serving requests on a background loop
 * until disposed. Each request is logged in Pedidos as method plus path, under a lock because the
 * loop runs on another thread. The reply uses the status, type and body that Responder returns for
 * that string, and the default reply is 404.
 */
using System.Net;
using System.Text;

namespace DorveFen.Tests.Banco;

/// <summary>Um servidor HTTP em 127.0.0.1, numa porta livre, que responde com o que o teste mandar e anota os pedidos.</summary>
sealed class ServidorLocal : IDisposable
{
    readonly HttpListener http = new();
    public readonly string Url;
    public readonly List<string> Pedidos = new();
    public Func<string, (int Codigo, string Tipo, string Corpo)> Responder = _ => (404, "text/plain", "");

    public ServidorLocal()
    {
        Url = "http://127.0.0.1:" + Show.Pagina.PortaTcp();
        http.Prefixes.Add(Url + "/");
        http.Start();
        _ = Task.Run(Atender);
    }

    async Task Atender()
    {
        while (http.IsListening)
        {
            HttpListenerContext c;
            // Stopping the listener makes GetContextAsync throw, which ends the loop.
            try { c = await http.GetContextAsync(); } catch { return; }
            var rota = c.Request.HttpMethod + " " + c.Request.Url!.AbsolutePath;
            lock (Pedidos) Pedidos.Add(rota);
            var (cod, tipo, corpo) = Responder(rota);
            var b = Encoding.UTF8.GetBytes(corpo);
            c.Response.StatusCode = cod;
            c.Response.ContentType = tipo;
            c.Response.ContentLength64 = b.Length;
            await c.Response.OutputStream.WriteAsync(b);
            c.Response.Close();
        }
    }

    public void Dispose() { http.Stop(); http.Close(); }
}
