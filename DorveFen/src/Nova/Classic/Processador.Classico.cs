/*
 * Declares the option, identification and monitor records the classic processor uses, plus a
 * disposable guard that ends an operation by clearing the processor's monitor layout and
 * decrementing its shared operation counter.
 */
using System.Buffers;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Threading;

namespace DorveFen.Nova.Classic;
public sealed partial class ProcessadorClassico : IProcessador, IAsyncDisposable
{
    /// <summary>
    /// All fields have defaults: no target address, UDP and local port both 3800, TCP port 5200, an
    /// 1800 ms wait, and both network and USB searching enabled.
    /// </summary>
    public sealed record OpcoesBusca(System.Net.IPAddress? Alvo = null,
                               int PortaUdp = 3800,
                               int PortaTcp = 5200,
                               int PortaLocal = 3800,
                               int EsperaMs = 1800,
                               bool Rede = true, bool Usb = true);

    public sealed record Identificacao(ushort IdModelo, ModeloClassico Modelo,
                                string Serie, string Nome, int TamanhoPacote);

    private sealed partial record ArquivoGiro
    {
    }

    private sealed class FimOperacao : IDisposable
    {
        private ProcessadorClassico? p;

        public FimOperacao(ProcessadorClassico p)
        {
            this.p = p;
        }

        public void Dispose()
        {
            // The atomic swap to null hands the processor to only the first Dispose call, even
            // across threads, so repeated disposal returns early and the counter drops just once.
            var processador = Interlocked.Exchange(ref p, null);
            if (processador == null)
                return;
            processador.layoutMonitor = null;
            Interlocked.Decrement(ref processador.operacoes);
        }
    }

    private sealed record PortaMonitor(int N, bool Habilitada, int X, int Y, int W, int H,
                                       int Configuradas, List<(int, int)> Pos,
                                       int Gw, int Gh, bool Lida);

    public sealed record Monitor(bool Respondeu, double? Temperatura, double? Tensao);
}
