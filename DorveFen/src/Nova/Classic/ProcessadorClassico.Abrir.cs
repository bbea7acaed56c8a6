using System.Net;
using System.Net.Sockets;
using System.Text;

namespace DorveFen.Nova.Classic;

public sealed partial class ProcessadorClassico
{
    /// <summary>
    /// Procura pela rede como o NovaLCT: manda "rqProMI:" por UDP (ao alvo ou a todos) e cada
    /// processadora responde "rpProMI:nome"; quem respondeu é identificado pelo TCP.
    /// </summary>
    private static async Task ProcurarNaRede(OpcoesBusca o, CancellationToken ct, List<Aparelho> achados, List<string> avisos)
    {
        var ips = new List<IPAddress>();
        UdpClient u;
        try { u = new UdpClient(new IPEndPoint(IPAddress.Any, o.PortaLocal)); }
        catch (SocketException)
        {
            // A porta de sempre está com outro programa (o NovaLCT): a resposta volta à porta que mandou.
            u = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
        }
        using (u)
        {
            try
            {
                u.EnableBroadcast = true;
                var pedido = Encoding.ASCII.GetBytes("rqProMI:");
                await u.SendAsync(pedido, new IPEndPoint(o.Alvo ?? IPAddress.Broadcast, o.PortaUdp), ct);
                using var prazo = CancellationTokenSource.CreateLinkedTokenSource(ct);
                prazo.CancelAfter(o.EsperaMs);
                while (!prazo.IsCancellationRequested)
                {
                    UdpReceiveResult r;
                    try { r = await u.ReceiveAsync(prazo.Token); }
                    catch (OperationCanceledException) { break; }
                    catch (SocketException) { continue; }
                    if (!Encoding.ASCII.GetString(r.Buffer).StartsWith("rpProMI:", StringComparison.Ordinal)) continue;
                    var ip = r.RemoteEndPoint.Address.MapToIPv4();
                    if (!ips.Contains(ip)) ips.Add(ip);
                }
            }
            catch (SocketException e)
            {
                lock (avisos) avisos.Add("rede: a procura por UDP não saiu (" + e.Message + ")");
            }
        }
        foreach (var ip in ips)
        {
            var endereco = $"{ip}:{o.PortaTcp}";
            try
            {
                if (await IdentificarEndereco(endereco, ct, avisos) is { } a)
                    lock (achados) achados.Add(a);
            }
            catch (Exception ex) when (Falha(ex))
            {
                lock (avisos) avisos.Add($"{endereco}: respondeu à procura, mas não pelo TCP ({ex.Message})");
            }
        }
    }

    /// <summary>Procura pelo USB: cada aparelho NovaStar do libusb0 é identificado (os que esta
    /// sessão já abriu voltam como estão, sem abrir de novo).</summary>
    private static async Task ProcurarNoUsb(OpcoesBusca o, CancellationToken ct, List<Aparelho> achados, List<string> avisos)
    {
        List<string> nomes;
        try { nomes = await Task.Run(ListarUsb, ct); }
        catch (ErroClassico e)
        {
            lock (avisos) avisos.Add("USB: " + e.Message);
            return;
        }
        foreach (var n in nomes)
        {
            var endereco = "USB@" + n;
            if (usbAbertos.TryGetValue(endereco, out var aberto))
            {
                lock (achados) achados.Add(aberto);
                continue;
            }
            try
            {
                if (await IdentificarEndereco(endereco, ct, avisos) is { } a)
                    lock (achados) achados.Add(a);
            }
            catch (Exception ex) when (Falha(ex))
            {
                var msg = NovaLctSegura() ? TransporteUsb.MsgNovaLct : ex.Message;
                lock (avisos) avisos.Add($"USB {TransporteUsb.NomeBonito(n)}: {msg}");
            }
        }
    }

    /// <summary>Conecta, identifica e abre. Pela rede, com os Recursos em teste, a processadora
    /// ganha o USB de reserva; se a rede não conecta, a mesma VX (pela série) ainda abre pelo USB.</summary>
    public static async Task<IProcessador> Abrir(Aparelho a, CancellationToken ct)
    {
        ClienteClassico c;
        try { c = await Conectar(a.Endereco, ct); }
        catch (ErroClassico) when (!EhUsb(a.Endereco) && RecursosTeste.Ligado && TentarIpPorta(a.Endereco, out _, out _))
        {
            TentarIpPorta(a.Endereco, out var ip, out var porta);
            var soUsb = await CaminhoDuplo.SoPeloUsb(ip.ToString(), porta, a.Serie);
            if (soUsb is null) throw;
            c = new ClienteClassico(soUsb);
        }
        try
        {
            var id = await IdentificarAqui(c, ct);
            var m = ModeloDo(a.Endereco, id)
                ?? throw new ErroClassico($"{a.Endereco}: modelo NovaStar {id.IdModelo} desconhecido na linha clássica.");
            c = Duplicar(c, a.Endereco, id.Serie, m);
            var p = new ProcessadorClassico(c, m, MontarAparelho(a.Endereco, id with { Modelo = m }), id.TamanhoPacote);
            // A vigilância do caminho duplo fica quieta enquanto uma operação roda.
            if (c.Duplo is { } dup) dup.EmOperacao = () => p.EmOperacao;
            Log($"classica: aberta {m.Nome} série {id.Serie} em {c.Transporte.Tipo} {c.Transporte.Endereco}");
            return p;
        }
        catch
        {
            await c.DisposeAsync();
            throw;
        }
    }
}
