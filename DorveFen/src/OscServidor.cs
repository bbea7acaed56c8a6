using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace DorveFen;

/// <summary>
/// O receptor OSC.
/// 
/// Fica ouvindo uma porta UDP numa thread de fundo. Cada pacote que entra passa pela checagem de origem
/// e pelo limite por segundo e, se passar, vira `enfileirar`.
/// 
/// O OSC não tem resposta.
/// </summary>
public sealed class OscServidor : IDisposable
{
    public int Porta { get; private set; }

    /// <summary>Pacotes por segundo aceitos antes de recusar.</summary>
    public const int MaxPorSegundo = 120;
    /// <summary>Por IP e por segundo.</summary>
    public const int MaxPorSegundoIp = 60;

    /// <summary>
    /// udp is set only after Bind succeeded, so a failed start reads as off.
    /// </summary>
    public bool Ligado => udp != null;
    public string Erro { get; private set; } = "";
    // "ocupada" quando outro programa já está nessa porta, "falha" nos outros casos
    public string ErroCodigo { get; private set; } = "";
    /// <summary>Quais pacotes valem por origem — <see cref="OrigemRede.DaMinhaRede"/> por padrão.</summary>
    public Func<IPAddress, bool> OrigemValida { get; set; } = OrigemRede.DaMinhaRede;
    /// <summary>
    /// This clock drives both the log timestamps and the per-second windows in Cabe.
    /// </summary>
    public Func<DateTime> Relogio { get; set; } = () => DateTime.UtcNow;

    public long Recebidos => Interlocked.Read(ref recebidos);
    public long Aceitos => Interlocked.Read(ref aceitos);
    public long Recusados => Interlocked.Read(ref recusados);
    /// <summary>Os últimos pacotes, aceitos ou recusados, e por quê.</summary>
    public Linha[] Diario => diario.ToArray();
    readonly ConcurrentQueue<Linha> diario = new();
    public const int MaxDiario = 20;

    readonly Func<string> lerEstado;
    readonly Action<string, string, string> enfileirar;
    readonly IPAddress bind;

    UdpClient? udp;
    CancellationTokenSource? cts;
    int noSegundo;
    long segundoAtual;
    readonly ConcurrentDictionary<string, (int qtd, long segundo)> porIp = new();
    long recebidos, aceitos, recusados;

    /// <param name="bind">null = todas as interfaces.</param>
    public OscServidor(int porta, Func<string> lerEstado, Action<string, string, string> enfileirar, IPAddress? bind = null)
    {
        Porta = porta; this.lerEstado = lerEstado; this.enfileirar = enfileirar;
        this.bind = bind ?? IPAddress.Any;
    }

    /// <summary>Tenta abrir a porta pedida; se não der, guarda o motivo em <see cref="Erro"/> e <see cref="ErroCodigo"/>.</summary>
    public bool Iniciar()
    {
        UdpClient? u = null;
        try
        {
            // SIO_UDP_CONNRESET desligado: um ICMP de porta inalcançável não derruba a recepção
            u = new UdpClient(AddressFamily.InterNetwork);
            // If this option cannot be set, the start still goes on to bind.
            try { u.Client.IOControl((IOControlCode)unchecked((int)0x9800000C), new byte[4], null); } catch { }
            u.Client.Bind(new IPEndPoint(bind, Porta));
            // Read back the bound port so Porta holds the one the system actually gave.
            Porta = ((IPEndPoint)u.Client.LocalEndPoint!).Port;
            udp = u;
            cts = new CancellationTokenSource();
            // The loop captures u rather than the field. Parar ends it through cancellation or the
            // ObjectDisposedException raised by Close.
            _ = Task.Run(() => Laco(u, cts.Token));
            Erro = ""; ErroCodigo = "";
            return true;
        }
        catch (SocketException ex)
        {
            ErroCodigo = ex.SocketErrorCode == SocketError.AddressAlreadyInUse ? "ocupada" : "falha";
            Erro = ex.SocketErrorCode == SocketError.AddressAlreadyInUse
                ? $"a porta {Porta} já está ocupada por outro programa nesta máquina"
                : "não foi possível abrir a porta " + Porta + ": " + ex.Message;
            udp = null;
            return false;
        }
        catch (Exception ex)
        {
            ErroCodigo = "falha";
            Erro = ex.Message; udp = null;
            return false;
        }
    }

    async Task Laco(UdpClient u, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            UdpReceiveResult r;
            try { r = await u.ReceiveAsync(ct); }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException) { continue; }
            try { Tratar(r); }
            catch { /* pacote ruim não derruba o receptor */ }
        }
    }

    void Tratar(UdpReceiveResult r)
    {
        Interlocked.Increment(ref recebidos);
        var origem = r.RemoteEndPoint.Address;

        // The origin check runs before the size and rate checks, so outside packets never use up
        // the per-second budget. Their IP is not written to the log.
        if (!OrigemValida(origem)) { Recusar("", "", null, "pacote de fora da sub-rede deste PC"); return; }

        // A packet is accepted only between 1 and Osc.MaxPacote bytes.
        if (r.Buffer.Length == 0 || r.Buffer.Length > Osc.MaxPacote) { Recusar(origem.ToString(), "", null, "pacote vazio ou grande demais"); return; }
        // Rate-limited packets are counted but not logged, so a flood cannot push other entries
        // out of the 20-line log.
        if (!Cabe(origem.ToString())) { Interlocked.Increment(ref recusados); return; }

        var msgs = Osc.Ler(r.Buffer);
        if (msgs.Count == 0) { Recusar(origem.ToString(), "", null, "pacote não é OSC válido"); return; }

        // The catalogue is rebuilt from the current state for each packet. Each message in a
        // bundle is handled on its own, so one unknown address does not drop the rest.
        var cat = Osc.CatalogoDoEstado(lerEstado());
        foreach (var m in msgs)
        {
            var t = Osc.Traduzir(m, cat, out var por);
            if (t == null) { Recusar(origem.ToString(), m.Endereco, null, por); continue; }
            Interlocked.Increment(ref aceitos);
            Anotar(new Linha(Relogio(), origem.ToString(), m.Endereco, t.Acao, ""));
            enfileirar(t.Acao, t.ArgJson, "osc:" + origem);
        }
    }

    void Recusar(string de, string endereco, string? acao, string motivo)
    {
        Interlocked.Increment(ref recusados);
        Anotar(new Linha(Relogio(), de, endereco, acao, motivo));
    }

    void Anotar(Linha l)
    {
        // Oldest entries are trimmed so at most MaxDiario remain.
        diario.Enqueue(l);
        while (diario.Count > MaxDiario) diario.TryDequeue(out _);
    }

    bool Cabe(string ip)
    {
        var seg = Relogio().Ticks / TimeSpan.TicksPerSecond;
        // The first packet of a new second resets the global count. With 120 packets in second s,
        // the 121st is refused, and the first packet in s+1 counts as 1.
        if (Interlocked.Exchange(ref segundoAtual, seg) != seg) Interlocked.Exchange(ref noSegundo, 0);
        var total = Interlocked.Increment(ref noSegundo);
        // The global limit is checked first, so a packet refused here does not count against its
        // IP.
        if (total > MaxPorSegundo) return false;

        var (qtd, s) = porIp.AddOrUpdate(ip,
            _ => (1, seg),
            (_, old) => old.segundo == seg ? (old.qtd + 1, seg) : (1, seg));
        // Past 200 tracked IPs the whole table is cleared, which also resets the counts of IPs
        // active in the current second.
        if (porIp.Count > 200) porIp.Clear();
        return qtd <= MaxPorSegundoIp;
    }

    public void Parar()
    {
        try { cts?.Cancel(); } catch { }
        try { udp?.Close(); } catch { }
        udp = null; cts = null;
    }

    public void Dispose() => Parar();

    public sealed record Linha(DateTime Quando, string De, string Endereco, string? Acao, string Motivo);
}
