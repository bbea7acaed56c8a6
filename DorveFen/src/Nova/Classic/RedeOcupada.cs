using System.Collections.Concurrent;
using System.Diagnostics;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace DorveFen.Nova.Classic;

/// <summary>Quem está com a porta TCP de um aparelho agora. A VX aceita uma conexão só: enquanto outro programa da NovaStar está ligado a ela, conectar falha. Os donos vêm da tabela de conexões do Windows (IP Helper), cruzada com os programas da NovaStar abertos neste computador.</summary>
public static class RedeOcupada
{
    /// <summary>As duas falas do diagnóstico.</summary>
    public const string MsgOcupada = "Outro programa (NovaLCT/V-Can) está conectado à VX pela rede: feche-o.";
    public const string MsgOutroPc = "Neste computador nenhum programa da NovaStar está conectado a ela: feche o NovaLCT/V-Can no outro computador ligado à VX (ela aceita uma conexão só).";

    /// <summary>Pontos de troca para testes; por padrão consultam o Windows.</summary>
    public static Func<string, int, List<int>> PidsConectados = PidsPeloWindows;
    public static Func<int, (string Nome, string Caminho, bool MinhaSessao)?> Processo = ProcessoPeloPid;
    public static Func<List<DevolverUsb.Reabridor>> ProgramasAbertos = () => DevolverUsb.ProgramasNova();
    public static Func<int, string, string?> Fechar = FecharPeloPid;
    public static Action<string> Log = m => DevolverUsb.Log(m);
    static readonly object trava = new();
    static Ocupada? ultima;
    public static Ocupada? Ultima { get { lock (trava) return ultima; } }
    /// <summary>O último diagnóstico, se for deste instante ou posterior.</summary>
    public static Ocupada? Desde(DateTime t) => Ultima is Ocupada o && o.Quando >= t ? o : null;
    public static void Esquecer() { lock (trava) ultima = null; }

    const int AfInet = 2;
    /// <summary>TCP_TABLE_OWNER_PID_ALL: todas as conexões com o dono.</summary>
    const int TcpTableOwnerPidAll = 5;
    /// <summary>Estados (MIB_TCP_STATE): 3 = SYN_SENT, 5 = ESTABLISHED.</summary>
    const uint EstadoSynSent = 3, EstadoEstabelecida = 5;
    [DllImport("iphlpapi.dll", SetLastError = true)]
    static extern uint GetExtendedTcpTable(nint tabela, ref int tamanho, bool ordenar, int versaoIp, int classe, uint reservado);

    /// <summary>Se o nome de processo é de um programa da NovaStar.</summary>
    public static bool DaNovaStar(string nome) =>
        DevolverUsb.EhProgramaNova(nome) || Suportados.SeguraUsb(nome) || DevolverUsb.NomesDaPasta.Any(x => string.Equals(x, nome, StringComparison.OrdinalIgnoreCase));

    /// <summary>Os programas da NovaStar conectados ao aparelho (pela tabela de conexões) e, depois, os demais abertos neste computador.</summary>
    public static List<Dono> Quem(string ip, int porta)
    {
        var donos = new List<Dono>();
        List<int> pids;
        try { pids = PidsConectados(ip, porta); }
        catch { pids = new List<int>(); }
        int eu = Environment.ProcessId;
        foreach (var pid in pids.Distinct())
        {
            // Our own connection attempt appears in the table and must not be reported as an
            // owner.
            if (pid == eu || pid <= 0) continue;
            var info = Processo(pid);
            if (info is { } p && DaNovaStar(p.Nome)) donos.Add(new Dono(p.Nome, pid, p.Caminho, true, p.MinhaSessao));
        }
        List<DevolverUsb.Reabridor> abertos;
        try { abertos = ProgramasAbertos(); }
        catch { abertos = new List<DevolverUsb.Reabridor>(); }
        // Programs that are open but not in the table are appended with Conectado false, skipping
        // any PID already listed as connected.
        foreach (var r in abertos.Where(a => a.Tipo == "programa" && a.Pid > 0 && !donos.Any(d => d.Pid == a.Pid)))
            donos.Add(new Dono(r.Nome, r.Pid, r.Detalhe, false, true));
        return donos;
    }

    /// <summary>Transforma uma falha de rede no diagnóstico de porta ocupada quando a falha é genérica ou há programa da NovaStar conectado; do contrário devolve o erro como veio.</summary>
    public static ErroClassico Avaliar(string ip, int porta, ErroClassico ex)
    {
        // An error already diagnosed is returned unchanged, so the message is never wrapped twice.
        if (ex.Motivo == "ocupada") return ex;
        var donos = Quem(ip, porta);
        string[] falha = ["recusou", "fechou", "caiu", "tempo"];
        bool generica = falha.Contains(ex.Motivo);
        // True when at least one owner is connected.
        bool alguemConectado = donos.Any(d => d.Conectado);
        // The error passes through untouched only when its reason is not generic and no NovaStar
        // program holds the port.
        if (!generica && !alguemConectado) return ex;
        var conectados = donos.Where(d => d.Conectado).ToList();
        var vistos = donos.Where(d => !d.Conectado).ToList();
        var pedacos = conectados.Concat(vistos).Select(d => $"{d.Nome} (PID {d.Pid})").ToList();
        // With no programs found here, the text points to another computer instead of listing
        // names.
        string msg = MsgOcupada + (pedacos.Count > 0 ? " Aberto aqui: " + string.Join(", ", pedacos) + "." : " " + MsgOutroPc) + $" ({ip}:{porta}: {ex.Message})";
        var o = new Ocupada(ip, porta, msg, ex.Motivo, donos, DateTime.UtcNow);
        // Readers of Ultima and Desde take the same lock.
        lock (trava) ultima = o;
        Log($"nova/rede: {ip}:{porta} ocupada ({ex.Motivo}: {ex.Message}); " + (pedacos.Count > 0 ? "programas: " + string.Join(", ", pedacos) : "nenhum programa da NovaStar neste computador"));
        return new ErroClassico(msg, ex, "ocupada");
    }

    /// <summary>O estado do diagnóstico para a tela.</summary>
    public static object Tela(Ocupada o) => new
    {
        ip = o.Ip,
        porta = o.Porta,
        endereco = o.Ip + ":" + o.Porta,
        mensagem = o.Mensagem,
        motivo = o.Motivo,
        programas = o.Programas.Select(d => new { nome = d.Nome, pid = d.Pid, caminho = d.Caminho, conectado = d.Conectado, podeFechar = d.MinhaSessao }),
        outroPc = o.Programas.Count == 0,
    };

    /// <summary>Fecha os PIDs pedidos, só se forem programas da NovaStar ligados à mesma VX (conferido de novo agora) e da sessão do usuário.</summary>
    public static object FecharProgramas(IEnumerable<int> pids, string endereco)
    {
        var (ip, porta) = IpPorta(endereco);
        if (ip == "") return new { ok = false, erro = "Endereço da VX inválido." };
        // Owners are looked up again now, so a PID from an older diagnosis that no longer holds
        // the port is refused.
        var ligados = Quem(ip, porta);
        var feitos = new List<string>(); var falta = new List<string>(); var recusados = new List<string>();
        foreach (var pid in pids.Distinct())
        {
            var d = ligados.FirstOrDefault(x => x.Pid == pid);
            if (d == null) { recusados.Add($"PID {pid}: não é um programa da NovaStar ligado a esta VX (nada fechado)"); continue; }
            if (!d.MinhaSessao) { recusados.Add($"{d.Nome} (PID {pid}) é de outro usuário do Windows: feche por lá"); continue; }
            var erro = Fechar(pid, d.Nome);
            if (erro == null) { feitos.Add($"{d.Nome} (PID {pid})"); Log($"nova/rede: fechou {d.Nome} (PID {pid}) a pedido do usuário (estava ligado à VX {ip}:{porta})"); }
            else { falta.Add($"{d.Nome} (PID {pid}): {erro}"); Log($"nova/rede: não fechou {d.Nome} (PID {pid}): {erro}"); }
        }
        // A closed program makes the stored diagnosis stale.
        if (feitos.Count > 0) Esquecer();
        // quem ainda está conectado depois do fechamento
        var ainda = Quem(ip, porta).Where(x => x.Conectado).Select(x => $"{x.Nome} (PID {x.Pid})").ToList();
        // Refused PIDs do not block ok; it needs at least one closed and no failure.
        bool pronto = feitos.Count > 0 && falta.Count == 0;
        return new
        {
            ok = pronto,
            fechados = feitos,
            falhou = falta,
            recusados,
            aindaConectados = ainda,
            erro = pronto ? "" : falta.Count > 0
                ? "O Windows não deixou fechar: " + string.Join("; ", falta) + ". Feche pela bandeja (ícone perto do relógio › Exit)."
                : recusados.Count > 0 ? string.Join("; ", recusados) : "Nada para fechar.",
        };
    }

    /// <summary>Separa "IP:porta"; sem porta é 5200. Ip "" = endereço inválido.</summary>
    public static (string Ip, int Porta) IpPorta(string endereco)
    {
        var texto = (endereco ?? "").Trim();
        int porta = 5200;
        int sep = texto.LastIndexOf(':');
        // A colon at index 0 is not taken as a port separator.
        if (sep > 0)
        {
            if (!int.TryParse(texto[(sep + 1)..], out porta)) return ("", 0);
            texto = texto[..sep];
        }
        return IPAddress.TryParse(texto, out var ip) && ip.AddressFamily == AddressFamily.InterNetwork ? (ip.ToString(), porta) : ("", 0);
    }

    static (string Nome, string Caminho, bool MinhaSessao)? ProcessoPeloPid(int pid)
    {
        try
        {
            using var p = Process.GetProcessById(pid);
            using var me = Process.GetCurrentProcess();
            // Only processes in our Windows session may be closed from here.
            return (p.ProcessName, DevolverUsb.CaminhoDe(pid) ?? "", p.SessionId == me.SessionId);
        }
        catch { return null; } // saiu entre a tabela e a consulta
    }

    static string? FecharPeloPid(int pid, string nome)
    {
        try
        {
            using var p = Process.GetProcessById(pid);
            // A PID reused by another program is left alone and reported as closed, since the
            // original is gone.
            if (!string.Equals(p.ProcessName, nome, StringComparison.OrdinalIgnoreCase)) return null; // o PID foi reutilizado por outro programa
            bool pedidoFechar = false;
            try { pedidoFechar = p.CloseMainWindow(); } catch { }
            // Kill when no close message was sent or the program is still running after 5 s, then
            // wait up to 4 s more.
            if (!pedidoFechar || !p.WaitForExit(5000)) { p.Kill(); p.WaitForExit(4000); }
            return null;
        }
        catch (ArgumentException) { return null; } // saiu entre a tabela e o fechamento
        catch (Exception e) { return e.Message; }
    }

    /// <summary>PIDs com conexão (estabelecida ou em curso) ao IP e porta pela tabela de conexões do Windows (iphlpapi). Vazia se o Windows negar a tabela.</summary>
    public static List<int> PidsPeloWindows(string ip, int porta)
    {
        var resultado = new List<int>();
        if (!IPAddress.TryParse(ip, out var destino)) return resultado;
        // Both this and the remote address in the table are in network order, so the bytes compare
        // directly; an IPv6 address never matches because only the IPv4 table is read.
        var alvo = destino.GetAddressBytes();
        int tamanho = 0;
        // A call with a null buffer only reports the needed size; if it stays 0 the loop never
        // runs and the list is empty.
        GetExtendedTcpTable(nint.Zero, ref tamanho, false, AfInet, TcpTableOwnerPidAll, 0);
        for (int tentativa = 0; tentativa < 3 && tamanho > 0; tentativa++)
        {
            var mem = Marshal.AllocHGlobal(tamanho);
            try
            {
                var r = GetExtendedTcpTable(mem, ref tamanho, false, AfInet, TcpTableOwnerPidAll, 0);
                // The new size is already in tamanho, and finally frees this buffer before the
                // next attempt allocates a bigger one.
                if (r == 122 /* ERROR_INSUFFICIENT_BUFFER */) continue; // cresceu entre as chamadas: tenta de novo com o tamanho novo
                if (r != 0) break;
                int n = Marshal.ReadInt32(mem);
                for (int i = 0; i < n; i++)
                {
                    // Each MIB_TCPROW_OWNER_PID row is 24 bytes after the 4-byte row count, with
                    // fields at offsets 0, 4, 8, 12, 16 and 20; row 2 starts at mem + 4 + 48.
                    var linha = mem + 4 + i * 24; // MIB_TCPROW_OWNER_PID: state, localAddr, localPort, remoteAddr, remotePort, owningPid
                    uint estado = (uint)Marshal.ReadInt32(linha);
                    // Only connected or connecting sockets count; closing states such as TIME_WAIT
                    // do not hold the device.
                    if (estado != EstadoEstabelecida && estado != EstadoSynSent) continue;
                    var remoto = new byte[4];
                    Marshal.Copy(linha + 12, remoto, 0, 4);
                    // The remote port is stored in network byte order in the low two bytes, so
                    // byte 16 is the high byte; port 5200 (0x1450) is read as 0x14 << 8 | 0x50.
                    int portaRemota = Marshal.ReadByte(linha + 16) << 8 | Marshal.ReadByte(linha + 17);
                    if (portaRemota != porta || !remoto.AsSpan().SequenceEqual(alvo)) continue;
                    resultado.Add(Marshal.ReadInt32(linha + 20));
                }
                break;
            }
            finally { Marshal.FreeHGlobal(mem); }
        }
        return resultado;
    }

    public sealed record Dono(string Nome, int Pid, string Caminho, bool Conectado, bool MinhaSessao);

    public sealed record Ocupada(string Ip, int Porta, string Mensagem, string Motivo, List<Dono> Programas, DateTime Quando);
}
