using System.Net.Sockets;

namespace DorveFen.Nova.Classic;

/// <summary>
/// A conversa 55 AA pela rede: uma conexão TCP com a processadora (porta 5200). Cada pedido espera
/// a resposta com a mesma sequência; respostas atrasadas de pedidos anteriores são descartadas.
/// </summary>
public sealed class TransporteTcp : ITransporteClassico
{
    private readonly TcpClient tcp;
    private readonly NetworkStream s;
    private readonly SemaphoreSlim vez = new(1, 1);
    private readonly byte[] buf = new byte[16384];
    private int qtd;
    private bool fechado;

    public string Host { get; }
    public int Porta { get; }
    public string Tipo => "tcp";
    public string Endereco => Host + ":" + Porta;

    private TransporteTcp(TcpClient tcp, string host, int porta)
    {
        this.tcp = tcp; s = tcp.GetStream(); Host = host; Porta = porta;
    }

    /// <summary>Conecta em até <paramref name="timeoutMs"/>; recusa vira Motivo "recusou", e o prazo, "tempo".</summary>
    public static async Task<TransporteTcp> Conectar(string host, int porta, int timeoutMs, CancellationToken ct)
    {
        var t = new TcpClient { NoDelay = true };
        using var prazo = CancellationTokenSource.CreateLinkedTokenSource(ct);
        prazo.CancelAfter(timeoutMs);
        try
        {
            await t.ConnectAsync(host, porta, prazo.Token);
            return new TransporteTcp(t, host, porta);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            t.Dispose();
            throw new ErroClassico($"A processadora em {host}:{porta} não atendeu em {timeoutMs} ms.", null, "tempo");
        }
        catch (SocketException e)
        {
            t.Dispose();
            var motivo = e.SocketErrorCode is SocketError.ConnectionRefused ? "recusou"
                : e.SocketErrorCode is SocketError.TimedOut ? "tempo" : "caiu";
            throw new ErroClassico($"Não conectou em {host}:{porta}: {e.Message}", e, motivo);
        }
        catch
        {
            t.Dispose();
            throw;
        }
    }

    public async Task<Quadro55AA> Trocar(byte[] quadro, int timeoutMs, CancellationToken ct)
    {
        // A sequência do pedido identifica a resposta dele.
        if (Pacote55AA.TentarLer(quadro, out var pedido, out _) != Pacote55AA.Leitura.Completo || pedido is null)
            throw new ArgumentException("quadro 55 AA inválido", nameof(quadro));
        await vez.WaitAsync(ct);
        try
        {
            if (fechado) throw new ErroClassico("Conexão com a processadora fechada.", null, "fechou");
            using var prazo = CancellationTokenSource.CreateLinkedTokenSource(ct);
            prazo.CancelAfter(timeoutMs);
            try
            {
                await s.WriteAsync(quadro, prazo.Token);
                while (true)
                {
                    // Quadros já no buffer primeiro; só lê da rede quando falta.
                    while (qtd > 0)
                    {
                        var l = Pacote55AA.TentarLer(buf.AsSpan(0, qtd), out var q, out var usados);
                        if (l == Pacote55AA.Leitura.Incompleto) break;
                        Buffer.BlockCopy(buf, usados, buf, 0, qtd - usados);
                        qtd -= usados;
                        if (l == Pacote55AA.Leitura.Completo && q!.EhResposta && q.Sequencia == pedido.Sequencia)
                            return q;
                    }
                    if (qtd == buf.Length) qtd = 0; // lixo que não forma quadro: descarta
                    var n = await s.ReadAsync(buf.AsMemory(qtd), prazo.Token);
                    if (n == 0) throw Caiu("A processadora fechou a conexão.", null, "fechou");
                    qtd += n;
                }
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // A resposta pode ainda chegar depois: o que sobrar no buffer é descartado pela sequência.
                throw new ErroClassico($"A processadora em {Endereco} não respondeu em {timeoutMs} ms.", null, "tempo");
            }
            catch (IOException e)
            {
                throw Caiu("A conexão com a processadora caiu: " + (e.InnerException?.Message ?? e.Message), e, "caiu");
            }
            catch (ObjectDisposedException e)
            {
                throw Caiu("Conexão com a processadora fechada.", e, "fechou");
            }
        }
        finally { vez.Release(); }
    }

    /// <summary>A conexão não serve mais: marca fechada e devolve o erro.</summary>
    private ErroClassico Caiu(string msg, Exception? e, string motivo)
    {
        fechado = true;
        try { tcp.Close(); } catch { }
        return new ErroClassico(msg, e, motivo);
    }

    public ValueTask DisposeAsync()
    {
        fechado = true;
        try { tcp.Dispose(); } catch { }
        return ValueTask.CompletedTask;
    }
}
