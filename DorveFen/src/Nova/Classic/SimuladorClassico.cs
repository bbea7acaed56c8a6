/*
 * Simulates a device controller for tests. It serves a binary framed protocol on a loopback TCP
 * listener, answers a text discovery query over UDP, and keeps a sparse byte-addressed register
 * map for the processor plus one map per receiver, keyed by port and index. Each incoming frame is
 * parsed from a per-connection buffer, queued in Recebidos and routed by Responder to the
 * processor or receiver handler, all under the single lock trava, so test code can seed and
 * inspect state concurrently through the Definir/Ler methods. Public flags inject misbehaviour
 * such as refusals, silence, delayed or zeroed reads, corrupted bytes and busy windows. Iniciar
 * must run before any client connects, and DisposeAsync cancels the loops it starts.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace DorveFen.Nova.Classic;

/// <summary>
/// VX1000 simulada: protocolo por TCP, descoberta por UDP e o processador mapeado na memória.
/// </summary>
public sealed partial class SimuladorClassico : IAsyncDisposable
{
    public const byte ModoEscalaCustomSimulado = 2;
    /// <summary>
    /// The constructor copies these bytes to processor addresses from 0x13020000. Writes of more
    /// than 20 bytes at that address trigger the extra source and override handling in
    /// ResponderProcessador.
    /// </summary>
    public const string Bloco13Inicial = "0301461F91010000000000000000000001000000610000000004000000B0020000360200000000000000000000000000000000000000000000000000000000640001020169640000003200000020030000580200000000000000000000000000000000000000000000000000000000640002020269C80000006400000020030000580200000001001F0000000000000000000000000000000000000000000064";
    /// <summary>
    /// Template for EdidCaptura, which overwrites a 13-byte name field starting at offset 95 and
    /// recomputes the checksum byte at offset 127.
    /// </summary>
    public const string EdidCapturaHex = "00ffffffffffff0039f65ee401010101021f0104a2000078023135a5554ea1260c5054254f00d1c0b30095008180814081c001010101023a801871382d40582c4500000000000018000000fd0017f00fff1e000a202020202020000000fc0048444d4920202020202020202000000011000000000000000000000000000001c102031b40445a101f2223091f0765030c00100067d85dc401440000286800a0f0381f4030203a00e00e11000018ef6800a0a0402e6030203600e00e11000018353c80a070b0234030203600e00e11000018023a801871382d40582c4500e00e110000180000000000000000000000000000000000000000000000000000000061";
    /// <summary>
    /// Returned, zero-padded, by the first EDID read after each write to the selector at
    /// 0x13410000.
    /// </summary>
    public const string CabecalhoEdidHex = "000100000000a80000000000000000000000000000a8";
    public const string SinalMedidoCaptura = "00800738047017000000000000000000";
    public const string SinalPorEntradaCaptura = "690200000000800738040000000000006a030000000080073804000000000000";
    /// <summary>
    /// Copied to 0x13010001 onward, right after the count byte 8 that the constructor stores at
    /// 0x13010000.
    /// </summary>
    public const string ListaEntradas = "610001800738041a410000000000000000000000000000000000000000000000620000800738041a410000000000000000000000000100000000000000000000690000800738041a4100000000000000000000000002000000000000000000006a0000800738041a410000000000000000000000000300000000000000000000300000800738041a410000000000000000000000000400000000010000000000e90000800738041a410000000000000000000000000500000000000000000000ea0000800738041a410000000000000000000000000600000000000000000000e00000800738041a410000000000000000000000000700000000000000000000";
    /// <summary>
    /// Text placed in every default receiver's block at 0x08000000 through BlocoPrograma, with
    /// version bytes 1, 3, 0, 0.
    /// </summary>
    public const string ProgramaRxPadrao = "2025.04.10 MRV208-N_FPGA_V1.3.0.0";

    /// <summary>
    /// Stored at 0x13410000 and 0x13410001. The first byte chooses which Edids entry an EDID read
    /// returns, and 98 is one of the constructor's keys.
    /// </summary>
    public static readonly byte[] SeletorInicial = [98, 7];

    /// <summary>
    /// Stays null until the first processor save write to 0x01000001, then holds a full copy of
    /// proc. LerFlash reads zeros while it is null.
    /// </summary>
    private Dictionary<uint, byte>? flash;
    /// <summary>
    /// A processor write in 0x0220xxxx held back until a set number of overlapping reads have
    /// passed. Atraso counts the reads still left.
    /// </summary>
    private (uint Endereco, byte[] Dados, int Atraso)? pendente0220;
    /// <summary>
    /// Deadline after which the next processor read sets 0x13020014 to FonteMudaPara. It is cleared
    /// once applied.
    /// </summary>
    private DateTime? fonteMudaEm;
    /// <summary>
    /// Decremented in Atender and never allowed below zero. ConexoesAtivas exposes it.
    /// </summary>
    private int conexoes;
    private TcpListener? tcp;
    private UdpClient? udp;
    /// <summary>
    /// Reset to zero by a write to 0x13410000 and incremented by each EDID read. While it is zero,
    /// the short header is served instead of the EDID.
    /// </summary>
    private int leiturasDesdeSeletor;
    private int escritasResp;
    private int leiturasProgRx;
    private int trocas;
    /// <summary>
    /// While UtcNow is before this value, receiver requests get no reply. Receiver save writes
    /// extend it by OcupadoMs.
    /// </summary>
    private DateTime ocupadoAte = DateTime.MinValue;

    public ushort IdModelo { get; set; } = 0x620C;
    public string Nome { get; set; } = "VX1000 Simulada";
    public byte[] Serie { get; set; } = [0x12, 0x34, 0x56, 0x78, 0x9A, 0xBC, 0xDE, 0xF0];
    public int Portas { get; set; } = 10;
    public string TextoUdp { get; set; } = "rpProMI:VX1000";
    /// <summary>Tamanho de pacote anunciado no cabeçalho do processador.</summary>
    public int TamanhoPacote { get; set; } = 256;
    public int OcupadoMs { get; set; } = 3000;
    public int FonteMudaPara { get; set; } = 97;
    /// <summary>
    /// When true, a receiver request that matches no present receiver gets no reply instead of
    /// status 1.
    /// </summary>
    public bool SilencioSemReceptora { get; set; }

    public int GravacoesProc { get; private set; }
    public int GravacoesRxTipo1 { get; private set; }
    public int GravacoesRxTipo4 { get; private set; }

    public bool Ocupado { get { lock (trava) return DateTime.UtcNow < ocupadoAte; } }

    /// <summary>
    /// Makes reads in 0x0220xxxx return zeros, and makes writes there succeed without storing
    /// anything.
    /// </summary>
    public bool Bloco0220Zerado { get; set; }
    /// <summary>
    /// Number of overlapping reads that still see old data after a write to 0x0220xxxx. Zero stores
    /// the write immediately.
    /// </summary>
    public int LeiturasAtrasadas0220 { get; set; }
    public bool Bloco13NaoLe { get; set; }
    /// <summary>
    /// Number of remaining writes to 0x13020000 longer than 29 bytes that are stored with byte 29
    /// increased by one.
    /// </summary>
    public int Escritas13Erradas { get; set; }
    public int? FonteRespondida { get; set; }
    public int FonteMudaMs { get; set; }
    /// <summary>
    /// Processor write address that switches 0x13020014 to FonteMudaPara. Zero disables it.
    /// </summary>
    public uint FonteMudaNaEscritaEm { get; set; }
    /// <summary>
    /// Offset-to-byte overrides written at 0x13020000 plus the offset after each write of more than
    /// 20 bytes at 0x13020000.
    /// </summary>
    public Dictionary<int, byte>? Bloco13AposEscrita { get; set; }
    /// <summary>
    /// XORs read bytes at the offsets chosen by Lixo13 with an odd value that changes with each
    /// exchange.
    /// </summary>
    public bool Lixo13NaLeitura { get; set; }
    public int Recusas13022000 { get; private set; }
    /// <summary>
    /// Makes reads of addresses that NoSegundoPedaco matches return the byte 4 addresses lower.
    /// </summary>
    public bool DeslocarSegundoPedaco { get; set; }
    public bool Seletor13410000NaoLe { get; set; }
    public int LeiturasEdid { get; private set; }

    /// <summary>Limite de bytes por escrita no processador; acima dele responde com erro (0 = ilimitado).</summary>
    public int MaxDadosAceitos { get; set; }

    /// <summary>
    /// When set to "recusa", Atender recreates the listener on the same port once the last
    /// connection closes.
    /// </summary>
    public string? UmaConexao { get; set; }
    public int ConexoesAtivas { get { lock (trava) return conexoes; } }
    public int ConexoesAtendidas { get; private set; }

    /// <summary>Pausa antes de responder à gravação do processador. Zero, por padrão.</summary>
    public int AtrasoSaveMs { get; set; }

    public int PortaTcp { get; private set; }
    public int PortaUdp { get; private set; }

    /// <summary>Tudo o que o centro escreveu (operação 1), em ordem.</summary>
    public IEnumerable<Quadro55AA> Escritas => Recebidos.Where(q => q.Operacao == 1);

    /// <summary>
    /// Clients disposed by DisposeAsync. ativas holds the open connections that DerrubarConexoes
    /// closes.
    /// </summary>
    private readonly List<TcpClient> presas = new();
    private readonly List<TcpClient> ativas = new();
    /// <summary>
    /// Processor writes whose start address is in this set are acknowledged with status 0 but not
    /// stored.
    /// </summary>
    public HashSet<uint> IgnorarEscritaEm { get; } = new();
    public ConcurrentQueue<Quadro55AA> Recebidos { get; } = new();
    /// <summary>
    /// Sparse processor memory. Any address never written reads as 0 everywhere in this class.
    /// </summary>
    private readonly Dictionary<uint, byte> proc = new();
    private readonly Dictionary<(int porta, int idx), Dictionary<uint, byte>> rec = new();
    /// <summary>
    /// Receiver count per port, up to 32 ports. Only indices below this count can be addressed,
    /// even if more maps exist in rec.
    /// </summary>
    private readonly int[] presentes = new int[32];
    private readonly object trava = new();
    private readonly CancellationTokenSource fim = new();
    private readonly List<Task> tarefas = new();
    public Dictionary<int, byte[]> Edids { get; } = new();
    public HashSet<uint> IgnorarEscritaRxEm { get; } = new();
    public HashSet<uint> FalharLeituraRxEm { get; } = new();
    public HashSet<uint> SilenciarLeituraRxEm { get; } = new();

    /// <summary>
    /// Seeds two ports, each a 2x2 grid of 128x128 cells. Port 1 starts at x=256, so its columns
    /// sit at x 256 and 384. Multi-byte values are stored little-endian.
    /// </summary>
    public SimuladorClassico()
    {
        Grade(0, 2, 2, 128, 128, 0, 0);
        Grade(1, 2, 2, 128, 128, 256, 0);
        // 512 over 2 bytes stores 0x00 at 0x02000024 and 0x02 at 0x02000025.
        EscreverProc(0x02000024, 512, 2);
        EscreverProc(0x02000026, 256, 2);
        EscreverProc(0x0200004F, 96, 1);
        EscreverProc(0x0200004D, 1, 1);
        EscreverProc(0x0200001C, 16667, 2);
        EscreverProc(0x02200000, 2, 1);
        EscreverProc(0x0220000D, 672, 2);
        EscreverProc(0x0220000F, 336, 2);
        EscreverProc(0x02200011, 0, 2);
        EscreverProc(0x02200013, 0, 2);
        EscreverProc(0x0220002D, 161, 1);
        EscreverProc(0x02200030, 0, 1);
        EscreverProc(0x02200031, 162, 1);
        EscreverProc(0x02200033, 320, 2);
        EscreverProc(0x02200035, 180, 2);
        EscreverProc(0x02200037, 100, 2);
        EscreverProc(0x02200039, 50, 2);

        var bloco13 = Convert.FromHexString(Bloco13Inicial);
        for (var i = 0; i < bloco13.Length; i++) proc[0x13020000 + (uint)i] = bloco13[i];

        // Copied to 0x13022000. Writes anywhere in 0x13022000 to 0x1302217F are refused with
        // status 4, so this content can only change through DefinirBloco.
        var modos = Convert.FromHexString("0000000000FF0000000000000000000000000000000000050000000500000000000000000000006400000001000000000000000000000000000000001400D007000000000000000000000000000000000002000000020000000000FF000F02000000020000000000FF00000000000000000000000000000000000000000000000000000000FF0000000000000000000000000000000000050000000500000000000000000000006400000001000000000000000000000000000000001400D007000000000000000000000000000000000002000000020000000000FF000F02000000020000000000FF00000000000000000000000000000000000000000000000000000000FF0000000000000000000000000000000000050000000500000000000000000000006400000001000000000000000000000000000000001400D007000000000000000000000000000000000002000000020000000000FF000F02000000020000000000FF0000000000000000000000000000000000000000000000");
        for (var i = 0; i < modos.Length; i++) proc[0x13022000 + (uint)i] = modos[i];

        proc[0x13010000] = 8;
        var entradas = Convert.FromHexString(ListaEntradas);
        for (var i = 0; i < entradas.Length; i++) proc[0x13010001 + (uint)i] = entradas[i];

        // The four input codes get identical EDIDs except for the name field and checksum.
        foreach (var (entrada, nome) in new[] { (97, "HDMI"), (98, "HDMI"), (105, "DVI"), (106, "DVI") })
            Edids[entrada] = EdidCaptura(nome);

        proc[0x13410000] = SeletorInicial[0];
        proc[0x13410001] = SeletorInicial[1];

        var sinal = Convert.FromHexString(SinalMedidoCaptura);
        for (var i = 0; i < sinal.Length; i++) proc[0x13041400 + (uint)i] = sinal[i];

        var sinalPorEntrada = Convert.FromHexString(SinalPorEntradaCaptura);
        for (var i = 0; i < sinalPorEntrada.Length; i++) proc[0x13060010 + (uint)i] = sinalPorEntrada[i];
    }

    /// <summary>
    /// The name is followed by a newline and padded with spaces to 13 characters, so "HDMI" becomes
    /// "HDMI\n" plus 8 spaces. Only the first 13 bytes are used. The checksum makes all 128 bytes
    /// sum to zero modulo 256. If bytes 0 to 126 add up to 0x1234, byte 127 becomes 0xCC.
    /// </summary>
    public static byte[] EdidCaptura(string nome)
    {
        var edid = Convert.FromHexString(EdidCapturaHex);
        var texto = System.Text.Encoding.ASCII.GetBytes((nome + "\n").PadRight(13));
        for (var i = 0; i < 13; i++) edid[95 + i] = texto[i];
        var soma = 0;
        for (var i = 0; i < 127; i++) soma += edid[i];
        edid[127] = (byte)(-soma & 0xFF);
        return edid;
    }

    /// <summary>
    /// Returns n bytes of the last saved snapshot, with zeros for addresses it lacks or before any
    /// save.
    /// </summary>
    public byte[] LerFlash(uint end, int n)
    {
        lock (trava)
        {
            var o = new byte[n];
            for (var i = 0; i < n; i++)
                o[i] = flash != null && flash.TryGetValue(end + (uint)i, out var v) ? v : (byte)0;
            return o;
        }
    }

    /// <summary>
    /// True for 0x02200000 through 0x0220FFFF.
    /// </summary>
    private static bool Em0220(uint e) => (e & 0xFFFF0000) == 0x02200000;

    /// <summary>
    /// Matches 0x030xxxxx addresses whose low 12 bits are at least 0x800, the upper half of each 4
    /// KB page. With the shift on, reading 0x03000800 returns the byte stored at 0x030007FC.
    /// </summary>
    private static bool NoSegundoPedaco(uint e) => (e & 0xFFF00000) == 0x03000000 && (e & 0xFFF) >= 0x800;

    /// <summary>
    /// Covers 0x13020000 through 0x1302009F. Offsets 2 to 15 are chosen, and after offset 16,
    /// positions 21 to 46 of each 48-byte record. Offset 37 gives (37-16)%48 = 21 and is chosen,
    /// while 63 gives 47 and is not.
    /// </summary>
    private static bool Lixo13(uint e)
    {
        if (e < 0x13020000 || e >= 0x130200A0) return false;
        var d = (int)(e - 0x13020000);
        return (d >= 2 && d < 16) || (d >= 16 && (d - 16) % 48 >= 21 && (d - 16) % 48 < 47);
    }

    /// <summary>
    /// Writes raw bytes without any write-handling side effects, so refused or delayed ranges can
    /// be seeded too.
    /// </summary>
    public void DefinirBloco(uint end, byte[] dados)
    {
        lock (trava)
            for (var i = 0; i < dados.Length; i++) proc[end + (uint)i] = dados[i];
    }

    /// <summary>
    /// Locked wrapper for EscreverProc, storing valor little-endian over the given number of bytes.
    /// </summary>
    public void DefinirProc(uint end, int valor, int bytes)
    {
        lock (trava) EscreverProc(end, valor, bytes);
    }

    public byte[] LerProc(uint end, int n)
    {
        lock (trava)
        {
            var o = new byte[n];
            for (var i = 0; i < n; i++)
                o[i] = proc.TryGetValue(end + (uint)i, out var v) ? v : (byte)0;
            return o;
        }
    }

    /// <summary>Derruba todas as conexões ativas.</summary>
    public void DerrubarConexoes()
    {
        // Close(0) discards unsent data instead of lingering. Each connection's finally block then
        // runs its own cleanup.
        lock (trava) { foreach (var a in ativas) { try { a.Client.Close(0); a.Dispose(); } catch { } } ativas.Clear(); }
    }

    /// <summary>
    /// Writes the receiver count, area flag, total width and height and origin, then one row-major
    /// position per receiver. With 2 columns and w=128, receiver 3 gets x0+128, y0+128. Every
    /// receiver in the grid is then reset to defaults, losing its earlier registers.
    /// </summary>
    public void Grade(int porta, int colunas, int linhas, int w, int h, int x0, int y0)
    {
        lock (trava)
        {
            var n = colunas * linhas;
            EscreverProc(Reg.QtdReceptoras(porta), n, 2);
            var area = Reg.AreaPorta(porta);
            proc[area] = 1;
            EscreverProc(area + 1, colunas * w, 2);
            EscreverProc(area + 3, linhas * h, 2);
            EscreverProc(area + 5, x0, 2);
            EscreverProc(area + 7, y0, 2);
            for (var i = 0; i < n; i++)
            {
                EscreverProc(Reg.Posicao(porta, i), x0 + (i % colunas) * w, 2);
                EscreverProc(Reg.Posicao(porta, i) + 2, y0 + (i / colunas) * h, 2);
            }
            presentes[porta] = n;
            for (var i = 0; i < n; i++) PadraoReceptora(porta, i);
        }
    }

    /// <summary>
    /// Creates default maps only for receivers that lack one. Lowering n hides receivers without
    /// deleting their registers.
    /// </summary>
    public void Presentes(int porta, int n)
    {
        lock (trava)
        {
            presentes[porta] = n;
            for (var i = 0; i < n; i++) if (!rec.ContainsKey((porta, i))) PadraoReceptora(porta, i);
        }
    }

    public int Aplicacoes { get; private set; }
    public int AplicacoesGiro { get; private set; }
    /// <summary>Quantas escritas este processador chegou a responder, com qualquer código.</summary>
    public int EscritasRespondidas { get { lock (trava) return escritasResp; } }
    /// <summary>Último modo de mapeamento que o centro mandou (ou nulo).</summary>
    public byte? UltimoMapping { get; private set; }
    /// <summary>Valor que a receptora (porta e índice DENTRO da porta) guarda em <paramref name="reg"/>.</summary>
    public byte[] LerRx(int porta, int idx, uint reg, int n)
    {
        lock (trava)
        {
            var o = new byte[n];
            for (var i = 0; i < n; i++)
                o[i] = rec.TryGetValue((porta, idx), out var m) && m.TryGetValue(reg + (uint)i, out var v) ? v : (byte)0;
            return o;
        }
    }

    /// <summary>
    /// Layout: three fixed bytes, a zero byte, up to four version bytes at offsets 4 to 7, the
    /// ASCII text from offset 8, and a trailing zero. The array length is 8 plus the text length
    /// plus 1.
    /// </summary>
    public static byte[] BlocoPrograma(string texto, params byte[] versao)
    {
        var b = new byte[8 + texto.Length + 1];
        b[0] = 0xCF; b[1] = 0xE9; b[2] = 0x0C;
        for (var i = 0; i < 4 && i < versao.Length; i++) b[4 + i] = versao[i];
        System.Text.Encoding.ASCII.GetBytes(texto).CopyTo(b, 8);
        return b;
    }

    public int LeiturasProgramaRx { get { lock (trava) return leiturasProgRx; } }
    public int AtrasoProgramaRxMs { get; set; }

    /// <summary>
    /// Replaces the whole map, so earlier writes to this receiver are discarded.
    /// </summary>
    private void PadraoReceptora(int porta, int i)
    {
        var r = new Dictionary<uint, byte>
        {
            [0x02000001] = 0xFF,
            [0x0A000000] = 0x80,
            [0x0A000001] = 0x46,
            [0x0A000003] = 0xB2
        };
        var bloco = BlocoPrograma(ProgramaRxPadrao, 1, 3, 0, 0);
        for (var k = 0; k < bloco.Length; k++) r[0x08000000 + (uint)k] = bloco[k];
        rec[(porta, i)] = r;
    }

    /// <summary>
    /// Stores the lowest bytes of valor, least significant first, and drops higher bits. Callers
    /// other than the constructor hold trava.
    /// </summary>
    private void EscreverProc(uint end, int valor, int bytes)
    {
        for (var k = 0; k < bytes; k++) proc[end + (uint)k] = (byte)(valor >> (8 * k));
    }

    public int Trocas { get { lock (trava) return trocas; } }

    /// <summary>
    /// Creates a default map when missing but leaves presentes unchanged, so the receiver may still
    /// be unreachable over the protocol.
    /// </summary>
    public void DefinirRx(int porta, int idx, uint reg, params byte[] dados)
    {
        lock (trava)
        {
            if (!rec.TryGetValue((porta, idx), out var m)) { PadraoReceptora(porta, idx); m = rec[(porta, idx)]; }
            for (var i = 0; i < dados.Length; i++) m[reg + (uint)i] = dados[i];
        }
    }

    public byte LerReceptora(int porta, int idx, uint reg)
    {
        lock (trava)
            return rec.TryGetValue((porta, idx), out var m) && m.TryGetValue(reg, out var v) ? v : (byte)0;
    }

    /// <summary>
    /// Port 0 lets the system choose free ports, which are published in PortaTcp and PortaUdp. The
    /// identity registers are written here rather than in the constructor, so property changes made
    /// before this call take effect. Serie must hold at least 8 bytes.
    /// </summary>
    public void Iniciar()
    {
        tcp = new TcpListener(IPAddress.Loopback, 0);
        tcp.Start();
        PortaTcp = ((IPEndPoint)tcp.LocalEndpoint).Port;
        udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        PortaUdp = ((IPEndPoint)udp.Client.LocalEndPoint!).Port;
        var nome = System.Text.Encoding.UTF8.GetBytes(Nome);
        lock (trava)
        {
            EscreverProc(0x00000002, IdModelo, 2);
            for (var i = 0; i < 8; i++) proc[0x16 + (uint)i] = Serie[i];
            proc[0x14000000] = 0xA8;
            proc[0x14000010] = 0;
            proc[0x14000011] = (byte)nome.Length;
            // The name is stored as UTF-8 bytes, preceded by its byte length at 0x14000011.
            for (var i = 0; i < nome.Length && i < 70; i++) proc[0x14000012 + (uint)i] = nome[i];
            proc[0x00000006] = 0xA8;
            EscreverProc(0x00000007, TamanhoPacote, 2);
        }
        tarefas.Add(Task.Run(AceitarTcp));
        tarefas.Add(Task.Run(AtenderUdp));
    }

    /// <summary>
    /// Always decrements the counter in finally, even when the connection fails. Reopening is
    /// skipped during disposal, and bind errors are ignored.
    /// </summary>
    private async Task Atender(TcpClient c)
    {
        try
        {
            await AtenderConexao(c);
        }
        finally
        {
            bool reabrir;
            lock (trava)
            {
                conexoes = Math.Max(0, conexoes - 1);
                reabrir = UmaConexao == "recusa" && conexoes == 0;
            }
            if (reabrir && !fim.IsCancellationRequested)
            {
                try
                {
                    tcp = new TcpListener(IPAddress.Loopback, PortaTcp);
                    tcp.Start();
                }
                catch { }
            }
        }
    }

    /// <summary>
    /// Registers the client in ativas for the lifetime of the connection so DerrubarConexoes can
    /// close it.
    /// </summary>
    private async Task AtenderConexao(TcpClient c)
    {
        using (c)
        {
            lock (trava)
            {
                ativas.Add(c);
                ConexoesAtendidas++;
            }
            try
            {
                await AtenderStream(c);
            }
            finally
            {
                lock (trava) ativas.Remove(c);
            }
        }
    }

    /// <summary>
    /// Bytes accumulate in an 8 KB buffer, and each parsed frame's bytes are shifted out of its
    /// front. An incomplete frame waits for more data. Any other non-complete result is dropped
    /// after its bytes are consumed, and response frames from the peer are ignored. Any exception
    /// ends the connection silently.
    /// </summary>
    private async Task AtenderStream(TcpClient c)
    {
        var s = c.GetStream();
        var buf = new byte[8192];
        var qtd = 0;
        try
        {
            while (!fim.IsCancellationRequested)
            {
                var lidos = await s.ReadAsync(buf.AsMemory(qtd), fim.Token);
                if (lidos == 0) return;
                qtd += lidos;
                while (qtd > 0)
                {
                    var leitura = Pacote55AA.TentarLer(buf.AsSpan(0, qtd), out var q, out var usados);
                    if (leitura == Pacote55AA.Leitura.Incompleto) break;
                    Buffer.BlockCopy(buf, usados, buf, 0, qtd - usados);
                    qtd -= usados;
                    if (leitura != Pacote55AA.Leitura.Completo || q.EhResposta) continue;

                    Recebidos.Enqueue(q);
                    var resp = Responder(q);
                    // The save delay applies only to writes at 0x01000001 that received a reply.
                    if (resp != null && AtrasoSaveMs > 0 && !q.EhLeitura && q.Endereco == 0x01000001)
                        await Task.Delay(AtrasoSaveMs, fim.Token);
                    if (resp != null)
                        await s.WriteAsync(resp, fim.Token);
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Public so tests can drive it without a socket. The program-read delay sleeps before taking
    /// the lock, so other connections are not blocked. Counters update even for requests that are
    /// later refused or ignored.
    /// </summary>
    public byte[]? Responder(Quadro55AA q)
    {
        var leProgramaRx = q.EhLeitura && q.Tipo == 1 && q.Endereco == 0x08000000;
        if (leProgramaRx && AtrasoProgramaRxMs > 0) Thread.Sleep(AtrasoProgramaRxMs);

        lock (trava)
        {
            trocas++;
            if (leProgramaRx) leiturasProgRx++;
            if (!q.EhLeitura) escritasResp++;

            // Operations above 1 get status 4, and frames for other destinations get no reply at
            // all.
            if (q.Operacao > 1) return Pacote55AA.MontarResposta(q, 4, ReadOnlySpan<byte>.Empty);
            if (q.Destino != 0 && q.Destino != 0xFF) return null;

            // Type 4 accepts only the receiver save write, which starts the busy window.
            // Everything else gets status 4.
            if (q.Tipo == 4)
            {
                if (q.EhLeitura || q.Endereco != 0x01000011) return Pacote55AA.MontarResposta(q, 4, ReadOnlySpan<byte>.Empty);
                GravacoesRxTipo4++;
                ocupadoAte = DateTime.UtcNow.AddMilliseconds(OcupadoMs);
                return Pacote55AA.MontarResposta(q, 0, ReadOnlySpan<byte>.Empty);
            }

            // Too-long writes get status 0xFF before reaching either handler.
            if (!q.EhLeitura && MaxDadosAceitos > 0 && q.Dados.Length > MaxDadosAceitos)
                return Pacote55AA.MontarResposta(q, 0xFF, ReadOnlySpan<byte>.Empty);

            if (q.Tipo == 0) return ResponderProcessador(q);
            if (q.Tipo == 1) return ResponderReceptoras(q);
            return Pacote55AA.MontarResposta(q, 4, ReadOnlySpan<byte>.Empty);
        }
    }

    /// <summary>
    /// The checks run in order, so earlier flags win. For example, a save write succeeds even when
    /// Bloco13NaoLe is set.
    /// </summary>
    private byte[]? ResponderProcessador(Quadro55AA q)
    {
        if (!q.EhLeitura && q.Endereco == 0x01000001)
        {
            GravacoesProc++;
            // Snapshot copy, so later writes do not change what LerFlash returns.
            flash = new Dictionary<uint, byte>(proc);
            return Pacote55AA.MontarResposta(q, 0, ReadOnlySpan<byte>.Empty);
        }
        if (Bloco13NaoLe && q.EhLeitura && q.Endereco >> 24 == 0x13)
            return Pacote55AA.MontarResposta(q, 4, ReadOnlySpan<byte>.Empty);
        if (q.EhLeitura && q.Endereco == 0x13410000 && Seletor13410000NaoLe)
            return Pacote55AA.MontarResposta(q, 4, ReadOnlySpan<byte>.Empty);
        if (!q.EhLeitura && q.Endereco == 0x13410000)
            leiturasDesdeSeletor = 0;

        // The response length always equals Comprimento, truncated or zero-padded. Right after a
        // selector write, the first read returns the header and later reads return the selected
        // input's EDID. An unknown input returns all zeros.
        if (q.EhLeitura && q.Endereco == 0x13400000)
        {
            LeiturasEdid++;
            var edid = new byte[(int)q.Comprimento];
            int entrada = proc.TryGetValue(0x13410000, out var seletor) ? seletor : 0;
            if (Edids.TryGetValue(entrada, out var conteudo))
            {
                var origem = leiturasDesdeSeletor == 0 ? Convert.FromHexString(CabecalhoEdidHex) : conteudo;
                Array.Copy(origem, edid, Math.Min(edid.Length, origem.Length));
            }
            leiturasDesdeSeletor++;
            return Pacote55AA.MontarResposta(q, 0, edid);
        }

        if (!q.EhLeitura && q.Endereco >= 0x13022000 && q.Endereco < 0x13022180)
        {
            Recusas13022000++;
            return Pacote55AA.MontarResposta(q, 4, ReadOnlySpan<byte>.Empty);
        }

        // The byte increment wraps, so 255 becomes 0. Overrides and source changes for this write
        // are skipped.
        if (!q.EhLeitura && q.Endereco == 0x13020000 && Escritas13Erradas > 0 && q.Dados.Length > 29)
        {
            Escritas13Erradas--;
            var errados = q.Dados.ToArray();
            errados[29]++;
            for (var i = 0; i < errados.Length; i++) proc[q.Endereco + (uint)i] = errados[i];
            return Pacote55AA.MontarResposta(q, 0, ReadOnlySpan<byte>.Empty);
        }

        if (q.EhLeitura)
        {
            if (fonteMudaEm is { } quando && DateTime.UtcNow >= quando)
            {
                proc[0x13020014] = (byte)FonteMudaPara;
                fonteMudaEm = null;
            }

            if (Bloco0220Zerado && Em0220(q.Endereco))
                return Pacote55AA.MontarResposta(q, 0, new byte[(int)q.Comprimento]);

            // With LeiturasAtrasadas0220 = 2, the first two overlapping reads count down and still
            // see old bytes. The third stores the write before reading, so it sees the new data.
            if (pendente0220 is { } pendente
                && q.Endereco < pendente.Endereco + (uint)pendente.Dados.Length
                && pendente.Endereco < q.Endereco + q.Comprimento)
            {
                if (pendente.Atraso > 0)
                {
                    pendente0220 = (pendente.Endereco, pendente.Dados, pendente.Atraso - 1);
                }
                else
                {
                    for (var i = 0; i < pendente.Dados.Length; i++) proc[pendente.Endereco + (uint)i] = pendente.Dados[i];
                    pendente0220 = null;
                }
            }

            var resposta = new byte[(int)q.Comprimento];
            for (var i = 0; i < resposta.Length; i++)
            {
                var end = q.Endereco + (uint)i;
                if (DeslocarSegundoPedaco && NoSegundoPedaco(end)) end -= 4;
                resposta[i] = proc.TryGetValue(end, out var v) ? v : (byte)0;
                // (90 + trocas) | 1 is always odd and nonzero, so every chosen byte differs from
                // the stored value.
                if (Lixo13NaLeitura && Lixo13(end)) resposta[i] ^= (byte)((90 + trocas) | 1);
            }
            return Pacote55AA.MontarResposta(q, 0, resposta);
        }

        if (Em0220(q.Endereco) && Bloco0220Zerado)
            return Pacote55AA.MontarResposta(q, 0, ReadOnlySpan<byte>.Empty);

        if (Em0220(q.Endereco) && LeiturasAtrasadas0220 > 0)
        {
            // Replaces any earlier pending write, which is then lost.
            pendente0220 = (q.Endereco, q.Dados.ToArray(), LeiturasAtrasadas0220);
            return Pacote55AA.MontarResposta(q, 0, ReadOnlySpan<byte>.Empty);
        }

        if (!IgnorarEscritaEm.Contains(q.Endereco))
            for (var i = 0; i < q.Dados.Length; i++) proc[q.Endereco + (uint)i] = q.Dados[i];

        // Only writes longer than 20 bytes reach offset 0x14, so shorter ones skip the source
        // overrides.
        if (q.Endereco == 0x13020000 && q.Dados.Length > 20)
        {
            if (FonteRespondida is { } fonte) proc[0x13020014] = (byte)fonte;
            if (Bloco13AposEscrita != null)
                foreach (var (deslocamento, valor) in Bloco13AposEscrita)
                    proc[(uint)(0x13020000 + deslocamento)] = valor;
            if (FonteMudaMs > 0) fonteMudaEm = DateTime.UtcNow.AddMilliseconds(FonteMudaMs);
        }

        if (FonteMudaNaEscritaEm != 0 && q.Endereco == FonteMudaNaEscritaEm)
            proc[0x13020014] = (byte)FonteMudaPara;

        return Pacote55AA.MontarResposta(q, 0, ReadOnlySpan<byte>.Empty);
    }

    /// <summary>
    /// Silence during the busy window also covers the save write itself.
    /// </summary>
    private byte[]? ResponderReceptoras(Quadro55AA q)
    {
        if (DateTime.UtcNow < ocupadoAte) return null;

        if (!q.EhLeitura && q.Endereco == 0x01000011)
        {
            GravacoesRxTipo1++;
            ocupadoAte = DateTime.UtcNow.AddMilliseconds(OcupadoMs);
            return Pacote55AA.MontarResposta(q, 0, ReadOnlySpan<byte>.Empty);
        }

        // Port 0xFF targets ports 0 to Portas-1, and receiver 0xFFFF targets every present
        // receiver on those ports. Out-of-range ports and indices are skipped.
        IEnumerable<int> portas = q.Porta != 0xFF ? new[] { (int)q.Porta } : Enumerable.Range(0, Portas);
        var alvos = new List<Dictionary<uint, byte>>();
        foreach (var p in portas)
        {
            if (p < 0 || p >= presentes.Length) continue;
            if (q.Receptora == 0xFFFF)
            {
                for (var i = 0; i < presentes[p]; i++) alvos.Add(rec[(p, i)]);
            }
            else if (q.Receptora < presentes[p])
            {
                alvos.Add(rec[(p, (int)q.Receptora)]);
            }
        }

        if (alvos.Count == 0)
            return SilencioSemReceptora ? null : Pacote55AA.MontarResposta(q, 1, ReadOnlySpan<byte>.Empty);
        if (q.EhLeitura && FalharLeituraRxEm.Contains(q.Endereco))
            return Pacote55AA.MontarResposta(q, 1, ReadOnlySpan<byte>.Empty);
        if (q.EhLeitura && SilenciarLeituraRxEm.Contains(q.Endereco))
            return null;

        // Reads answer from the first target only, while writes reach every target.
        if (q.EhLeitura)
        {
            var resposta = new byte[(int)q.Comprimento];
            for (var i = 0; i < resposta.Length; i++)
                resposta[i] = alvos[0].TryGetValue(q.Endereco + (uint)i, out var v) ? v : (byte)0;
            return Pacote55AA.MontarResposta(q, 0, resposta);
        }

        if (!IgnorarEscritaRxEm.Contains(q.Endereco))
            foreach (var alvo in alvos)
                for (var i = 0; i < q.Dados.Length; i++) alvo[q.Endereco + (uint)i] = q.Dados[i];

        // Counted after storing, so these counts increase even when the address is in
        // IgnorarEscritaRxEm.
        if (q.Endereco == 0x01000012 && q.Dados.Length == 1 && q.Dados[0] == 0xAA) Aplicacoes++;
        if (q.Endereco == 0x01000012 && q.Dados.Length == 1 && q.Dados[0] == 0) AplicacoesGiro++;
        if (q.Endereco == 0x01000108 && q.Dados.Length == 1) UltimoMapping = q.Dados[0];

        return Pacote55AA.MontarResposta(q, 0, ReadOnlySpan<byte>.Empty);
    }

    /// <summary>
    /// Replies with TextoUdp to the sender only when the payload is exactly the ASCII query. Errors
    /// are ignored until cancellation.
    /// </summary>
    private async Task AtenderUdp()
    {
        while (!fim.IsCancellationRequested)
        {
            try
            {
                var r = await udp!.ReceiveAsync(fim.Token);
                if (System.Text.Encoding.ASCII.GetString(r.Buffer) == "rqProMI:")
                    await udp.SendAsync(System.Text.Encoding.ASCII.GetBytes(TextoUdp), r.RemoteEndPoint, fim.Token);
            }
            catch
            {
                if (fim.IsCancellationRequested) break;
            }
        }
    }

    /// <summary>
    /// Cancels the loops, stops the listener and closes the UDP socket so pending receives end,
    /// then waits at most 2 seconds for the tasks and ignores failures.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        fim.Cancel();
        try { tcp?.Stop(); } catch { }
        lock (trava)
        {
            foreach (var c in presas)
                try { c.Dispose(); } catch { }
            presas.Clear();
        }
        try { udp?.Dispose(); } catch { }
        try { await Task.WhenAll(tarefas).WaitAsync(TimeSpan.FromSeconds(2)); } catch { }
    }
}
