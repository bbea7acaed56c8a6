using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DorveFen.Motor;

/// <summary>Compara o que o Resolume está mostrando com o que o motor calcula.
/// Lê persiana, Hz e fluidez do Resolume. Guarda as últimas divergências com
/// imagem e diferença por bloco.</summary>
internal sealed class Sombra : IDisposable
{
    private readonly Motor motor;

    /// <summary>Tamanho do leque, em pixels de LED. Com ele, cada fatia é
    /// espalhada de volta no seu próprio pedaço.</summary>
    public int SaidaW, SaidaH;

    /// <summary>Guardar as imagens das divergências. Sempre recolhe as amostras em
    /// miniatura.</summary>
    public bool Imagens;
    public string Monitor = "";
    public int QpsPedido = 2;
    public int Tolerancia = 24;
    public int BlocosMin = 1;
    /// <summary>Em que fonte a sombra olha o Resolume: "dda", "foto" ou "auto".</summary>
    public string FontePedida = "auto";
    // DDA: contínua ou intermitente
    public string Captura = "continua";
    // a fase da comparação, lida de fora (ex.: pelo vigia, para mostrar onde trava)
    private volatile string fase = "";
    private long faseEm = Stopwatch.GetTimestamp();

    /// <summary>Hz alvo: a fluidez é medida contra o menor entre ele e o Hz do monitor.</summary>
    public double Alvo = 60;
    public List<Fatia> Fatias = [];
    /// <summary>Onde guardar as imagens das divergências; vazio = não guarda.</summary>
    public string PastaImagens = "";
    public string Estado = "normal", Motivo = "", FonteUsada = "";
    public int QpsAgora = 2;   // o que a comparação pede no momento (cai sozinha com a fluidez ou o calor)

    private readonly List<JsonObject> divs = [];   // as últimas divergências, com recorte — memória, não disco
    private readonly List<JsonObject> eventos = [];
    private string[] noAr = [];        // Título de cada clipe que toca, na ordem do leque (de cima a baixo)
    private double hz = -1, qpsSaida = -1, gpuPct = -1;
    private double hzSimulado = -1;   // teste: diz o Hz do monitor sem abrir o Resolume
    public double GpuSimulada = -1;    // teste: diz a GPU do Windows sem olhar o próprio Windows
    public double QpsSimulado = -1;    // teste: diz o qps da saída sem abrir a DDA
    private long hzEm;
    private string melhorPendente = "";
    private double ultimoQpsMedido = -1;
    private string ultimoQpsEm = "";
    private readonly UsoGpu uso = new();
    private readonly Thread th;
    private readonly Thread vigia;
    private volatile bool sair;
    private volatile CapturaDda? cap;
    private readonly object capLk = new(); // a DDA só se abre/fecha aqui; não cabe dentro do lock do estado
    private string capMonitor = "";        // o monitor em que a DDA aberta foi criada
    public readonly ControleCaptura Ctl = new();  // o que a sombra decide e os números das métricas
    private int okSeguidos;
    private readonly object lk = new();
    public MemoriaImagem? Mini;     // miniaturas das divergências, para a interface nova
    private long comparacoes, divergencias, puladasTransicao, puladasSemFoto, ddaAberturas, ddaFechamentos;
    public readonly long Inicio = Stopwatch.GetTimestamp();
    public readonly DateTimeOffset InicioEm = DateTimeOffset.Now;
    public bool PausaUsuario;   // o usuário mandou parar; independe das outras decisões
    private JsonObject? ultima;
    private double somaIguaisPct;
    private int imagensGuardadas; private long divsDescartadas;

    // máquina de estados
    private long mudouEm;
    private double transicaoS;
    private byte[]? fotoPagina; private int fotoW, fotoH;
    private long fotoEm, fotoComparada;

    public Sombra(Motor m, JsonElement d)
    {
        motor = m;
        Configurar(d);
        Evento("ligada", $"sombra ligada (monitor do Resolume {(Monitor == "" ? "—" : Monitor)}, modo {Ctl.Modo}, {QpsPedido} qps, tolerância {Tolerancia})");
        AjustarCaptura();
        // NÃO é Highest: a cópia em GPU teria que ganhar do desenho; se a sombra
        // atrapalhar, é o motor que atrasa.
        th = new Thread(Laco) { IsBackground = true, Name = "sombra", Priority = ThreadPriority.Normal };
        th.Start();
        // o vigia: anota no log em que fase a thread está quando ela demora.
        vigia = new Thread(Vigiar) { IsBackground = true, Name = "sombra: vigia" };
        vigia.Start();
    }

    public void Configurar(JsonElement d)
    {
        lock (lk)
        {
            if (MotorProtocolo.Tem(d, "monitor")) Monitor = MotorProtocolo.S(d, "monitor", "");
            // qps 1–5, tolerance 1–255, minimum blocks 1–10000.
            if (MotorProtocolo.Tem(d, "qps")) QpsPedido = Math.Clamp((int)MotorProtocolo.N(d, "qps", 2), 1, 5);
            if (MotorProtocolo.Tem(d, "tolerancia")) Tolerancia = Math.Clamp((int)MotorProtocolo.N(d, "tolerancia", 24), 1, 255);
            if (MotorProtocolo.Tem(d, "blocosMin")) BlocosMin = Math.Clamp((int)MotorProtocolo.N(d, "blocosMin", 1), 1, 10000);
            // fonte da comparação: "foto" | "dda" | "auto"
            if (MotorProtocolo.Tem(d, "fonte"))
                FontePedida = MotorProtocolo.S(d, "fonte", "auto") is "dda" or "foto"
                    ? MotorProtocolo.S(d, "fonte", "") : "auto";
            // compatibilidade: o apontador antigo manda outro jeito de dizer a mesma coisa
            if (MotorProtocolo.Tem(d, "modo"))
                FontePedida = MotorProtocolo.S(d, "modo", "") == "snapshot" ? "foto"
                            : FontePedida == "dda" ? "dda" : "auto";
            // This runs on every Configurar call, even when neither field was present.
            Ctl.Pedir(FontePedida == "foto" ? "snapshot" : "captura");
            if (MotorProtocolo.Tem(d, "alvo")) Alvo = Math.Clamp(MotorProtocolo.N(d, "alvo", 60), 10, 240);
            if (MotorProtocolo.Tem(d, "imagens")) Imagens = MotorProtocolo.B(d, "imagens", false);
            // An open capture is switched live. A new one reads Captura when it is created.
            if (MotorProtocolo.Tem(d, "captura")) { Captura = MotorProtocolo.S(d, "captura", "") == "intermitente" ? "intermitente" : "continua"; var cc = cap; if (cc != null) cc.Intermitente = Captura != "continua"; }
            if (MotorProtocolo.Tem(d, "saidaW")) SaidaW = (int)MotorProtocolo.N(d, "saidaW", 0);
            if (MotorProtocolo.Tem(d, "saidaH")) SaidaH = (int)MotorProtocolo.N(d, "saidaH", 0);
            if (d.TryGetProperty("fatias", out var fs) && fs.ValueKind == JsonValueKind.Array)
            {
                // The list is replaced as a whole. An empty array clears it, and slices with any
                // zero or negative size are dropped.
                Fatias = [];
                foreach (var e in fs.EnumerateArray())
                {
                    var f = new Fatia(MotorProtocolo.N(e, "x", 0), MotorProtocolo.N(e, "y", 0), MotorProtocolo.N(e, "w", 0), MotorProtocolo.N(e, "h", 0),
                                      MotorProtocolo.N(e, "ox", 0), MotorProtocolo.N(e, "oy", 0), MotorProtocolo.N(e, "ow", 0), MotorProtocolo.N(e, "oh", 0));
                    if (f.W > 0 && f.H > 0 && f.Ow > 0 && f.Oh > 0) Fatias.Add(f);
                }
            }
            if (d.TryGetProperty("simular", out var sim) && sim.ValueKind == JsonValueKind.Object)
            {
                GpuSimulada = MotorProtocolo.N(sim, "gpu", -1);
                QpsSimulado = MotorProtocolo.N(sim, "qpsSaida", -1);
                // o Hz simulado substitui o do monitor: sem isto a saúde consultaria
                // o Hz real a cada 30 s.
                if (MotorProtocolo.Tem(sim, "hz")) hzSimulado = MotorProtocolo.N(sim, "hz", -1);
                if (MotorProtocolo.Tem(sim, "esperaDdaS")) Ctl.EsperaS = Math.Clamp(MotorProtocolo.N(sim, "esperaDdaS", 30), 0.2, 600);
                Log.E($"sombra: simulação (testes): gpu {GpuSimulada}, qps da saída {QpsSimulado}, hz {hzSimulado}");
            }
            if (MotorProtocolo.Tem(d, "pausar"))
            {
                var pausa = MotorProtocolo.B(d, "pausar", false);
                if (pausa != PausaUsuario)
                {
                    PausaUsuario = pausa;
                    Evento(pausa ? "pausada" : "retomada", pausa ? "pausada pelo usuário" : "retomada pelo usuário");
                }
            }
        }
    }

    /// <summary>O que está tocando na saída agora, na ordem do leque.
    ///
    /// Vai com <c>mudou</c> e <c>transicao</c> no mesmo comando de propósito: o
    /// aviso de troca precisa ir junto com a lista nova. E <c>transicao</c> é o
    /// tempo da animação de troca: comparar no meio dela pode dar divergência
    /// falsa.</summary>
    public void NoAr(JsonElement d)
    {
        lock (lk)
        {
            if (d.TryGetProperty("itens", out var it) && it.ValueKind == JsonValueKind.Array)
                noAr = it.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.String ? x.GetString() ?? "" : x.ToString()).ToArray();
            // A missing "mudou" counts as a change and restarts the transition window.
            if (MotorProtocolo.B(d, "mudou", true))
            {
                mudouEm = Stopwatch.GetTimestamp();
                // Transition length clamped to 0–30 s.
                transicaoS = Math.Clamp(MotorProtocolo.N(d, "transicao", 0), 0, 30);
            }
        }
    }

    /// <summary>Uma foto nova da saída, da thread das fotos.
    ///
    /// Copia e guarda o que a thread de comparação usa; não compara aqui.</summary>
    public void Foto(MemoriaImagem m)
    {
        byte[]? px = null; int w = 0, h = 0;
        if (m.Ler((p, ww, hh, st) =>
        {
            // Rows are copied one by one because the stride may exceed ww·4. The result is packed
            // at w·4 per row and is made before taking lk.
            px = new byte[ww * hh * 4];
            for (int y = 0; y < hh; y++) Marshal.Copy(p + y * st, px, y * ww * 4, ww * 4);
            w = ww; h = hh;
        }, out _) && px != null)
            lock (lk)
            {
                // Only the reference is swapped. Comparar reads all four fields under lk, so they
                // always belong to the same photo.
                fotoPagina = px; fotoW = w; fotoH = h;
                fotoEm = Stopwatch.GetTimestamp();
            }
    }

    /// <summary>Abre ou fecha a DDA conforme o pedido e o que o ControleCaptura decide.</summary>
    private void AjustarCaptura()
    {
        // No modo "foto" a sombra não abre a DDA nunca; conferir aqui também evita
        // abrir a DDA à toa e acusar "DDA falhou" para quem escolheu não usar DDA.
        bool quer = Monitor != "" && FontePedida != "foto" && Ctl.DdaAberta(PausaUsuario);
        CapturaDda? velha = null;
        lock (capLk)
        {
            // The capture is created and swapped inside capLk, but disposed after it is released
            // (see below), so a slow close blocks neither Dispose nor the state lock.
            if (quer && cap == null) { cap = new CapturaDda(Monitor) { Intermitente = Captura != "continua" }; capMonitor = Monitor; ddaAberturas++; Log.E("sombra: DDA aberta em " + Monitor); }
            else if (cap != null && (!quer || capMonitor != Monitor)) { velha = cap; cap = null; ddaFechamentos++; }
        }
        if (velha != null) { Fase("DDA: fechar"); velha.Dispose(); Log.E("sombra: DDA fechada"); Fase(""); }
    }

    private void Evento(string tipo, string motivo)
    {
        var ev = new JsonObject { ["em"] = DateTimeOffset.Now.ToString("o"), ["tipo"] = tipo, ["motivo"] = motivo, ["qpsSaida"] = qpsSaida, ["hz"] = hz, ["gpu"] = gpuPct };
        // Removing index 1 rather than 0 keeps the first entry, the "ligada" event logged by the
        // constructor, so the list always starts with the switch-on and holds at most 300 events.
        lock (eventos) { eventos.Add(ev); if (eventos.Count > 300) eventos.RemoveAt(1); }
        Log.E($"sombra: {tipo}: {motivo}");
    }

    /// <summary>
    /// Ordering used by the hysteresis: pausada &gt; reduzida &gt; anything else.
    /// </summary>
    private static int Grau(string e) => e == "pausada" ? 2 : e == "reduzida" ? 1 : 0;

    private void Laco()
    {
        // só dorme 50 ms e olha. A saúde (GPU, Hz) cobra 1 s; a comparação
        // cobra o qps. O que passar no meio fica para o próximo ciclo, sem acúmulo.
        long proximaSaude = 0;
        // The first comparison waits 1 s. proximaSaude starts at 0, so health runs on the first 50
        // ms tick, before any comparison.
        long proximaComparacao = Stopwatch.GetTimestamp() + Stopwatch.Frequency;
        while (!sair)
        {
            Thread.Sleep(50);
            var agora = Stopwatch.GetTimestamp();
            if (agora >= proximaSaude)
            {
                proximaSaude = agora + Stopwatch.Frequency;
                Fase("saúde");
                try { Saude(); } catch (Exception e) { Log.E("sombra: saúde: " + e.Message); }
                Fase("");
            }
            if (agora >= proximaComparacao)
            {
                // QpsAgora é decidido pela saúde; o que atrasou não se acumula.
                var qpsAgora = Math.Max(1, QpsAgora);
                proximaComparacao = agora + Stopwatch.Frequency / qpsAgora;
                // The timer keeps advancing while paused, so resuming never triggers a burst of
                // catch-up comparisons.
                if (Estado != "pausada" && !PausaUsuario)
                {
                    try { Comparar(); } catch (Exception e) { Log.E("sombra: comparação: " + e.ToString()); }
                    Fase("");
                }
            }
        }
    }

    /// <summary>Onde a thread está agora e desde quando — o vigia anota, para ver se travou.</summary>
    private void Fase(string f) { fase = f; faseEm = Stopwatch.GetTimestamp(); }

    private void Vigiar()
    {
        var visto = "";
        while (!sair)
        {
            Thread.Sleep(1000);
            var f = fase; var se = (Stopwatch.GetTimestamp() - faseEm) / (double)Stopwatch.Frequency;
            // visto joins the phase name with its start time, so a stuck phase is logged once,
            // after more than 5 s, and not again every second.
            if (f != "" && se > 5 && visto != f + faseEm) { visto = f + faseEm; Log.E($"sombra: a thread está há {se:0} s em \"{f}\""); }
        }
    }

    private void Saude()
    {
        Fase("saúde: GPU");
        var gpuNow = uso.Amostra();
        Fase("saúde: decidir");
        gpuPct = GpuSimulada >= 0 ? GpuSimulada : gpuNow;
        // cap is read once because AjustarCaptura on this thread, or Dispose, can set it to null.
        var ddaAgora = cap;
        qpsSaida = QpsSimulado >= 0 ? QpsSimulado : (ddaAgora?.Qps ?? -1);
        if (qpsSaida >= 0) { ultimoQpsMedido = qpsSaida; ultimoQpsEm = DateTimeOffset.Now.ToString("o"); }
        if (hzSimulado > 0) hz = hzSimulado;
        else if (Monitor != "" && (hz <= 0 || Stopwatch.GetTimestamp() - hzEm > 30 * Stopwatch.Frequency))
        {
            Fase("saúde: Hz");
            hz = HzExato(Monitor); hzEm = Stopwatch.GetTimestamp();
        }

        // Smoothness is judged against the lower of the monitor Hz and Alvo: a 144 Hz monitor with
        // Alvo 60 uses 60. An unknown Hz (≤ 0) is passed through as it is.
        var (estado, qpsPede, motivo) = SaudeSombra.Decidir(hz > 0 ? Math.Min(hz, Alvo) : hz, qpsSaida, gpuPct, QpsPedido);
        // Leitura DDA: persiana e proteção de dedo gordo (à vista de ControleCaptura).
        List<(string kind, string msg)> ef;
        lock (lk)
        {
            var (estadoNovo, motivoNovo) = Ctl.Passo((Stopwatch.GetTimestamp() - Inicio) / (double)Stopwatch.Frequency, estado, motivo, qpsSaida >= 0);
            // When the capture control overrides the state, the qps follows it: 0 when paused, at
            // most 1 when reduced.
            if (estadoNovo != estado) { estado = estadoNovo; qpsPede = estado == "pausada" ? 0 : estado == "reduzida" ? Math.Min(1, QpsPedido) : qpsPede; }
            motivo = motivoNovo;
            // The control's events are drained under lk and logged after it is released.
            ef = [.. Ctl.Eventos]; Ctl.Eventos.Clear();
        }
        foreach (var (kind, msg) in ef) Evento(kind, msg);
        // Called outside lk: closing the DDA may be slow and must not hold up the state lock.
        AjustarCaptura();
        lock (lk)
        {
            // histerese: sobe de imediato, desce só depois de 3 leituras seguidas boas
            if (Grau(estado) >= Grau(Estado))
            {
                // Only a change of state logs an event. A new reason under the same state updates
                // Motivo silently.
                if (estado != Estado || motivo != Motivo && estado != "normal")
                    if (estado != Estado) Evento(estado, motivo == "" ? "voltou ao normal" : motivo);
                Estado = estado; Motivo = motivo; QpsAgora = qpsPede; okSeguidos = 0; melhorPendente = "";
            }
            else
            {
                // A different better state restarts the count, so the three readings must agree.
                if (melhorPendente != estado) { melhorPendente = estado; okSeguidos = 0; }
                if (++okSeguidos >= 3)
                {
                    Evento(estado, estado == "normal" ? $"voltou ao normal ({QpsPedido} qps)" : motivo);
                    Estado = estado; Motivo = motivo; QpsAgora = qpsPede; okSeguidos = 0; melhorPendente = "";
                }
            }
        }
    }

    static double HzExato(string monitor)
    {
        // Any failure or non-positive value from MaquinaInfo falls back to DXGI.
        try { var v = MaquinaInfo.Coletar(null, monitor)["tela"]?["hzExato"]?.GetValue<double>(); if (v.GetValueOrDefault() > 0) return v!.Value; }
        catch { }
        return Dxgi.Hz(monitor);
    }

    /// <summary>De onde a comparação lê o Resolume.
    /// Lê o estado vigente da saída (ControleCaptura), não só o pedido: em modo foto
    /// seguir lendo frames velhos da DDA geraria divergência falsa.</summary>
    private string Fonte(int compW, int compH)
    {
        var c = cap;
        bool ddaAtiva = c != null && c.Ativa;
        // Foto wins whenever it was asked for or the control forced snapshot, even if a capture is
        // still open.
        if (FontePedida == "foto" || Ctl.Modo == "snapshot") return "foto";
        // DDA saudável e as fatias seguem a grade: 1:1 por fatia (o caminho bom)
        if (ddaAtiva && Fatias.Count > 0) return "dda-slices";
        // DDA saudável, grade inteira: 1:1 também
        if (ddaAtiva && c!.W == compW && c.H == compH) return "dda-1:1";
        // A capture whose size differs from the grid is stretched only when "dda" was asked for
        // explicitly. Under "auto" it falls back to the photo.
        if (FontePedida == "dda" && ddaAtiva) return "dda-esticada";
        return "foto";
    }

    private void Comparar()
    {
        var compW = motor.ResW; var compH = motor.ResH;
        var (cw, ch) = Compositor.TamMini(compW, compH, 480);

        var agora = Stopwatch.GetTimestamp();
        string[] agNoAr;
        long agMudou; double agTrans;
        lock (lk) { agNoAr = noAr; agMudou = mudouEm; agTrans = transicaoS; }
        // Comparisons are skipped for max(1.5 s, transicao + 0.8 s) after each change: a transicao
        // of 2 gives 2.8 s, and a transicao of 0 still gives 1.5 s. A mudouEm of 0 means no change
        // has been received yet.
        if (agMudou != 0 && (agora - agMudou) / (double)Stopwatch.Frequency < Math.Max(1.5, agTrans + 0.8))
        { puladasTransicao++; return; }

        var fonte = Fonte(compW, compH);
        if (fonte != FonteUsada)
        {
            if (FonteUsada != "") Evento("fonte", "fonte da comparação: " + fonte);
            FonteUsada = fonte;
        }

        byte[] resolume; bool[]? mascara = null;
        if (fonte.StartsWith("dda"))
        {
            Fase("comparação: captura");
            var cc = cap;
            if (cc == null) { puladasSemFoto++; return; }
            var px = cc.Foto(out var icw, out var ich);
            if (px == null) { puladasSemFoto++; return; }
            // Cada pedaço volta para a fatia do Resolume em que caiu; o que não cai
            // em fatia nenhuma fica de fora.
            var fts = fonte == "dda-slices" ? Fatias
                    : [new Fatia(0, 0, compW, compH, 0, 0, fonte == "dda-esticada" ? icw : compW, fonte == "dda-esticada" ? ich : compH)];
            // Com o leque, cada fatia tem que dizer quanto no Resolume corresponde a
            // um pixel de LED (SaidaW/SaidaH).
            double escCW = fonte == "dda-slices" && SaidaW > 0 ? (double)icw / SaidaW : 1;
            double escCH = fonte == "dda-slices" && SaidaH > 0 ? (double)ich / SaidaH : 1;
            (resolume, mascara) = Comparacao.Reconstruir(px, icw, ich, icw * 4, fts, compW, compH, escCW, escCH, cw, ch);
            // The mask from Reconstruir is only passed on to the comparison for slices.
            if (fonte != "dda-slices") mascara = null;
        }
        else
        {
            byte[]? px2; int fw2, fh2; long fe2;
            lock (lk) { px2 = fotoPagina; fw2 = fotoW; fh2 = fotoH; fe2 = fotoEm; }
            // A photo is used only if it exists, is at most 3 s old, and has not been compared
            // yet. fotoComparada holds the timestamp of the last photo used, so each photo is
            // compared at most once.
            if (px2 == null || (agora - fe2) / (double)Stopwatch.Frequency > 3 || fe2 == fotoComparada)
            { puladasSemFoto++; return; }
            fotoComparada = fe2;
            resolume = Comparacao.Reduzir(px2, fw2, fh2, fw2 * 4, cw, ch);
        }
        // o que o Motor calcula, na própria thread dele (sem corrida). FotoSombra
        // também diz se houve transição durante a leitura.
        Fase("comparação: motor");
        // This blocks the sombra thread until the motor thread has run the snapshot.
        var (motorPx, emTransicao) = motor.NaThread(() => motor.FotoSombra(cw, ch)).GetAwaiter().GetResult();
        Fase("comparação: conta");
        if (emTransicao) { puladasTransicao++; return; }

        // Só se guarda imagem no disco quando o usuário pediu.
        var r = Comparacao.Comparar(resolume, motorPx, cw, ch, Tolerancia, mascara, 16);
        comparacoes++;
        somaIguaisPct += r.IguaisPct;
        // The result counts as a divergence only with at least BlocosMin differing blocks.
        bool div = r.Diferentes >= BlocosMin;
        var resum = new JsonObject
        {
            ["n"] = comparacoes,
            ["em"] = DateTimeOffset.Now.ToString("o"),
            ["iguaisPct"] = r.IguaisPct,
            ["blocos"] = r.Blocos,
            ["diferentes"] = r.Diferentes,
            ["pior"] = r.PiorBloco == null ? null : new JsonObject { ["bx"] = r.PiorBloco.Bx, ["by"] = r.PiorBloco.By, ["dif"] = r.PiorBloco.Dif },
            ["noAr"] = new JsonArray([.. agNoAr.Select(x => (JsonNode?)x)]),
            ["fonte"] = fonte,
            ["tamanho"] = new JsonObject { ["w"] = cw, ["h"] = ch },
        };
        ultima = resum;
        // as miniaturas saem de toda comparação, divergente ou não
        var diff = Comparacao.Diferencas(motorPx, cw, ch, r, mascara, 16);
        Miniaturas(resolume, motorPx, diff, cw, ch);
        if (!div) return;
        divergencias++;

        // Cloned so that the crops and block list added below stay out of ultima.
        var d = (JsonObject)resum.DeepClone();
        if (r.PiorBloco != null)
            d["recorte"] = new JsonObject
            {
                ["bloco"] = 16, ["formato"] = "bgra",
                ["resolume"] = Convert.ToBase64String(Comparacao.Recorte(resolume, cw, ch, r.PiorBloco.Bx, r.PiorBloco.By, 16)),
                ["motor"] = Convert.ToBase64String(Comparacao.Recorte(motorPx, cw, ch, r.PiorBloco.Bx, r.PiorBloco.By, 16)),
            };
        // até 64 blocos: quem lê desenha as faixas que couberem
        d["blocosLista"] = new JsonArray([.. r.Lista.Take(64).Select(b => (JsonNode?)new JsonArray(b.Bx, b.By, b.Dif))]);
        // At most 8 images over the life of this object; the count never resets.
        if (Imagens && imagensGuardadas < 8 && PastaImagens != "")
        {
            try
            {
                Directory.CreateDirectory(PastaImagens);
                // The name carries the comparison number, padded to six digits.
                var arq = Path.Combine(PastaImagens, $"divergencia-{comparacoes:000000}.bmp");
                Bmp3(arq, resolume, motorPx, diff, cw, ch);
                d["imagem"] = arq;
                imagensGuardadas++;
            }
            catch (Exception e) { Log.E("sombra: imagem: " + e.Message); }
        }
        lock (divs)
        {
            divs.Add(d);
            // Capped at 500 in memory. The oldest is dropped and counted in divsDescartadas.
            if (divs.Count > 500) { divs.RemoveAt(0); divsDescartadas++; }
        }
        // a linha mais importante quando algo fica estranho depois: o que estava no ar nesse instante
        Log.E($"sombra: divergência #{divergencias} na comparação {comparacoes}: {r.Diferentes} de {r.Blocos} blocos (pior {r.Pior}); no ar: {string.Join(", ", agNoAr)}");
    }

    /// <summary>As três telas (o que o Resolume mostrou, o que o motor calculou, onde
    /// diferem) montadas num quadro só pequeno, para a interface nova desenhar ao vivo.
    /// Ficam numa memória à parte (Mini).</summary>
    private unsafe void Miniaturas(byte[] res, byte[] mot, byte[] dif, int w, int h)
    {
        var m = Mini; if (m == null) return;
        // The thumbnail is at most 240 wide and keeps the aspect ratio. For 480×270 it gives
        // 240×135, and the three stacked images make 240×405.
        int tw = Math.Min(240, w), th = Math.Max(1, (int)Math.Round(tw * (double)h / w));
        // If the three stacked images don't fit in Mini, nothing is written and nothing is logged.
        if ((long)tw * th * 3 * 4 > m.Capacidade) return;
        var o = new byte[tw * th * 3 * 4];
        int k = 0;
        foreach (var src in new[] { res, mot, dif })
        {
            var p = Comparacao.Reduzir(src, w, h, w * 4, tw, th);
            Buffer.BlockCopy(p, 0, o, k * tw * th * 4, p.Length);
            k++;
        }
        fixed (byte* pp = o) m.Escrever(9, tw, th * 3, pp, tw * 4, false);
    }

    static void Bmp3(string arq, byte[] a, byte[] b, byte[] c, int w, int h)
    {
        int rw = w * 3;
        using var f = new BinaryWriter(File.Create(arq));
        // BMP layout: 54 bytes of headers (14 for the file, 40 for the info). The width is three
        // images side by side. For w 480, h 270 the file is 54 + 1440·270·4 bytes.
        int tamArq = 54 + rw * h * 4;
        f.Write((ushort)0x4D42); f.Write(tamArq); f.Write(0); f.Write(54);
        // The negative height makes the rows run top-down, matching the buffers, and 32 bits per
        // pixel takes the BGRA bytes as they are.
        f.Write(40); f.Write(rw); f.Write(-h); f.Write((ushort)1); f.Write((ushort)32); f.Write(0);
        f.Write(rw * h * 4); f.Write(2835); f.Write(2835); f.Write(0); f.Write(0);
        // Each output row is the same row of a, b and c in turn, so the three images sit next to
        // each other.
        for (int y = 0; y < h; y++) { f.Write(a, y * w * 4, w * 4); f.Write(b, y * w * 4, w * 4); f.Write(c, y * w * 4, w * 4); }
    }

    public JsonObject Resumo(int ultimas = 20)
    {
        JsonArray cdivs;
        // The summary drops crops and block lists to stay small; Divergencias returns them in
        // full. Fewer than ultimas entries returns them all.
        lock (divs) cdivs = new JsonArray([.. divs.Skip(Math.Max(0, divs.Count - ultimas)).Select(x => { var c = (JsonObject)x.DeepClone(); c.Remove("recorte"); c.Remove("blocosLista"); return (JsonNode?)c; })]);
        JsonArray cevs;
        lock (eventos) cevs = new JsonArray([.. eventos.Select(x => (JsonNode?)x.DeepClone())]);
        var cc = cap;
        // Asking for foto always reports snapshot, whatever the control's own mode is.
        var modo = FontePedida == "foto" ? "snapshot" : Ctl.Modo;
        // Só rótulo, nunca inventa número: o qps da saída só é medido com a DDA
        // aberta; lendo pela foto, diz a última medida.
        JsonNode? qpsResolume = qpsSaida >= 0 && (modo == "captura" || QpsSimulado >= 0)
            ? Math.Round(qpsSaida, 2)
            : modo == "snapshot" ? (ultimoQpsMedido >= 0 ? $"não medido (snapshot; última medida {ultimoQpsMedido:0.0} qps em {ultimoQpsEm})" : "não medido")
            : "não medido (DDA fechada ou medindo)";
        return new JsonObject
        {
            ["modo"] = modo, ["modoPedido"] = FontePedida == "foto" ? "snapshot" : "captura",
            ["snapshotForcado"] = Ctl.SnapshotForcado, ["aviso"] = Ctl.SnapshotForcado ? "Resolume perdeu fluidez 3 vezes: a comparação seguiu só pela foto" : null,
            ["qpsResolume"] = qpsResolume,
            ["dda"] = new JsonObject { ["aberta"] = cc != null, ["pausas"] = Ctl.Pausas, ["fechadaPorS"] = Ctl.Fechada ? Math.Round(Ctl.ReabreEm - (Stopwatch.GetTimestamp() - Inicio) / (double)Stopwatch.Frequency, 1) : null, ["medindo"] = Ctl.Medindo, ["aberturas"] = ddaAberturas, ["fechamentos"] = ddaFechamentos, ["proximaEsperaS"] = Ctl.EsperaS },
            ["ativa"] = true,
            ["estado"] = PausaUsuario ? "pausada" : Estado,
            ["motivo"] = PausaUsuario ? "pausada pelo usuário" : Motivo,
            ["pausaUsuario"] = PausaUsuario,
            ["qpsPedido"] = QpsPedido, ["qpsAgora"] = PausaUsuario || Estado == "pausada" ? 0 : QpsAgora,
            ["tolerancia"] = Tolerancia, ["blocosMin"] = BlocosMin,
            ["fonte"] = FonteUsada == "" ? Fonte(motor.ResW, motor.ResH) : FonteUsada,
            ["fontePedida"] = FontePedida, ["fatias"] = Fatias.Count,
            ["saidaW"] = SaidaW, ["saidaH"] = SaidaH,
            ["comparacoes"] = comparacoes, ["divergencias"] = divergencias,
            ["iguaisPctMedio"] = comparacoes == 0 ? null : (double?)Math.Round(somaIguaisPct / comparacoes, 2),
            ["comparacoesIguaisPct"] = comparacoes == 0 ? null : (double?)Math.Round(100.0 * (comparacoes - divergencias) / comparacoes, 2),
            ["puladasTransicao"] = puladasTransicao, ["puladasSemFoto"] = puladasSemFoto,
            ["divergenciasDescartadas"] = divsDescartadas, ["ultima"] = ultima?.DeepClone(),
            ["ultimasDivergencias"] = cdivs, ["eventos"] = cevs,
            ["resolume"] = new JsonObject
            {
                ["monitor"] = Monitor, ["hz"] = hz, ["qpsSaida"] = qpsSaida,
                ["pctHz"] = hz > 0 && qpsSaida >= 0 ? (double?)Math.Round(100 * qpsSaida / hz, 1) : null,
                ["captura"] = cc == null ? (modo == "snapshot" ? "desligada (snapshot)" : Monitor == "" ? "sem monitor" : Ctl.Fechada ? "fechada (pausa)" : PausaUsuario ? "fechada (pausada pelo usuário)" : "fechada") : cc.Ativa ? "dda" : "falhou",
                ["capturaErro"] = cc?.Erro ?? "", ["capturaPlaca"] = cc?.Placa ?? "", ["capturaLuid"] = cc?.Luid ?? "",
                ["capturaW"] = cc?.W ?? 0, ["capturaH"] = cc?.H ?? 0, ["capturaFormato"] = cc?.Formato ?? "",
                ["quadrosContados"] = cc?.Quadros ?? 0L, ["acessoPerdido"] = cc?.Perdas ?? 0L,
                ["capturaModo"] = Captura, ["capturaJanelas"] = cc?.Janelas ?? 0L,
                ["fase"] = fase, ["simulado"] = GpuSimulada >= 0 || QpsSimulado >= 0 || hzSimulado > 0,
            },
            ["gpuSistemaPct"] = gpuPct,
            ["inicio"] = InicioEm.ToString("o"),
            ["segundos"] = Math.Round((Stopwatch.GetTimestamp() - Inicio) / (double)Stopwatch.Frequency, 1),
            ["imagens"] = Imagens, ["imagensGuardadas"] = imagensGuardadas,
        };
    }

    /// <summary>Uma página das divergências, dentro do limite que estava na mensagem.</summary>
    public JsonObject Divergencias(int desde, int max)
    {
        lock (divs)
            return new JsonObject
            {
                ["ok"] = true, ["total"] = divs.Count, ["desde"] = desde,
                ["divergencias"] = new JsonArray([.. divs.Skip(Math.Max(0, desde)).Take(Math.Clamp(max, 1, 100)).Select(x => (JsonNode?)x.DeepClone())]),
            };
    }

    public void Dispose()
    {
        sair = true;
        // The wait is capped at 3 s. The capture is closed afterwards even if the thread is still
        // running.
        th.Join(3000);
        CapturaDda? c;
        // Swapped under capLk so AjustarCaptura cannot open a new capture while this one closes.
        lock (capLk) { c = cap; cap = null; }
        c?.Dispose();
        uso.Dispose();
        Mini?.Dispose();
        Mini = null;
    }
}
