using System.Diagnostics;
using System.Runtime.InteropServices;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace DorveFen.Motor;

/// <summary>A captura do motor: um laço próprio que usa a DDA
/// (<c>IDXGIOutputDuplication</c>) na adaptadora do monitor pedido. Conta os
/// quadros que a tela compõe e, a pedido, entrega uma foto BGRA da última
/// cópia.</summary>
///
/// <remarks>
/// <para><b>A DDA conta o que muda na tela.</b> <c>AccumulatedFrames</c> é a
/// conta do que passou desde a olhada anterior; sem nada a passar,
/// <c>AcquireNextFrame</c> expira (<c>DXGI_ERROR_WAIT_TIMEOUT</c>), que é a
/// tela parada.</para>
///
/// <para><b>Perde o acesso</b> quando o Windows troca o modo da exibição:
/// <c>DXGI_ERROR_ACCESS_LOST</c>; a duplicação é reaberta e o laço segue.</para>
///
/// <para><b>Modo intermitente:</b> a duplicação abre uma janela de
/// <see cref="JanelaMs"/> a cada <see cref="IntervaloMs"/> e fecha em
/// seguida; o <see cref="Qps"/> passa a ser o da última janela inteira.</para>
/// </remarks>
internal sealed class CapturaDda : IDisposable
{
    readonly AutoResetEvent pronta = new(false);

    /// <summary>Nome do monitor e as medidas dele; a placa e o LUID da
    /// adaptadora em que ele está.</summary>
    public readonly string Monitor;
    public int W { get; private set; }
    public int H { get; private set; }
    public string Placa { get; private set; } = "";
    public string Luid { get; private set; } = "";

    /// <summary>Período e duração, em ms, da janela do modo intermitente.</summary>
    public int IntervaloMs = 500;
    public int JanelaMs = 250;

    /// <summary>Liga o modo intermitente: a duplicação não fica aberta no
    /// contínuo, só nas janelas.</summary>
    public volatile bool Intermitente;

    public long Quadros, Perdas, Aberturas, Janelas;
    public bool Ativa => dev != null && Erro == "";
    public string Erro { get; private set; } = "";
    public string Formato { get; private set; } = "";

    ID3D11Device dev;
    ID3D11DeviceContext ctx;
    IDXGIOutputDuplication dup;
    ID3D11Texture2D copia, leitura;
    IDXGIOutput1 saida;
    readonly Thread th;
    volatile bool sair;
    long abertaEm;
    readonly Queue<(long t, int n)> janela = new();
    double qpsJanela = -1;
    long qpsJanelaEm;

    public double Qps
    {
        // No modo intermitente vale a última janela inteira, por até 3 s.
        get
        {
            if (Intermitente)
                return Stopwatch.GetTimestamp() - qpsJanelaEm <
                    3 * Stopwatch.Frequency
                    ? qpsJanela : -1;
            lock (janela)
            {
                long c = Stopwatch.GetTimestamp();
                // This keeps only the last 2 s of arrivals, so the sum halved is frames per
                // second. For example, 120 frames in 2 s give 60.0.
                while (janela.Count > 0 &&
                    c - janela.Peek().t > 2 * Stopwatch.Frequency) janela.Dequeue();
                // Sem duplicação, ou aberta há menos de 2 s, não há média.
                if (dup == null || c - abertaEm < 2 * Stopwatch.Frequency) return -1;
                // A media de 2 s pela janela.
                return Math.Round(janela.Sum(x => x.n) / 2.0, 1);
            }
        }
    }

    public CapturaDda(string monitor)
    {
        Monitor = monitor;
        th = new Thread(Laco) { IsBackground = true, Name = "sombra: captura DDA",
                                Priority = ThreadPriority.BelowNormal };
        th.Start();
    }

    // ------------------------------------------------------ o laço

    /// <summary>Cria o device na adaptadora que tem a saída do monitor
    /// pedido.</summary>
    void Device()
    {
        if (dev != null) return;
        using var fabrica = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
        for (uint i = 0; fabrica.EnumAdapters1(i, out IDXGIAdapter1 adaptadora).Success; i++)
        {
            using (adaptadora)
            {
                for (uint j = 0; ((IDXGIAdapter)adaptadora).EnumOutputs(j, out var saida).Success; j++)
                {
                    if (!string.Equals(saida.Description.DeviceName, Monitor,
                                       StringComparison.OrdinalIgnoreCase))
                    { saida.Dispose(); continue; }
                    // DriverType must be Unknown when an explicit adapter is passed. The device
                    // has to sit on the adapter that owns the output for DuplicateOutput to work.
                    D3D11.D3D11CreateDevice(adaptadora, DriverType.Unknown,
                        DeviceCreationFlags.BgraSupport,
                        new[] { FeatureLevel.Level_11_1, FeatureLevel.Level_11_0 },
                        out dev, out ctx).CheckError();
                    this.saida = saida.QueryInterface<IDXGIOutput1>();
                    saida.Dispose();
                    var ad = adaptadora.Description1;
                    Placa = ad.Description.Trim();
                    // The high part comes first, then the low part, each as 8 lowercase hex
                    // digits.
                    Luid = $"{ad.Luid.HighPart:x8}{ad.Luid.LowPart:x8}";
                    return;
                }
            }
        }
        // This is caught by the loop, which records Erro and retries after 1 s.
        throw new InvalidOperationException("monitor " + Monitor + " não encontrado");
    }

    /// <summary>Abre a duplicação e lê o modo da tela.</summary>
    void Abrir()
    {
        Device();
        dup = saida.DuplicateOutput(dev);
        var m = dup.Description.ModeDescription;
        W = (int)m.Width; H = (int)m.Height; Formato = m.Format.ToString();
        abertaEm = Stopwatch.GetTimestamp();
        Aberturas++;
        Erro = "";
        // Only the first opening is logged. Reopenings after a loss and every intermittent window
        // stay silent.
        if (Aberturas == 1)
            Log.E($"sombra: captura DDA de {Monitor} ({W}×{H}, {Formato}) na placa {Placa} " +
                $"({(Intermitente ? $"intermitente: {JanelaMs} ms a cada {IntervaloMs} ms" : "contínua")})");
    }

    void FecharDup()
    {
        try { dup?.Dispose(); } catch { }
        dup = null;
    }

    void FecharTudo()
    {
        FecharDup();
        copia?.Dispose(); leitura?.Dispose(); copia = leitura = null; temCopia = false;
        saida?.Dispose(); saida = null;
        try { ctx?.ClearState(); } catch { }
        ctx?.Dispose(); dev?.Dispose(); ctx = null; dev = null;
    }

    /// <summary>Um turno: pede o quadro e, se houve, copia o back buffer para
    /// a textura-cópia (cria/recria se a tela mudou de modo). <c>false</c> na
    /// tela parada, <c>null</c> quando o acesso foi perdido.</summary>
    bool? Pegar(uint ms, List<(long t, int n)> marcas)
    {
        IDXGIResource? rec = null;
        bool pegou = false;
        try
        {
            var r = dup.AcquireNextFrame(ms, out var info, out rec);
            // 0x887A0027 = DXGI_ERROR_WAIT_TIMEOUT (tela parada);
            // 0x887A0026 = DXGI_ERROR_ACCESS_LOST.
            if (r.Code == unchecked((int)0x887A0027)) return false;
            if (r.Code == unchecked((int)0x887A0026)) { Perdas++; return null; }
            r.CheckError();
            pegou = true;
            // A zero LastPresentTime means nothing new was presented, so only real presents are
            // counted.
            if (info.LastPresentTime != 0 && info.AccumulatedFrames > 0)
            {
                Quadros += info.AccumulatedFrames;
                if (marcas != null)
                    marcas.Add((info.LastPresentTime, (int)info.AccumulatedFrames));
                else lock (janela) janela.Enqueue(
                    (Stopwatch.GetTimestamp(), (int)info.AccumulatedFrames));
            }
            if (rec != null)
            {
                using var tex = rec.QueryInterface<ID3D11Texture2D>();
                var d = tex.Description;
                if (copia == null || copia.Description.Width != d.Width ||
                    copia.Description.Height != d.Height || copia.Description.Format != d.Format)
                {
                    copia?.Dispose(); leitura?.Dispose();
                    copia = dev.CreateTexture2D(new Texture2DDescription(d.Format,
                        d.Width, d.Height, 1, 1, BindFlags.None, ResourceUsage.Default,
                        CpuAccessFlags.None, 1, 0, ResourceOptionFlags.None));
                    leitura = dev.CreateTexture2D(new Texture2DDescription(d.Format,
                        d.Width, d.Height, 1, 1, BindFlags.None, ResourceUsage.Staging,
                        CpuAccessFlags.Read, 1, 0, ResourceOptionFlags.None));
                }
                ctx.CopyResource(copia, tex);
                temCopia = true;
            }
            return true;
        }
        finally { rec?.Dispose(); if (pegou) { try { dup?.ReleaseFrame(); } catch { } } }
    }

    bool temCopia;

    /// <summary>Pedido de foto pendente, atendido pelo laço em
    /// <see cref="Entregar"/>.</summary>
    volatile bool pedido;

    byte[] fotoPx; int fotoW, fotoH;
    public byte[] Foto(out int w, out int h)
    {
        w = h = 0;
        // Reset comes before raising the request, so a leftover Set cannot answer it.
        pronta.Reset();
        pedido = true;
        // Não responder em 2 s = o laço travou; não se devolve a foto velha.
        if (!pronta.WaitOne(2000)) { pedido = false; return null; }
        var px = fotoPx; w = fotoW; h = fotoH;
        return px;
    }

    void Entregar()
    {
        if (!pedido) return;
        pedido = false;
        // This is cleared first, so a failed read never hands back an older frame.
        fotoPx = null;
        try
        {
            if (temCopia && copia != null && leitura != null && ctx != null)
            {
                var d = copia.Description;
                // Only 8-bit BGRA is copied. Any other format sets Erro, which makes Ativa false
                // until the next Abrir clears it.
                if (d.Format != Format.B8G8R8A8_UNorm && d.Format != Format.B8G8R8A8_UNorm_SRgb)
                { Erro = "formato da tela " + d.Format + " (HDR?) não comparável"; }
                else
                {
                    // A Default-usage texture cannot be mapped by the CPU, so it is copied into
                    // the Staging one first.
                    ctx.CopyResource(leitura, copia);
                    var md = ctx.Map(leitura, 0, MapMode.Read);
                    try
                    {
                        int w = (int)d.Width, h = (int)d.Height;
                        // For example, 1920×1080 gives 8,294,400 bytes.
                        var px = new byte[w * h * 4];
                        // Rows are copied one by one because RowPitch can exceed w * 4 with
                        // padding.
                        for (int y = 0; y < h; y++)
                            Marshal.Copy(md.DataPointer + (nint)(y * md.RowPitch), px,
                                y * w * 4, w * 4);
                        fotoPx = px; fotoW = w; fotoH = h;
                    }
                    finally { ctx.Unmap(leitura, 0); }
                }
            }
        }
        catch (Exception e) { Log.E("sombra: leitura da captura: " + e.Message); }
        pronta.Set();
    }

    void Laco()
    {
        long quando = 0;
        while (!sair)
        {
            try
            {
                if (Intermitente)
                {
                    // Nenhuma duplicação fora da janela.
                    if (dup != null) FecharDup();
                    // A pending photo request opens a window at once instead of waiting for the
                    // next period.
                    if (Stopwatch.GetTimestamp() < quando && !pedido)
                    { Thread.Sleep(10); continue; }
                    // The next window is scheduled from this one's start. With 500/250 ms the
                    // duplication is open about half the time.
                    quando = Stopwatch.GetTimestamp() +
                        Stopwatch.Frequency * IntervaloMs / 1000;
                    Abrir();
                    Janelas++;
                    // A janela: guarda o instante e a soma de cada quadro que chega.
                    var marcas = new List<(long t, int n)>();
                    long ate = Stopwatch.GetTimestamp() +
                        Stopwatch.Frequency * JanelaMs / 1000;
                    bool parada = false;
                    while (Stopwatch.GetTimestamp() < ate)
                        if (Pegar(20, marcas) == null) { parada = true; break; }
                    // O qps da janela: os quadros depois do primeiro, divididos
                    // pelo tempo do primeiro ao último.
                    if (!parada && marcas.Count >= 3)
                    {
                        long a = marcas[0].t,
                             b = marcas[^1].t;
                        // The first mark's frames built up before instant a, so counting them
                        // would add frames outside the measured span.
                        int s = marcas.Skip(1).Sum(x => x.n);
                        if (b > a)
                        {
                            // LastPresentTime is in QPC ticks, the same clock as Stopwatch. For
                            // example, 4 marks of 1 frame each spanning 50 ms give s = 3, so 3 /
                            // 0.05 s = 60.0 qps.
                            qpsJanela = Math.Round(s * (double)Stopwatch.Frequency / (b - a), 1);
                            qpsJanelaEm = Stopwatch.GetTimestamp();
                        }
                    }
                    else if (!parada && marcas.Count < 2)
                    { qpsJanela = marcas.Count == 0 ? 0 : qpsJanela;
                      qpsJanelaEm = Stopwatch.GetTimestamp(); }
                    Entregar();
                    FecharDup();
                    continue;
                }
                if (dup == null) Abrir();
                var certo = Pegar(30, null);
                if (certo == null)
                {
                    Log.E("sombra: a captura DDA perdeu o acesso (troca de modo/tela segura); reabrindo");
                    FecharDup();
                    Thread.Sleep(200);
                    continue;
                }
                Entregar();
                // Sem quadro novo o turno segue na hora: a espera é a do
                // AcquireNextFrame.
                if (certo == false) continue;
            }
            catch (Exception e)
            {
                Erro = e.Message;
                Log.E("sombra: captura: " + e.Message);
                // Everything, including the device, is torn down, so the next turn enumerates
                // adapters again.
                FecharTudo();
                // This wakes a waiting Foto caller, which then gets null.
                if (pedido) { pedido = false; pronta.Set(); }
                Thread.Sleep(1000);
                continue;
            }
            // Frames presented during this pause add up in AccumulatedFrames, so none go
            // uncounted.
            Thread.Sleep(100);
        }
        FecharTudo();
    }

    public void Dispose()
    {
        sair = true;
        th.Join(3000);
    }
}

/// <summary>O uso da GPU pelo contador do PDH em inglês
/// (<c>GPU Engine(*)\Utilization Percentage</c>): soma por motor e devolve o
/// pico dos motores, em 0–100. A query é recriada a cada 30 s.</summary>
internal sealed class UsoGpu : IDisposable
{
    static readonly System.Text.RegularExpressions.Regex chave = new(
        @"luid_0x[0-9A-Fa-f]{8}_0x[0-9A-Fa-f]{8}_phys_\d+_eng_\d+_engtype_[A-Za-z0-9]+",
        System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// NOCAP100 leaves each instance unclipped. The cap to 100 is applied after summing.
    /// </summary>
    const uint PDH_FMT_DOUBLE_NOCAP100 = 0x00008200;
    const uint PDH_MORE_DATA = 0x800007D2;

    IntPtr q, c;
    long criadoEm;

    void Criar()
    {
        Fechar();
        if (PdhOpenQueryW(null, IntPtr.Zero, out q) != 0) { q = IntPtr.Zero; return; }
        // O caminho em INGLÊS: o localizado muda com o idioma do Windows.
        if (PdhAddEnglishCounterW(q, @"\GPU Engine(*)\Utilization Percentage",
                                  IntPtr.Zero, out c) != 0) { Fechar(); return; }
        // A rate counter needs two samples, so the first value read after creation is only the
        // baseline.
        PdhCollectQueryData(q);                        // a primeira amostra é a referência
        criadoEm = Environment.TickCount64;
    }

    void Fechar()
    {
        if (q != IntPtr.Zero) try { PdhCloseQuery(q); } catch { }
        q = c = IntPtr.Zero;
    }

    /// <summary>O uso de agora (0–100), ou <c>-1</c> se a API não deu ou a
    /// query acabou de ser (re)criada.</summary>
    public double Amostra()
    {
        try
        {
            // The query is rebuilt every 30 s, and that call returns -1.
            if (q == IntPtr.Zero || Environment.TickCount64 - criadoEm > 30_000)
            { Criar(); return -1; }
            if (PdhCollectQueryData(q) != 0) return -1;
            uint bytes = 0;
            uint rc = PdhGetFormattedCounterArrayW(c, PDH_FMT_DOUBLE_NOCAP100,
                                                   ref bytes, out var n, IntPtr.Zero);
            // The call with a null buffer only asks for the size. A result of 0 here means there
            // are no instances, so usage is 0.
            if (rc != PDH_MORE_DATA || bytes == 0) return rc == 0 ? 0 : -1;
            var p = Marshal.AllocHGlobal((int)bytes);
            try
            {
                // This can still fail if instances appeared between the two calls, and then the
                // result is -1.
                if (PdhGetFormattedCounterArrayW(c, PDH_FMT_DOUBLE_NOCAP100, ref bytes,
                                                 out n, p) != 0) return -1;
                var somas = new Dictionary<string, double>();
                int sz = Marshal.SizeOf<Item>();
                for (int i = 0; i < (int)n; i++)
                {
                    var it = Marshal.PtrToStructure<Item>(p + i * sz);
                    // Status 0 is valid data and 1 is new data. Anything else is skipped.
                    if (it.V.CStatus > 1) continue;     // VALID_DATA|NEW_DATA
                    var nome = Marshal.PtrToStringUni(it.Nome) ?? "";
                    // The match keeps only the luid, phys, eng and engtype part of the name, so
                    // every process on the same engine is summed. For example, 20 + 15 gives 35
                    // for that engine.
                    var m = chave.Match(nome);
                    if (m.Success)
                        somas[m.Value] = somas.GetValueOrDefault(m.Value) + it.V.Double;
                }
                return somas.Count == 0 ? 0 :
                    Math.Round(Math.Min(100, somas.Values.Max()), 1);
            }
            finally { Marshal.FreeHGlobal(p); }
        }
        catch { return -1; }
    }

    public void Dispose() => Fechar();

    /// <summary>
    /// The value sits at offset 8, after the 4-byte status and its alignment padding.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    struct Valor
    {
        [FieldOffset(0)] public uint CStatus;
        [FieldOffset(8)] public double Double;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct Item
    {
        /// <summary>
        /// Names point into the same buffer, so they are read before it is freed.
        /// </summary>
        public IntPtr Nome;
        public Valor V;
    }

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    static extern uint PdhOpenQueryW(string src, IntPtr user, out IntPtr query);

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    static extern uint PdhAddEnglishCounterW(IntPtr query, string path,
                                             IntPtr user, out IntPtr counter);

    [DllImport("pdh.dll")]
    static extern uint PdhCollectQueryData(IntPtr query);

    [DllImport("pdh.dll")]
    static extern uint PdhCloseQuery(IntPtr query);

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    static extern uint PdhGetFormattedCounterArrayW(IntPtr counter, uint fmt,
        ref uint bytes, out uint count, IntPtr buffer);
}
