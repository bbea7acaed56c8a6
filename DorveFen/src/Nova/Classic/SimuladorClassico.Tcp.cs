using System.Net.Sockets;

namespace DorveFen.Nova.Classic;

public sealed partial class SimuladorClassico
{
    /// <summary>
    /// Aceita as conexões TCP enquanto o simulador vive. Com <see cref="UmaConexao"/> = "recusa", a
    /// porta fecha enquanto há um cliente (como a VX, que aceita uma conexão só) e o
    /// <see cref="Atender"/> reabre quando ele sai; com outro valor, quem chega além do primeiro
    /// fica preso sem resposta. Sem ele, cada cliente é atendido.
    /// </summary>
    private async Task AceitarTcp()
    {
        while (!fim.IsCancellationRequested)
        {
            TcpClient c;
            var escuta = tcp;
            try { c = await escuta!.AcceptTcpClientAsync(fim.Token); }
            catch (OperationCanceledException) { break; }
            catch (Exception) when (!fim.IsCancellationRequested)
            {
                // A escuta parou (modo "recusa"): espera o Atender reabrir a porta.
                while (!fim.IsCancellationRequested && ReferenceEquals(tcp, escuta))
                    try { await Task.Delay(20, fim.Token); } catch (OperationCanceledException) { }
                continue;
            }
            catch { break; }
            lock (trava)
            {
                if (UmaConexao != null && conexoes > 0 && UmaConexao != "recusa") presas.Add(c);
                else
                {
                    conexoes++;
                    // Uma conexão só: a porta fecha até este cliente sair.
                    if (UmaConexao == "recusa") try { escuta.Stop(); } catch { }
                    tarefas.Add(Atender(c));
                }
            }
        }
    }
}
