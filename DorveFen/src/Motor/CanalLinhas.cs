using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DorveFen.Motor;

/// <summary>Uma mensagem por linha sobre um <c>Stream</c>.</summary>
public sealed class CanalLinhas : IDisposable
{
    public int MaxLinha { get; init; } = 256 * 1024;
    public CanalLinhas(Stream s) { this.s = s; }

    private readonly Stream s;
    private int ini, fim;
    private readonly byte[] buf = new byte[64 * 1024];
    private readonly MemoryStream linha = new(16 * 1024);
    /// <summary>
    /// Only writers take this lock. LerAsync keeps its position in ini and fim unguarded, so only
    /// one reader may run at a time.
    /// </summary>
    private readonly SemaphoreSlim trava = new(1, 1);

    /// <summary>Quem assume o corpo de uma mensagem antes de virar uma
    /// <c>string</c>. Só <c>true</c> responde pela mensagem; <c>false</c>
    /// devolve o corpo ao caminho geral</summary>
    public Func<ReadOnlyMemory<byte>, bool>? Bruta { get; set; }

    /// <summary>
    /// Returns the next non-empty line without its \n or a trailing \r, or null at end of stream.
    /// Throws once a line passes MaxLinha bytes, even before its \n arrives.
    /// </summary>
    public async Task<string?> LerAsync(CancellationToken ct = default)
    {
        while (true)
        {
            if (fim > ini)
            {
                int n = Array.IndexOf(buf, (byte)'\n', ini, fim - ini);
                if (n >= 0)
                {
                    linha.Write(buf, ini, n - ini); ini = n + 1;
                    if (linha.Length > MaxLinha)
                        throw new InvalidDataException("linha longa demais");
                    // The memory handed to Bruta is reused and wiped right after, so Bruta must
                    // not keep it past the call.
                    if (Bruta is { } bruta && bruta(linha.GetBuffer().AsMemory(0, (int)linha.Length)))
                    {
                        // Não deixa o corpo já entregue vivo nos buffers até
                        // a próxima escrita.
                        Array.Clear(linha.GetBuffer());
                        linha.SetLength(0);
                        // Only the consumed prefix is wiped; bytes after ini belong to the lines
                        // that follow.
                        Array.Clear(buf, 0, ini);
                        continue;
                    }
                    string l = Encoding.UTF8.GetString(linha.GetBuffer(), 0, (int)linha.Length).TrimEnd('\r');
                    linha.SetLength(0);
                    // Blank lines, including a bare \r\n, are skipped rather than returned.
                    if (l.Length == 0) continue;
                    return l;
                }
                // No \n in this chunk: the partial line is kept and buf is refilled from its
                // start.
                linha.Write(buf, ini, fim - ini);
                if (linha.Length > MaxLinha) throw new InvalidDataException("linha longa demais");
            }
            ini = fim = 0;
            int n2 = await s.ReadAsync(buf.AsMemory(0, buf.Length), ct).ConfigureAwait(false);
            if (n2 <= 0) return null; // EOF
            fim = n2;
        }
    }

    public async Task EscreverAsync(string json, CancellationToken ct = default)
    {
        // The limit allows MaxLinha bytes plus the \n, the same size LerAsync accepts.
        byte[] p = Encoding.UTF8.GetBytes(json + "\n");
        // Serializa mensagens concorrentes inteiras: duas mensagens
        // entrelaçadas virariam uma só linha ilegível na outra ponta
        if (p.Length > MaxLinha + 1) throw new InvalidDataException("mensagem longa demais");
        await trava.WaitAsync(ct).ConfigureAwait(false);
        try { await s.WriteAsync(p, ct).ConfigureAwait(false); await s.FlushAsync(ct).ConfigureAwait(false); }
        finally { trava.Release(); }
    }

    /// <summary>Manda uma linha já montada, inclusive o \n</summary>
    public async Task EscreverBytesAsync(byte[] linhaComFim, CancellationToken ct = default)
    {
        if (linhaComFim.Length > MaxLinha + 1) throw new InvalidDataException("mensagem longa demais");
        await trava.WaitAsync(ct).ConfigureAwait(false);
        try { await s.WriteAsync(linhaComFim, ct).ConfigureAwait(false); await s.FlushAsync(ct).ConfigureAwait(false); }
        finally { trava.Release(); }
    }

    public void Dispose()
    {
        // Closing may throw if the other end is gone; the buffers are wiped either way.
        try { s.Dispose(); } catch { }
        Array.Clear(linha.GetBuffer()); linha.Dispose();
        Array.Clear(buf);
    }
}
