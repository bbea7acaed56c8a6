using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace DorveFen;

/// <summary>
/// Recebe DMX pela rede (Art-Net e sACN, em paralelo) e entrega nos motores do canal de
/// teste. Só por intenção explícita (dmx.ligar), só no canal de teste, desligado por
/// padrão. Não é a gravação em si: esse `DmxServidor` só sabe ler o pacote e achar o
/// porteiro; o que cada canal faz com o byte recebido é dos motores.
///
/// Cada protocolo tem a sua porta (6454 no Art-Net, 5568 no sACN).
/// </summary>
public sealed class DmxServidor : IDisposable
{
    // Limites baratos: contam pacote e descartam no mais.
    public const int MaxPorSegundo = 600;
    public const int MaxPorSegundoIp = 200;
    public const int MaxDiario = 20;
    public const int TicMs = 50;

    private readonly Func<string> lerEstado;
    private readonly Action<string, string, string> enfileirar;
    private readonly IPAddress bind;
    private UdpClient? udpArt;
    private UdpClient? udpSacn;
    private CancellationTokenSource? cts;

    public DmxMotor? MotorArtNet { get; private set; }
    public DmxMotor? MotorSacn { get; private set; }
    public string ErroArtNet { get; private set; } = "";
    public string ErroSacn { get; private set; } = "";
    public string CodigoErroArtNet { get; private set; } = "";
    public string CodigoErroSacn { get; private set; } = "";
    public int PortaArtNet { get; private set; }
    public int PortaSacn { get; private set; }
    public bool ArtNetLigado => udpArt != null;
    public bool SacnLigado => udpSacn != null;

    /// <summary>Quantos grupos multicast o sACN entrou (um por IP local).</summary>
    public int GruposMulticast { get; private set; }

    // Porteiro primeiro (janela por IP), depois a fonte (DmxFontes).
    private readonly DmxFontes fontes = new();
    private readonly ConcurrentDictionary<string, (int n, long seg)> porIp = new();
    private long segundoAtual;
    private int noSegundo;
    private readonly ConcurrentQueue<DmxMotor.Linha> diarioServidor = new();
    private long recebidos, aceitos, recusados, ignorados;

    /// <summary>
    /// O que diz quem pode mandar: por padrão, só quem está na sub-rede deste PC.
    /// </summary>
    public Func<IPAddress, bool> OrigemValida { get; set; } = OrigemRede.DaMinhaRede;

    public Func<long> Relogio { get; set; } = () => Environment.TickCount64;

    public DmxServidor(Func<string> lerEstado, Action<string, string, string> enfileirar,
        IPAddress? bind = null)
    {
        this.lerEstado = lerEstado;
        this.enfileirar = enfileirar;
        this.bind = bind ?? IPAddress.Any;
    }

    /// <summary>Sobe os receptores. Retorna false se algum pedido não conseguiu a porta.</summary>
    public bool Iniciar(DmxConfig c)
    {
        // Stopping first closes any sockets from an earlier start and clears the known sources, so
        // calling this twice never leaves two receive loops on a port.
        Parar();
        cts = new CancellationTokenSource();
        var ok = true;
        if (c.ArtNetLigado)
        {
            // The motor is created before the port is tried, so it exists even when opening the
            // port fails.
            MotorArtNet = new DmxMotor("artnet", c.ArtNetUniverso, c.ArtNetEndereco, lerEstado, enfileirar, () => Relogio());
            // The port actually bound is reported back through real, and that is what PortaArtNet
            // shows.
            var u = Abrir(c.ArtNetPorta, out var real, out var cod, out var erro);
            if (u == null) { ErroArtNet = erro; CodigoErroArtNet = cod; ok = false; }
            else { udpArt = u; PortaArtNet = real; ErroArtNet = ""; CodigoErroArtNet = ""; _ = Task.Run(() => Laco(u, "artnet", cts.Token)); }
        }
        if (c.SacnLigado)
        {
            MotorSacn = new DmxMotor("sacn", c.SacnUniverso, c.SacnEndereco, lerEstado, enfileirar, () => Relogio());
            var u = Abrir(c.SacnPorta, out var real, out var cod, out var erro);
            if (u == null) { ErroSacn = erro; CodigoErroSacn = cod; ok = false; }
            else
            {
                udpSacn = u; PortaSacn = real; ErroSacn = ""; CodigoErroSacn = "";
                // Pede o grupo multicast do universo. Sem pedir, a placa nem deixa
                // o pacote chegar até o socket.
                GruposMulticast = EntrarNoGrupo(u, c.SacnUniverso);
                _ = Task.Run(() => Laco(u, "sacn", cts.Token));
            }
        }
        // The tick loop runs only if at least one socket opened. Otherwise the token is never
        // used.
        if (udpArt != null || udpSacn != null) _ = Task.Run(() => Tictac(cts.Token));
        // The result is false if any requested protocol failed, even when the other one is
        // listening.
        return ok;
    }

    private UdpClient? Abrir(int porta, out int real, out string codigo, out string erro)
    {
        real = porta;
        codigo = "";
        erro = "";
        try
        {
            // Receptor: reusa o endereço e ignora o reset de conexão do UDP.
            var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            try { s.IOControl((IOControlCode)(-1744830452), new byte[4], null); } catch { }
            s.Bind(new IPEndPoint(bind, porta));
            real = ((IPEndPoint)s.LocalEndPoint!).Port;
            return new UdpClient { Client = s };
        }
        catch (SocketException e)
        {
            // Only AccessDenied and AddressAlreadyInUse count as "ocupada". Every other socket
            // error is "falha", with the system message.
            var ocupada = e.SocketErrorCode is SocketError.AccessDenied or SocketError.AddressAlreadyInUse;
            codigo = ocupada ? "ocupada" : "falha";
            erro = ocupada
                ? $"a porta {porta} já está ocupada por outro programa nesta máquina (sem compartilhar)"
                : $"não foi possível abrir a porta {porta}: {e.Message}";
            return null;
        }
        catch (Exception e) { codigo = "falha"; erro = e.Message; return null; }
    }

    /// <summary>
    /// Grupo multicast de um universo sACN (E1.31). Uma máquina com mais de uma placa
    /// (VPN, virtual) precisa pedir o grupo em cada IP local: sem isso, a recepção
    /// valia numa placa e mudo nas outras.
    /// </summary>
    private int EntrarNoGrupo(UdpClient u, int universo)
    {
        var entrou = 0;
        // A universe outside 1–63999 joins nothing and reports 0 groups.
        if (universo < 1 || universo > 63999) return 0;
        try
        {
            var grupo = Sacn.Grupo(universo);
            foreach (var (ip, _, _) in PalcoServidor.IpsLocais())
            {
                // A local IP that refuses the join is skipped. The count includes only the joins
                // that worked.
                try { u.JoinMulticastGroup(grupo, IPAddress.Parse(ip)); entrou++; }
                catch { }
            }
        }
        catch { }
        return entrou;
    }

    /// <summary>
    /// Lê até fechar (no Parar, o ObjectDisposedException do socket fecha).
    /// </summary>
    private async Task Laco(UdpClient u, string proto, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            UdpReceiveResult r;
            // Cancellation or a closed socket ends the loop. A SocketException on one receive is
            // skipped and reading goes on.
            try { r = await u.ReceiveAsync(ct); }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException) { continue; }
            // An exception from one packet is swallowed, so a bad frame never stops reception.
            try { Tratar(proto, r); } catch { }
        }
    }

    private async Task Tictac(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try { await Task.Delay(TicMs, ct); } catch (OperationCanceledException) { break; }
            // Tic dos motores a cada TicMs; falha de um motor não para o laço.
            try { MotorArtNet?.Tic(); MotorSacn?.Tic(); } catch { }
        }
    }

    /// <summary>
    /// Ponto de entrada: um pacote já recebido (o laço acima, e o teste, pelo mesmo
    /// lugar). A conferência é: manda a nossa rede? Nosso protocolo? Nosso universo?
    /// </summary>
    public void Tratar(string proto, UdpReceiveResult r)
    {
        Interlocked.Increment(ref recebidos);
        var origem = r.RemoteEndPoint.Address;
        if (!OrigemValida(origem)) { Recusar(""); return; }
        // The size check comes before Cabe, so an empty or oversized packet does not use up the
        // rate window.
        if (r.Buffer.Length == 0 || r.Buffer.Length > 700)
        {
            Recusar(origem.ToString());
            return;
        }
        // Packets over the rate limit count as refused but write no diary line, so a flood cannot
        // push older entries out of the diary.
        if (!Cabe(origem.ToString())) // descarta antes de ler
        {
            Interlocked.Increment(ref recusados);
            return;
        }
        var span = r.Buffer.AsSpan();
        DmxQuadro? q = proto == "artnet"
            ? ArtNet.Ler(span, out _)
            : Sacn.Ler(span, out _);
        var motor = proto == "artnet" ? MotorArtNet : MotorSacn;
        // A frame that fails to parse counts as ignored. If this protocol has no motor, the frame
        // is dropped without touching any counter.
        if (q == null) { Interlocked.Increment(ref ignorados); return; }
        if (motor == null) return;
        // A frame for another universe skips the source check and is not counted as accepted.
        if (q.Universo != motor.Universo) // outro universo: o motor decide, não é erro
        {
            motor.Quadro(q, origem.ToString());
            return;
        }
        // Quem está mandando: pela fonte do sACN, pelo IP no resto.
        var chave = proto == "sacn" ? q.Fonte : origem.ToString();
        if (!fontes.Aceita(q, chave, Relogio(), out var motivo))
        {
            Recusar(origem.ToString(), motivo);
            return;
        }
        Interlocked.Increment(ref aceitos);
        motor.Quadro(q, origem.ToString());
    }

    private void Recusar(string de, string motivo = "pacote de fora da sub-rede deste PC ou de tamanho inválido")
    {
        Interlocked.Increment(ref recusados);
        diarioServidor.Enqueue(new DmxMotor.Linha(DateTime.UtcNow, de, "", null, motivo));
        while (diarioServidor.Count > MaxDiario) diarioServidor.TryDequeue(out _);
    }

    /// <summary>Diário: recusas antes do universo + o do motor (gravação e olho).</summary>
    public DmxMotor.Linha[] Diario => diarioServidor
        .Concat(MotorArtNet?.Diario ?? [])
        .Concat(MotorSacn?.Diario ?? [])
        .OrderByDescending(l => l.Quando)
        .Take(MaxDiario)
        .ToArray();

    /// <summary>Janela fixa de um segundo por IP e do total, no passo do Relogio.</summary>
    private bool Cabe(string ip)
    {
        var seg = Relogio() / 1000;
        // This is a fixed window, not a sliding one. Relogio 12_345 ms gives second 12, and the
        // first packet of a new second resets the total to zero.
        if (Interlocked.Exchange(ref segundoAtual, seg) != seg) Interlocked.Exchange(ref noSegundo, 0);
        if (Interlocked.Increment(ref noSegundo) > MaxPorSegundo) return false;
        var (k, _) = porIp.AddOrUpdate(ip, _ => (1, seg),
            (_, old) => old.seg == seg ? (old.n + 1, seg) : (1, seg));
        // Past 200 tracked IPs the whole table is cleared, so every IP's count for the current
        // second starts over.
        if (porIp.Count > MaxPorSegundoIp) porIp.Clear();
        return k <= MaxPorSegundoIp;
    }

    public long Recebidos => Interlocked.Read(ref recebidos);
    public long Aceitos => Interlocked.Read(ref aceitos);
    public long Recusados => Interlocked.Read(ref recusados);
    public long Ignorados => Interlocked.Read(ref ignorados);

    public void Parar()
    {
        try { cts?.Cancel(); } catch { }
        try { udpArt?.Close(); } catch { }
        try { udpSacn?.Close(); } catch { }
        udpArt = null;
        udpSacn = null;
        cts = null;
        GruposMulticast = 0;
        fontes.Esquecer();
    }

    public void Dispose() => Parar();
}
