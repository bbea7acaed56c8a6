/*
 * Minimal hand-rolled HTTP/1.1 for a local server: MiniHttp.Ler reads one request from a socket
 * stream into a PedidoHttp, and Responder writes one complete response, always closed after a
 * single exchange. Ler finds the end of the headers, checks Content-Length against the body limit,
 * and keeps reading until the whole body has arrived; Tipo and Motivo supply the content type and
 * status text that Responder needs.
 */
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace DorveFen;

/// <summary>O pedido bruto mínimo do servidor local (precisa do corpo pros POSTs).</summary>
public sealed record PedidoHttp(string Metodo, string Alvo,
    IReadOnlyDictionary<string, string> Cab, string Corpo)
{
    public string? Cabecalho(string nome) => Cab.TryGetValue(nome, out var v) ? v : null;
    /// <summary>
    /// Only the media type before any ';' counts, compared case-insensitively, so
    /// "Application/JSON; charset=utf-8" is JSON.
    /// </summary>
    public bool Json => EhJson(Cabecalho("Content-Type"));
    public static bool EhJson(string? ct) =>
        ct != null && ct.Split(';')[0].Trim().Equals("application/json", StringComparison.OrdinalIgnoreCase);
}

/// <summary>Leitura/escrita de HTTP/1.1 à mão, síncrono no socket: um request GET/POST cabe em centenas de
/// bytes, não vale arrastar <c>HttpClient</c> nem CRL/proxy/DNS pra falar com 127.0.0.1. Fail-fast: framing
/// inválido é <c>null</c> (o chamador descarta sem responder nada), corpo maior que o limite também.</summary>
public static class MiniHttp
{
    public static async Task<PedidoHttp?> Ler(NetworkStream s, int maxCorpo = 16 * 1024)
    {
        // Room for the largest allowed body plus 8192 bytes of request line and headers; the loop
        // also stops once this fills.
        var buf = new byte[maxCorpo + 8192];
        int n = 0, fimCab = -1;
        // Cancels a pending read after 5 seconds, so a client that sends nothing can't hold the
        // connection.
        using var to = new CancellationTokenSource(5000);
        while (n < buf.Length)
        {
            int r = await s.ReadAsync(buf.AsMemory(n), to.Token);
            if (r <= 0) break;
            n += r;
            if (fimCab < 0)
            {
                int i = IndexOf(buf, n);
                if (i >= 0) fimCab = i;
            }
            if (fimCab >= 0)
            {
                // Content-Length is re-read after each read; a negative, unparsable or over-limit
                // value drops the request.
                int cl = ContentLength(Encoding.ASCII.GetString(buf, 0, fimCab));
                if (cl < 0 || cl > maxCorpo) return null;
                // Stops once the blank line and full body are in: with fimCab=100 and cl=20, n
                // must reach 124.
                if (n >= fimCab + 4 + cl) break;
            }
        }
        if (fimCab < 0) return null;
        string cab = Encoding.ASCII.GetString(buf, 0, fimCab);
        var linhas = cab.Split("\r\n");
        var req = linhas[0].Split(' ');
        // Needs at least method, target and an "HTTP/" version separated by spaces.
        if (req.Length < 3 || !req[2].StartsWith("HTTP/")) return null;        // requestline malformada
        var h = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var l in linhas.Skip(1))
        {
            int c = l.IndexOf(':');
            // Lines without a ':' are ignored; a repeated header name keeps its last value.
            if (c > 0) h[l[..c].Trim()] = l[(c + 1)..].Trim();
        }
        int len = ContentLength(cab);
        // If the stream closed before the declared body arrived, the body is empty.
        string corpo = len > 0 && n >= fimCab + 4 + len
            ? Encoding.UTF8.GetString(buf, fimCab + 4, len) : "";
        return new PedidoHttp(req[0], req[1], h, corpo);
    }

    private static int IndexOf(byte[] b, int n)
    {
        // Returns the offset of the first "\r\n\r\n", so the body begins 4 bytes after it.
        for (int i = 0; i + 3 < n; i++)
            if (b[i] == '\r' && b[i + 1] == '\n' && b[i + 2] == '\r' && b[i + 3] == '\n') return i;
        return -1;
    }

    private static int ContentLength(string cab)
    {
        foreach (var l in cab.Split("\r\n"))
            if (l.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                return int.TryParse(l[15..].Trim(), out int v) ? v : -1;
        return 0;
    }

    /// <summary>
    /// Any status not listed is sent with the text "OK".
    /// </summary>
    public static string Motivo(int st) => st switch
    {
        200 => "OK", 302 => "Found", 400 => "Bad Request", 403 => "Forbidden", 404 => "Not Found",
        405 => "Method Not Allowed", 410 => "Gone", 415 => "Unsupported Media Type",
        429 => "Too Many Requests", 503 => "Service Unavailable", _ => "OK",
    };

    /// <summary>Sempre <c>Connection: close</c>: um request por conexão.</summary>
    public static async Task Responder(NetworkStream s, int st, string tipo, byte[] corpo, bool head, string? location = null)
    {
        var sb = new StringBuilder();
        sb.Append("HTTP/1.1 ").Append(st).Append(' ').Append(Motivo(st)).Append("\r\n");
        // Location is only written for a 302, and Allow only for a 405.
        if (st == 302 && location != null) sb.Append("Location: ").Append(location).Append("\r\n");
        if (st == 405) sb.Append("Allow: GET, POST\r\n");
        sb.Append("Content-Type: ").Append(tipo).Append("\r\n");
        // For HEAD the length is still the full body's, even though the body isn't sent.
        sb.Append("Content-Length: ").Append(corpo.Length).Append("\r\n");
        sb.Append("Cache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\nReferrer-Policy: no-referrer\r\nX-Frame-Options: DENY\r\nConnection: close\r\n\r\n");
        await s.WriteAsync(Encoding.ASCII.GetBytes(sb.ToString()));
        if (!head && corpo.Length > 0) await s.WriteAsync(corpo);                // HEAD: mesmos cabeçalhos, corpo omitido
        await s.FlushAsync();
    }

    /// <summary>
    /// Extension match is case-sensitive, so ".CSS" falls through to application/octet-stream.
    /// </summary>
    public static string Tipo(string p) => Path.GetExtension(p) switch
    {
        ".css" => "text/css; charset=utf-8",
        ".js" => "text/javascript; charset=utf-8",
        ".json" => "application/json; charset=utf-8",
        _ => "application/octet-stream",
    };

    /// <summary>
    /// Empty case-insensitive header map for requests that have no headers.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> SemCab = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
}
