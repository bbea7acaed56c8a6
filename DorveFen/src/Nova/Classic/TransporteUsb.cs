using System.Runtime.InteropServices;

namespace DorveFen.Nova.Classic;

/// <summary>
/// A conversa 55 AA pelo USB da processadora (VID 0483, PID 5720), pelo driver libusb0 que o
/// NovaLCT instala. Só um programa segura o aparelho por vez: com o NovaLCT aberto, o USB é dele.
/// </summary>
public sealed class TransporteUsb : ITransporteClassico
{
    public const ushort Vid = 0x0483, Pid = 0x5720;
    private const int EpSaida = 0x01, EpEntrada = 0x81, Interface = 0;
    /// <summary>Maior resposta esperada: cabeçalho, 256 bytes de dados e o checksum.</summary>
    private const int MaxResposta = Pacote55AA.TamanhoMinimo + Pacote55AA.MaxDadosPorPacote;

    public const string MsgNovaLct =
        "O NovaLCT (MarsServerProvider) está com o USB da processadora: feche o NovaLCT ou use \"Liberar o USB\" para o DorveFen conectar.";

    /// <summary>Liberar o USB antes de abrir (o "Só DorveFen" liga); devolve se ficou livre.</summary>
    public static Func<bool> LiberarAntesDeAbrir { get; set; } = () => false;

    private static readonly List<TransporteUsb> abertos = new();

    /// <summary>Algum USB aberto perdeu o aparelho (cabo, energia, outro programa tomou).</summary>
    public static bool AlgumaCaiu { get { lock (abertos) return abertos.Any(t => t.caiu); } }

    private readonly nint h;
    private readonly object vez = new();
    private uint etiqueta;
    private bool caiu, fechado;

    public string Nome { get; }
    public string Tipo => "usb";
    public string Endereco => "USB@" + Nome;

    private TransporteUsb(nint h, string nome)
    {
        this.h = h; Nome = nome;
        lock (abertos) abertos.Add(this);
    }

    // ---- libusb0 ----
    [DllImport("libusb0.dll", CallingConvention = CallingConvention.Cdecl)] private static extern void usb_init();
    [DllImport("libusb0.dll", CallingConvention = CallingConvention.Cdecl)] private static extern int usb_find_busses();
    [DllImport("libusb0.dll", CallingConvention = CallingConvention.Cdecl)] private static extern int usb_find_devices();
    [DllImport("libusb0.dll", CallingConvention = CallingConvention.Cdecl)] private static extern nint usb_get_busses();
    [DllImport("libusb0.dll", CallingConvention = CallingConvention.Cdecl)] private static extern nint usb_open(nint dev);
    [DllImport("libusb0.dll", CallingConvention = CallingConvention.Cdecl)] private static extern int usb_close(nint h);
    [DllImport("libusb0.dll", CallingConvention = CallingConvention.Cdecl)] private static extern int usb_set_configuration(nint h, int configuracao);
    [DllImport("libusb0.dll", CallingConvention = CallingConvention.Cdecl)] private static extern int usb_claim_interface(nint h, int iface);
    [DllImport("libusb0.dll", CallingConvention = CallingConvention.Cdecl)] private static extern int usb_release_interface(nint h, int iface);
    [DllImport("libusb0.dll", CallingConvention = CallingConvention.Cdecl)] private static extern int usb_bulk_write(nint h, int ep, byte[] dados, int n, int timeout);
    [DllImport("libusb0.dll", CallingConvention = CallingConvention.Cdecl)] private static extern int usb_bulk_read(nint h, int ep, byte[] dados, int n, int timeout);
    [DllImport("libusb0.dll", CallingConvention = CallingConvention.Cdecl)] private static extern nint usb_strerror();

    /// <summary>struct usb_bus / usb_device do libusb0 (LIBUSB_PATH_MAX = 512): ponteiros, nome e descritor.</summary>
    private const int PathMax = 512;
    private static readonly int P = IntPtr.Size;
    private static int BusDevices => 2 * P + PathMax;
    private static int DevNome => 2 * P;
    private static int DevDescritor => 3 * P + PathMax;

    private static readonly object travaLib = new();
    private static bool iniciado;

    /// <summary>Os aparelhos NovaStar no USB, cada um por ponteiro do libusb0 e nome.</summary>
    private static List<(nint Dev, string Nome)> Aparelhos()
    {
        lock (travaLib)
        {
            try
            {
                if (!iniciado) { usb_init(); iniciado = true; }
                usb_find_busses();
                usb_find_devices();
                var r = new List<(nint, string)>();
                for (var bus = usb_get_busses(); bus != 0; bus = Marshal.ReadIntPtr(bus))
                    for (var dev = Marshal.ReadIntPtr(bus, BusDevices); dev != 0; dev = Marshal.ReadIntPtr(dev))
                    {
                        var vid = (ushort)Marshal.ReadInt16(dev, DevDescritor + 8);
                        var pid = (ushort)Marshal.ReadInt16(dev, DevDescritor + 10);
                        if (vid == Vid && pid == Pid)
                            r.Add((dev, Marshal.PtrToStringAnsi(dev + DevNome) ?? ""));
                    }
                return r;
            }
            catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
            {
                throw new ErroClassico("Driver USB da NovaStar não encontrado (libusb0): instale o \"NovaLCT Driver\" oficial e plugue a processadora.", e, "sem-conexao");
            }
        }
    }

    /// <summary>Os nomes dos aparelhos NovaStar no USB; sem o driver, <see cref="ErroClassico"/>.</summary>
    public static List<string> Listar() => Aparelhos().Select(a => a.Nome).ToList();

    /// <summary>Abre o aparelho pelo nome e toma a interface dele.</summary>
    public static ITransporteClassico Abrir(string nome)
    {
        // Com o "Só DorveFen", quem segura o USB é fechado antes.
        if (NovaLctAberto()) LiberarAntesDeAbrir();
        var (dev, _) = Aparelhos().FirstOrDefault(a => string.Equals(a.Nome, nome, StringComparison.OrdinalIgnoreCase));
        if (dev == 0) throw new ErroClassico($"A processadora {NomeBonito(nome)} não está mais no USB.", null, "sem-conexao");
        lock (travaLib)
        {
            var h = usb_open(dev);
            if (h == 0) throw new ErroClassico("O USB da processadora não abriu: " + UltimoErro(), null, "recusou");
            usb_set_configuration(h, 1);
            if (usb_claim_interface(h, Interface) < 0)
            {
                var erro = UltimoErro();
                usb_close(h);
                throw new ErroClassico(NovaLctAberto() ? MsgNovaLct : "O USB da processadora está ocupado por outro programa: " + erro, null, "ocupada");
            }
            return new TransporteUsb(h, nome);
        }
    }

    private static string UltimoErro() => Marshal.PtrToStringAnsi(usb_strerror()) ?? "erro do libusb0";

    /// <summary>Há um programa da NovaStar que segura o USB (o servidor do NovaLCT) aberto?</summary>
    public static bool NovaLctAberto() => DevolverUsb.Segurando().Count > 0;

    /// <summary>O nome de um programa da NovaStar como o técnico conhece.</summary>
    public static string NomeBonito(string nome) => nome switch
    {
        _ when nome.StartsWith("MarsServerProvider", StringComparison.OrdinalIgnoreCase) => "servidor USB do NovaLCT (MarsServerProvider)",
        _ when nome.Equals("marsproxy", StringComparison.OrdinalIgnoreCase) => "proxy do NovaLCT (marsproxy)",
        _ when nome.StartsWith("NovaLCT", StringComparison.OrdinalIgnoreCase) => "NovaLCT",
        _ when nome.Replace("_", "-").Equals("V-Can", StringComparison.OrdinalIgnoreCase) || nome.Equals("VCan", StringComparison.OrdinalIgnoreCase) => "V-Can",
        _ => nome,
    };

    public Task<Quadro55AA> Trocar(byte[] quadro, int timeoutMs, CancellationToken ct)
    {
        if (Pacote55AA.TentarLer(quadro, out var pedido, out _) != Pacote55AA.Leitura.Completo || pedido is null)
            throw new ArgumentException("quadro 55 AA inválido", nameof(quadro));
        // O libusb0 bloqueia a thread: a troca roda fora de quem chamou.
        return Task.Run(() =>
        {
            lock (vez)
            {
                if (fechado || caiu) throw new ErroClassico("O USB da processadora está fechado.", null, "fechou");
                Transferir(quadro, false, timeoutMs);
                var resposta = Transferir(new byte[MaxResposta], true, timeoutMs);
                var l = Pacote55AA.TentarLer(resposta, out var q, out _);
                if (l != Pacote55AA.Leitura.Completo || q is null || !q.EhResposta)
                    throw new ErroClassico("Resposta ilegível pelo USB.");
                if (q.Sequencia != pedido.Sequencia)
                    throw new ErroClassico($"Resposta de outro pedido pelo USB (sequência {q.Sequencia}, pedi {pedido.Sequencia}).");
                return q;
            }
        }, ct);
    }

    /// <summary>Uma transferência no envelope: CBW, os dados (saindo ou chegando) e o CSW.</summary>
    private byte[] Transferir(byte[] dados, bool entrada, int timeoutMs)
    {
        var tag = ++etiqueta;
        Conferir(usb_bulk_write(h, EpSaida, EnvelopeUsb.Cbw(tag, dados.Length, entrada), EnvelopeUsb.TamanhoCbw, timeoutMs), "CBW");
        int n = entrada
            ? Conferir(usb_bulk_read(h, EpEntrada, dados, dados.Length, timeoutMs), "leitura")
            : Conferir(usb_bulk_write(h, EpSaida, dados, dados.Length, timeoutMs), "escrita");
        var csw = new byte[EnvelopeUsb.TamanhoCsw];
        Conferir(usb_bulk_read(h, EpEntrada, csw, csw.Length, timeoutMs), "CSW");
        if (!EnvelopeUsb.EhCsw(csw) || EnvelopeUsb.LerCsw(csw) is not (var t, 0) || t != tag)
            throw new ErroClassico("A processadora recusou a transferência pelo USB (situação do envelope).");
        return dados[..n];
    }

    /// <summary>Retorno negativo do libusb0: o prazo vira "tempo"; o resto, aparelho perdido.</summary>
    private int Conferir(int r, string oque)
    {
        if (r >= 0) return r;
        // -116 = ETIMEDOUT no libusb0.
        if (r == -116) throw new ErroClassico($"A processadora não respondeu pelo USB ({oque}).", null, "tempo");
        caiu = true;
        throw new ErroClassico($"O USB da processadora caiu ({oque}: {UltimoErro()}).", null, "caiu");
    }

    public ValueTask DisposeAsync()
    {
        lock (vez)
        {
            if (!fechado)
            {
                fechado = true;
                try { usb_release_interface(h, Interface); usb_close(h); } catch { }
            }
        }
        lock (abertos) abertos.Remove(this);
        return ValueTask.CompletedTask;
    }
}
