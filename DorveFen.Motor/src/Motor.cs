using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Vortice.Direct3D11;
using Vortice.DXGI;
using static DorveFen.Motor.MotorProtocolo;

namespace DorveFen.Motor;

internal sealed class Motor
{
    /// <summary>
    /// Three parts of the assembly version, or 0.0.0 when it has none.
    /// </summary>
    public static string Versao => (typeof(Motor).Assembly.GetName().Version ?? new Version(0, 0, 0)).ToString(3);
    public string Modo = "", MonitorId = "";
    public int JX, JY, JW = 960, JH = 540, ResW = 1920, ResH = 1080;
    public bool Topmost = true;
    /// <summary>
    /// The environment variable is used only when it holds one of the three known modes; anything
    /// else gives "padrao".
    /// </summary>
    public string Escala = "auto", Sincronia = "relogio", Conteudo = "preto",
        ModoPresent = Environment.GetEnvironmentVariable("LH_MOTOR_PRESENT") is "vsync" or "padrao" or "tearing"
            ? Environment.GetEnvironmentVariable("LH_MOTOR_PRESENT")! : "padrao";
    private long conteudoAte;
    private bool fecharDepois;
    public string GpuPedida = ""; // LUID da placa pedida
    private Gpu? gpu;
    private Compositor? comp;
    private Janela? janela;
    private IDXGISwapChain1? swap;
    private ID3D11Texture2D? back;
    private ID3D11RenderTargetView? backRtv;
    private nint espera;
    private ID3D11Query[]? fila; // query de evento por quadro (só sem swap chain)
    private int filaI;
    public readonly Medidor Med = new();
    private readonly Relogio relogio = new();
    private readonly System.Collections.Concurrent.ConcurrentQueue<(string t, JsonElement d, TaskCompletionSource<JsonObject> tcs)> pedidos = new();
    private readonly AutoResetEvent sinal = new(false);
    private long quadro;
    private bool ocluida;
    private string avisoSaida = "";
    private int hzSaida, hzPresent;
    private bool mesmaGpu = true;
    private long inicio = Stopwatch.GetTimestamp(); // começo do motor (saúde: tempo no ar)
    public volatile bool Sair;
    public string MotivoSaida = "";
    // Aviso ao app: (evento, texto).
    public Action<string, string>? Aviso;
    public Func<JsonObject>? InfoCanal; // saúde: campos do processo (memória, threads, memória privada/migrada, identidade)
    private volatile JsonObject? fotoSaude;      // última saúde montada pela thread do quadro
    private long proximaFoto;
    public readonly Biblioteca Bib = new();
    public Action<string, JsonObject>? AvisoDados; // avisos com dados para o canal local
    public string BancoAoFechar = "seguir";        // Banco com o app fechando: seguir | seguranca
    public AudioMotor? Audio;  // caminho de áudio do motor: nasce na thread do quadro
    // ---- a sombra ----
    public bool ModoSombra;
    public Sombra? SombraAtiva; // comparação contínua contra o mestre local (--sombra)
    private readonly System.Collections.Concurrent.ConcurrentQueue<Action> tarefas = new(); // trabalho que precisa da thread do quadro (GPU)

    public bool SaidaAtiva => Modo != "";

    /// <summary>Vídeo do Banco na camada 0 agora.</summary>
    public bool BancoNoAr
    {
        get
        {
            var v = comp?.Camadas[0].Atual?.Video;
            return v != null && v.F.Banco;
        }
    }

    /// <summary>Manda um trabalho para a thread do quadro (a dona da GPU) e espera o resultado (até 10 s).</summary>
    public Task<T> NaThread<T>(Func<T> f)
    {
        // Continuations run asynchronously, so code awaiting the result never resumes on the frame
        // thread.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        tarefas.Enqueue(() =>
        {
            try { tcs.TrySetResult(f()); } catch (Exception ex) { tcs.TrySetException(ex); }
        });
        sinal.Set();
        // The timeout only stops the caller waiting; the work stays queued and may still run on
        // the frame thread afterwards.
        return tcs.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    /// <summary>Foto da saída para a sombra, W x H: redesenha o quadro, apresenta e lê de volta do compositor.
    /// O segundo valor diz se o compositor está fundindo camadas nesse instante.</summary>
    public (byte[] bgra, bool fundindo) FotoSombra(int w, int h)
    {
        GarantirGpu();
        var g = gpu!;
        var agora = Stopwatch.GetTimestamp();
        g.DesenharPadrao(Dados());
        if (comp != null && g.CompRtv != null) comp.Desenhar(g.CompRtv, g.RtW, g.RtH, agora, Conteudo != "padrao");
        if (backRtv != null && swap != null)
        {
            var (ex, ey, ew, eh, exato) = Destino();
            g.Copiar(backRtv, janela!.W, janela.H, ex, ey, ew, eh, exato);
            // A failed present is ignored; the readback below uses the compositor target, not the
            // swap chain.
            try { swap.Present(0, PresentFlags.None); } catch { }
        }
        var px = comp!.Foto(g.CompSrv!, g.RtW, g.RtH, w, h);
        // The frame counter advances here because in shadow mode the loop never runs Quadro.
        quadro++;
        return (px, comp.Fundindo(agora));
    }

    /// <summary>Quadros de troca conferidos na thread do quadro: quando todas as camadas do lote
    /// já têm a versão certa (ou o prazo esgotou), troca todas juntas e avisa quem pediu.</summary>
    private void ConferirTrocas()
    {
        if (trocas.Count == 0 || comp == null) return;
        long agora = Stopwatch.GetTimestamp();
        for (int i = 0; i < trocas.Count; i++)
        {
            var (el, tcs, limite) = trocas[i];
            var faltam = comp.Faltam(el);
            if (faltam.Count == 0)
            {
                var resp = comp.Trocar(el, agora);
                TrocasFeitas++;
                // Wait = now minus the tick stamped at enqueue; with a frequency of 10,000,000
                // ticks per second, a difference of 1,500,000 ticks is 150 ms.
                double espera = (agora - (long)N(el, "_qpc", agora)) * 1000.0 / Stopwatch.Frequency;
                TrocaEsperaMaxMs = Math.Max(TrocaEsperaMaxMs, espera);
                resp["esperouMs"] = Math.Round(espera, 1);
                tcs.TrySetResult(resp);
                // Stepping the index back keeps the loop on the element that moved into this
                // position.
                trocas.RemoveAt(i--);
            }
            else if (agora >= limite)
            {
                TrocasRecusadas++;
                // On refusal nothing in the batch swaps; the reply lists the layers that still
                // lack the batch version.
                Log.E($"lote {N(el, "lote", 0)}: recusado, camadas sem a versão do lote: {string.Join(",", faltam)} (nada trocou)");
                tcs.TrySetResult(new JsonObject { ["ok"] = false, ["erro"] = "lote incompleto", ["faltam"] = new JsonArray(faltam.Select(x => (JsonNode)x).ToArray()) });
                trocas.RemoveAt(i--);
            }
        }
    }

    /// <summary>Pedido local (canal do app dentro do motor): vai para a thread do quadro e espera a resposta.</summary>
    public Task<JsonObject> Pedir(string t, JsonElement d = default)
    {
        var tcs = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The element is cloned so it does not depend on the caller's JsonDocument; an absent
        // payload (Undefined) passes through as default.
        pedidos.Enqueue((t, d.ValueKind != JsonValueKind.Undefined ? d.Clone() : default, tcs));
        sinal.Set();
        return tcs.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    public void Encerrar(string motivo) { MotivoSaida = motivo; Sair = true; sinal.Set(); }

    /// <summary>Foto da saúde: a thread do quadro guarda o último pacote (a cada 0,5 s) e a thread do
    /// pipe só lê. Sem foto ainda, monta na hora. Os campos do canal entram no pacote.</summary>
    public JsonObject Saude()
    {
        var f = fotoSaude;
        if (f == null) return MontarSaude();
        // The copy keeps the shared snapshot unchanged when the channel fields are merged in,
        // since another thread may read the same snapshot.
        var pacote = (JsonObject)f.DeepClone();
        var extra = InfoCanal?.Invoke();
        if (extra != null)
            foreach (var kv in extra.ToList())
            {
                // A JsonNode can have only one parent, so each value is detached from the channel
                // object before it goes into the package; ToList avoids changing the object while
                // it is being enumerated.
                extra.Remove(kv.Key);
                pacote[kv.Key] = kv.Value;
            }
        return pacote;
    }

    /// <summary>Thread do quadro: relógio de alta resolução alinhado ao Hz da tela.</summary>
    public void Rodar()
    {
        // No MMCSS registration in shadow mode; the handle is released in the finally block.
        nint mmcss = ModoSombra ? nint.Zero : Energia.ThreadDoQuadro();
        // Áudio do fluxo nasce DEPOIS de nomear a thread do quadro, porque dentro dele vive a thread de produção:
        // antes ela herdava o nome da thread que troca a saída e os logs de prioridade ficavam enganosos.
        // Sombra não produz: não sobe o áudio. Teste de soak dispensa.
        if (!ModoSombra && Audio == null && Environment.GetEnvironmentVariable("LH_MOTOR_SEM_AUDIO") != "1")
        {
            try { Audio = new AudioMotor { Aviso = (c, o) => AvisoDados?.Invoke(c, o) }; }
            catch (Exception e) { Log.E("áudio: não iniciou: " + e); }
        }
        try
        {
            GarantirGpu();
            if (Modo != "") AbrirSaida();
            while (!Sair)
            {
                Atender();
                if (Sair) break;
                Janela.Bombear();
                if (janela != null && janela.Fechada)
                {
                    FecharSaida();
                    Aviso?.Invoke("janela", "a janela de teste foi fechada");
                }
                // The assignment inside the condition clears the flag and the comparison is then
                // always true, so one screen-change notice triggers exactly one monitor check.
                if (janela != null && janela.TelasMudaram && (janela.TelasMudaram = false) == false)
                    ConferirMonitor();
                if (conteudoAte != 0 && Stopwatch.GetTimestamp() >= conteudoAte)
                {
                    conteudoAte = 0;
                    Conteudo = "preto";
                    if (fecharDepois) { fecharDepois = false; FecharSaida(); }
                }
                var agora = Stopwatch.GetTimestamp();
                // The health snapshot is rebuilt every half second (Frequency / 2 ticks) on this
                // thread, so the pipe thread never touches GPU state.
                if (agora >= proximaFoto) { fotoSaude = MontarSaude(); proximaFoto = agora + Stopwatch.Frequency / 2; }
                ConferirTrocas();
                // Idle waits end early on sinal; shadow mode never calls Quadro and instead polls
                // every 100 ms.
                if (ModoSombra || !SaidaAtiva || gpu == null) sinal.WaitOne(ModoSombra ? 100 : 50);
                else Quadro();
            }
        }
        catch (Exception ex) { Log.E("motor: " + ex); MotivoSaida = "erro: " + ex.Message; throw; }
        finally
        {
            try { FecharSaida(); } catch { }
            try { comp?.Dispose(); } catch { }
            comp = null;
            try { Bib.Dispose(); } catch { }
            try { Audio?.Dispose(); } catch { }
            // The shared device reference is cleared before the device is disposed.
            MfGpu.DeviceMotor = null;
            try { gpu?.Dispose(); } catch { }
            gpu = null;
            Energia.SairMmcss(mmcss);
            try { SombraAtiva?.Dispose(); } catch { }
            SombraAtiva = null;
            // Queued requests and pending batches are answered with "encerrando" so their callers
            // do not sit out the full timeout.
            while (pedidos.TryDequeue(out var mensagem))
                mensagem.tcs.TrySetResult(Erro("encerrando"));
            foreach (var (_, tcs, _) in trocas)
                tcs.TrySetResult(Erro("encerrando"));
            trocas.Clear();
        }
    }

    // Cadência e quadros lentos (log limitado a 1/s)
    private long tickAnterior, ultimoLogLento;
    private int lentosSemLog, gc0, gc1, gc2;
    private volatile string ultimoLento = "";

    private void Quadro()
    {
        static double Ms(long a, long b) => (b - a) * 1000.0 / Stopwatch.Frequency;
        var t0 = Stopwatch.GetTimestamp();
        // Fila leve: dá a vez a trabalho da GPU que já estava enfileirado (o resize do app, a captura)
        // antes de desenhar o quadro novo. Timeout de 100 ms: nunca trava.
        if (espera != nint.Zero) WaitForSingleObjectEx(espera, 100, true);
        var t1 = Stopwatch.GetTimestamp();
        // Fluxo vsync em quadro cheio (60 ou 120/144 Hz) não espera o relógio: o Present(k) já dita o ritmo da
        // tela e o relógio mais longe do vsync só duplicaria quadros (ciclo 2x60 = 120 s com 120 Hz).
        // Com tela de Hz diferente do fluxo o relógio continua: senão 59,94 fps contra 60 Hz escorrega.
        var vsync = (Sincronia == "tela" && hzSaida >= 58 && swap != null)
                 || (presentEfetivo == "vsync" && swap != null);
        if (!vsync) relogio.Esperar();
        var t2 = Stopwatch.GetTimestamp();
        quadro++;
        var g = gpu!;
        g.InicioQuadro();
        // 1) desenha tudo na textura de composição: padrão de teste + Camada de Segurança + camadas 0..5 + atrás + Camada de Cima
        g.DesenharPadrao(Dados());
        if (comp != null && g.CompRtv != null) comp.Desenhar(g.CompRtv, g.RtW, g.RtH, t2, Conteudo != "padrao");
        // 2) copia para a saída com o enquadramento (inteira com faixa preta ou esticada), temporizado na GPU
        if (backRtv != null)
        {
            var (ex, ey, ew, eh, exato) = Destino();
            g.Copiar(backRtv, janela!.W, janela.H, ex, ey, ew, eh, exato);
        }
        // 2b) grava a miniatura na mesma cadeia GPU
        if (comp != null && g.CompSrv != null) comp.Miniatura(g.CompSrv, g.RtW, g.RtH, quadro, t2);
        var gpuMs = g.FimQuadro();
        if (gpuMs >= 0) Med.Gpu(gpuMs);
        var t3 = Stopwatch.GetTimestamp();
        if (swap != null)
        {
            // Sincronia por tela: Present(k) papa cada vsync e dita o ritmo dos quadros da textura de composição
            // (sem buraco entre quadros); picos de desenho viram espera, não perda.
            // Modo do Present: vsync (k) | tearing (0 com ALLOW_TEARING, menor latência) | padrão (0 comum).
            uint syncAgora = vsync ? (uint)Math.Max(1, (int)Math.Round((hzSaida > 0 ? hzSaida : hzPresent) / 60.0)) : 0;
            // AllowTearing is only passed with sync interval 0, in tearing mode, and when the
            // factory reported support; DXGI rejects the flag in any other combination.
            var flagsP = syncAgora == 0 && presentEfetivo == "tearing" && tearingOk ? PresentFlags.AllowTearing : PresentFlags.None;
            var pres = swap.Present(syncAgora, flagsP);
            // These two codes are handled as a removed or reset card: the device is rebuilt and
            // the frame ends here, so none of this frame's timings are recorded.
            if (pres.Code == unchecked((int)0x887A0005) || pres.Code == unchecked((int)0x887A0007))
            {
                Log.E($"present: placa removida/reiniciada {pres.Code:x}");
                RefazerGpu("a placa de vídeo reiniciou; saída refeita");
                return;
            }
            // Occlusion is recomputed on every present, so it clears by itself once the output is
            // visible again.
            ocluida = pres.Code == unchecked((int)0x087A0001); // DXGI_STATUS_OCCLUDED: saída atrás de janela total
        }
        else
        {
            // Saída fora de tela (offscreen/sombra): espera a GPU terminar para medir o quadro de verdade.
            // Query de EVENTO em anel de 3: o Flush empurra o fim do quadro e, no ciclo seguinte, bloqueia
            // (até 100 ms, depois segue) só até o quadro N-2 ser concluído. Nunca fica na GPU o quadro inteiro.
            fila ??= new[] {
                g.Device.CreateQuery(new QueryDescription(QueryType.Event)),
                g.Device.CreateQuery(new QueryDescription(QueryType.Event)),
                g.Device.CreateQuery(new QueryDescription(QueryType.Event)) };
            g.Ctx.End(fila[filaI % 3]);
            g.Ctx.Flush();
            // With a ring of three, the slot after the current one holds the event ended two
            // frames ago, so the wait is only for frame N-2 and at most two frames stay queued on
            // the GPU.
            var velho = fila[(filaI + 1) % 3];
            // The first two frames have nothing two frames old to wait on; from the third frame
            // on, every slot has been ended at least once.
            if (filaI >= 2)
            {
                // The deadline is a tenth of a second of ticks (100 ms). GetData returns code 0
                // once the event has completed; otherwise the loop spins until the deadline passes
                // and then goes on.
                long prazo = Stopwatch.GetTimestamp() + Stopwatch.Frequency / 10;
                while (g.Ctx.GetData(velho, nint.Zero, 0, AsyncGetDataFlags.None).Code != 0 && Stopwatch.GetTimestamp() < prazo) Thread.SpinWait(20);
            }
            filaI++;
        }
        var t4 = Stopwatch.GetTimestamp();
        comp?.Apresentado(quadro);
        Med.Quadro(t2, (t4 - t2) * 1000.0 / Stopwatch.Frequency);
        // Zero on the first frame after Prontos, because tickAnterior is reset there; this keeps
        // the first interval out of the slow-frame test.
        var intervaloMs = tickAnterior == 0 ? 0 : Ms(tickAnterior, t2);
        tickAnterior = t2;
        // GC counts are compared with the previous frame's, so the log shows collections that
        // happened since then.
        var gc0b = GC.CollectionCount(0); var gc1b = GC.CollectionCount(1); var gc2b = GC.CollectionCount(2);
        if (swap != null)
        {
            double presMs = Ms(t3, t4), fimMs = Ms(t1, t2);
            if (presMs > 25) presentLentos++;
            if (presMs > presentMaxMs) presentMaxMs = presMs;
            // Bins are 0.1 ms wide: a 3.27 ms present lands in bin 32, and anything at 100 ms or
            // more lands in the last bin, 1000.
            if (presentHist != null) presentHist[Math.Min(1000, (int)(presMs * 10))]++;
            // A clock wait counts as long when it exceeds the period by more than 4 ms.
            if (fimMs > Relogio.PeriodoMs + 4) relogioLongos++;
            if (fimMs > relogioMaxMs) relogioMaxMs = fimMs;
        }
        // Quadro lento (cadência ou mistura de GPU/apresentação): 1 linha no log do motor, limitada a 1/s
        // e com rajada somada.
        if (intervaloMs > Relogio.PeriodoMs * 1.5 || Ms(t2, t4) > 12)
        {
            // At most one log line per second; slow frames in between are only counted and
            // reported as "+N sem log" on the next line.
            if (Ms(ultimoLogLento, t4) > 1000 || ultimoLogLento == 0)
            {
                ultimoLento = FormattableString.Invariant($"{DateTime.Now:HH:mm:ss} #{quadro}: intervalo {intervaloMs:0.0} ms · espera da fila da GPU {Ms(t0, t1):0.0} · relógio {Ms(t1, t2):0.0} · desenho {Ms(t2, t3):0.0} · present {Ms(t3, t4):0.0} ms · GC {gc0b - gc0}/{gc1b - gc1}/{gc2b - gc2} · apresentação {presentEfetivo} {(hzSaida > 0 ? hzSaida : hzPresent)} Hz · composição {Composicao()}{(lentosSemLog > 0 ? $" (+{lentosSemLog} sem log)" : "")}");
                Log.E("quadro lento " + ultimoLento);
                ultimoLogLento = t4;
                lentosSemLog = 0;
            }
            else lentosSemLog++;
        }
        gc0 = gc0b; gc1 = gc1b; gc2 = gc2b;
    }

    /// <summary>Destino da saída: ajustar (encaixa com faixa preta), 1:1 ou esticar. O modo auto decide por
    /// resolução: conteúdo não maior que a saída vai 1:1 (nitidez), maior que a saída ajusta.</summary>
    private (float x, float y, float w, float h, bool exato) Destino()
    {
        int jw = janela!.W, jh = janela.H, tw = gpu!.RtW, th = gpu.RtH;
        // Auto goes 1:1 only when the content fits in both width and height; otherwise it fits.
        var modo = Escala == "auto" ? (tw <= jw && th <= jh ? "1:1" : "ajustar") : Escala;
        // 1:1 draws from the top-left corner at native size, with no centering.
        if (modo == "1:1") return (0, 0, tw, th, true);
        if (modo == "esticar") return (0, 0, (float)jw, (float)jh, false);
        // Fit keeps the aspect ratio: 3840x2160 into 1920x1200 gives a scale of min(0.5, 0.556) =
        // 0.5, so 1920x1080 at y = floor(120 / 2) = 60.
        double esc = Math.Min(jw / (double)tw, jh / (double)th);
        float w = (float)Math.Round(tw * esc), h = (float)Math.Round(th * esc);
        // Exact is reported only when the fitted scale is 1 within 1e-6.
        return ((float)Math.Floor((jw - w) / 2f), (float)Math.Floor((jh - h) / 2f), w, h, Math.Abs(esc - 1) < 1e-6);
    }

    private PadraoCb Dados()
    {
        // The frame counter is cut to 32 bits for the constant buffer.
        var d = new PadraoCb { TamX = gpu!.RtW, TamY = gpu.RtH, Quadro = (uint)(quadro & 0xffffffff), Modo = (uint)(Conteudo == "padrao" ? 1 : 0) };
        if (d.Modo == 0) return d;
        float hh = gpu.RtH, ww = gpu.RtW;
        // Text sizes follow the output height with lower limits: at 1080 they are 154, 77 and 49.
        float tamH1 = MathF.Max(12, MathF.Floor(hh / 7f)), tamT = MathF.Max(10, MathF.Floor(hh / 14f)), tamC = MathF.Max(8, MathF.Floor(hh / 22f));
        var agora = DateTime.Now; var m = Med.Ler();
        // Eight digits, wrapping at 100,000,000.
        Linha(ref d, 0, (quadro % 100_000_000).ToString("00000000"), ww / 2, hh * 0.36f, tamH1, 1, 1, 1);
        Linha(ref d, 1, agora.ToString("HH:mm:ss.fff"), ww / 2, hh * 0.36f + tamH1 * 1.3f, tamT, 1, 0.85f, 0.2f);
        Linha(ref d, 2, $"{gpu.RtW}x{gpu.RtH}", ww / 2, hh * 0.36f + tamH1 * 1.3f + tamT * 1.4f, tamC, 0.3f, 0.9f, 1);
        Linha(ref d, 3, m.Qps.ToString("00.00", CultureInfo.InvariantCulture) + " " + m.Perdidos, ww / 2, hh * 0.36f + tamH1 * 1.3f + tamT * 1.4f + tamC * 1.5f, tamC, 0.4f, 1, 0.4f);
        return d;
    }

    /// <summary>Linha de texto <paramref name="L"/> (0..3) do padrão de teste, centrada em
    /// <paramref name="cx"/>: até 24 glifos de 0,72·h de largura, na cor dada. Os códigos são os do
    /// sombreador: dígitos 0..9, ':' 10, '.' 11, 'x' 12, '-' 14; o resto fica em branco.</summary>
    private static unsafe void Linha(ref PadraoCb d, int L, string s, float cx, float y, float h, float r, float g, float b)
    {
        int n = Math.Min(s.Length, 24);
        d.LinhaPos[4 * L] = cx - n * 0.72f * h / 2; d.LinhaPos[4 * L + 1] = y; d.LinhaPos[4 * L + 2] = h; d.LinhaPos[4 * L + 3] = n;
        d.LinhaCor[4 * L] = r; d.LinhaCor[4 * L + 1] = g; d.LinhaCor[4 * L + 2] = b; d.LinhaCor[4 * L + 3] = 1;
        for (int i = 0; i < 24; i++)
        {
            char c = i < n ? s[i] : ' ';
            d.Glifos[24 * L + i] = c switch { >= '0' and <= '9' => (uint)(c - '0'), ':' => 10u, '.' => 11u, 'x' => 12u, '-' => 14u, _ => 15u };
        }
    }

    [DllImport("kernel32.dll")] private static extern uint WaitForSingleObjectEx(nint h, uint ms, bool alertable);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(nint h);

    // ---------------- pedidos ----------------

    /// <summary>Lotes de troca esperando a versão certa em todas as camadas; ao encerrar, todos são respondidos.</summary>
    private readonly List<(JsonElement el, TaskCompletionSource<JsonObject> tcs, long limite)> trocas = new();
    public long TrocasFeitas, TrocasRecusadas;
    public double TrocaEsperaMaxMs;

    private void Atender()
    {
        // Tarefas da GPU primeiro (a Camada de Segurança tem que estar viva antes de qualquer saída abrir)
        while (tarefas.TryDequeue(out var tarefa)) tarefa();
        while (pedidos.TryDequeue(out var p))
        {
            // Troca (trocar): guarda o quadro e responde quando todas as camadas do lote estão na versão
            // certa, ou recusa quando o prazo esgota (nada troca por metade).
            if (p.t == "trocar")
            {
                try
                {
                    GarantirGpu();
                    if (!p.d.TryGetProperty("camadas", out var cams) || cams.ValueKind != JsonValueKind.Array || cams.GetArrayLength() == 0)
                    { p.tcs.TrySetResult(Erro("camadas")); continue; }
                    // The request is copied, stamped with the enqueue tick in _qpc and parsed
                    // again into a cloned element that the trocas list owns.
                    var copia = JsonNode.Parse(p.d.GetRawText())!.AsObject();
                    copia["_qpc"] = Stopwatch.GetTimestamp();
                    // Wait time in ms, 2000 by default, clamped to 0..8000; 0 means an incomplete
                    // batch is refused on the first check that finds layers missing.
                    double espera = Math.Clamp(N(p.d, "esperaMs", 2000), 0, 8000);
                    trocas.Add((JsonDocument.Parse(copia.ToJsonString()).RootElement.Clone(), p.tcs, Stopwatch.GetTimestamp() + (long)(espera / 1000.0 * Stopwatch.Frequency)));
                    // The first check runs at once, so a batch whose layers are already on the
                    // right version is answered in this same pass.
                    ConferirTrocas();
                    continue; // respondido agora ou na próxima passada do laço (até 8 s): nada de bloquear os outros pedidos
                }
                catch (Exception ex) { Log.E("pedido trocar: " + ex); p.tcs.TrySetResult(Erro(ex.Message)); continue; }
            }
            JsonObject resp;
            try { resp = Executar(p.t, p.d); }
            catch (Exception ex) { Log.E($"pedido {p.t}: {ex}"); resp = Erro(ex.Message); }
            p.tcs.TrySetResult(resp);
        }
    }

    private static JsonObject Ok(JsonObject? o = null)
    {
        o ??= new JsonObject();
        o["ok"] = true;
        return o;
    }
    private static JsonObject Erro(string e) => new() { ["ok"] = false, ["erro"] = e };

    // Erro previsto no parse vira resposta ao programa, não queda do canal.
    private JsonObject Executar(string t, JsonElement d)
    {
        switch (t)
        {
            case "estado": return Ok(Estado());
            case "abrir": return Abrir(d);
            case "fechar": FecharSaida(); return Ok(Estado());
            case "topmost":
            {
                bool vt = B(d, "on", true);
                if (Modo == "tela") Topmost = vt;
                janela?.DefinirTopmost(vt);
                return Ok(Estado());
            }
            case "escala":
            {
                var em = S(d, "modo", "");
                if (em is not ("auto" or "1:1" or "ajustar" or "esticar")) return Erro("escala");
                Escala = em;
                return Ok(Estado());
            }
            case "conteudo":
            {
                var cm = S(d, "modo", "");
                if (cm is not ("padrao" or "preto")) return Erro("conteudo");
                Conteudo = cm;
                double n = N(d, "segundos", 0);
                // The timer exists only for the test pattern with a positive number of seconds,
                // capped at one hour; any other request clears it.
                conteudoAte = cm == "padrao" && n > 0 ? Stopwatch.GetTimestamp() + (long)(Math.Min(n, 3600.0) * Stopwatch.Frequency) : 0;
                // Closing afterwards only applies when a timer is running.
                fecharDepois = conteudoAte != 0 && B(d, "fecharDepois", false);
                return Ok(Estado());
            }
            case "resolucao":
            {
                int rw = (int)N(d, "w", 0), rh = (int)N(d, "h", 0);
                // Width and height must both be in 16..8192.
                if (rw < 16 || rh < 16 || rw > 8192 || rh > 8192) return Erro("resolucao");
                ResW = rw; ResH = rh;
                gpu?.Composicao(rw, rh);
                return Ok(Estado());
            }
            case "sincronia":
            {
                var sm = S(d, "modo", "");
                if (sm is not ("relogio" or "tela")) return Erro("sincronia");
                Sincronia = sm;
                // The clock restarts so the new pacing does not inherit the old phase.
                relogio.Reiniciar();
                return Ok(Estado());
            }
            case "apresentacao":
            {
                var amod = S(d, "modo", "");
                if (amod is not ("vsync" or "padrao" or "tearing")) return Erro("apresentacao");
                ModoPresent = amod;
                AjustarPresent("pedido do app");
                relogio.Reiniciar();
                return Ok(Estado());
            }
            case "camada":
                GarantirGpu();
                return comp!.Camada(d, Stopwatch.GetTimestamp());
            case "camadas":
                GarantirGpu();
                return Ok(new JsonObject
                {
                    ["camadas"] = comp!.EstadoTodas(Stopwatch.GetTimestamp()),
                    ["pedidos"] = comp!.Pedidos(),
                    ["previa"] = comp!.EstadoPrevias(),
                    ["trocas"] = TrocasFeitas,
                    ["trocasRecusadas"] = TrocasRecusadas,
                    ["video"] = comp!.EstadoVideo(Stopwatch.GetTimestamp(), false), ["previaVideo"] = comp!.EstadoPreviaVideo(),
                });
            case "videoMini":
            {
                // Miniatura (sob pedido) de um vídeo, para o app pintar os blocos.
                GarantirGpu();
                int mw = Math.Clamp((int)N(d, "w", 160), 16, 320);
                int mh = Math.Clamp((int)N(d, "h", 90), 16, 180);
                var v = comp!.MiniaturaVideo(S(d, "video", ""), mw, mh);
                if (v == null) return Erro("o vídeo ainda não está pronto");
                return Ok(new JsonObject { ["w"] = mw, ["h"] = mh, ["bgra"] = System.Convert.ToBase64String(v) });
            }
            case "seguranca":
                GarantirGpu();
                return comp!.Seguranca(d, Stopwatch.GetTimestamp(), quadro);
            case "semApp":
            {
                // App fechando com vídeo do Banco no ar e "seguranca" escolhido: liga a Camada de Segurança.
                bool liga = BancoAoFechar == "seguranca" && BancoNoAr && comp != null && !comp.SegOn;
                // Turns on only when the app chose "seguranca", a Bank video is on layer 0, and
                // the layer is not already on; the reply says whether it was turned on.
                if (liga) comp!.Seguranca(JsonDocument.Parse("{\"on\":true}").RootElement, Stopwatch.GetTimestamp(), quadro);
                return Ok(new JsonObject { ["seguranca"] = liga });
            }
            case "banco":
            {
                if (Tem(d, "pode"))
                {
                    bool pode = B(d, "pode", false);
                    int tirados = 0;
                    // Revocation runs only on the change from allowed to blocked; a repeated "not
                    // allowed" removes nothing more.
                    if (!pode && !Chaveiro.Bloqueado)
                    {
                        tirados = Bib.Revogar();
                        Log.E($"banco: permissão retirada ({S(d, "motivo", "")}); {tirados} vídeo(s) do Banco fora do ar saíram da lista; o que está no ar segue");
                    }
                    Chaveiro.Bloqueado = !pode;
                    if (Tem(d, "aoFechar")) BancoAoFechar = S(d, "aoFechar", "") == "seguranca" ? "seguranca" : "seguir";
                    return Ok(new JsonObject { ["bancoBloqueado"] = Chaveiro.Bloqueado, ["tirados"] = tirados, ["chaves"] = Chaveiro.Quantas, ["bancoAoFechar"] = BancoAoFechar });
                }
                if (Tem(d, "aoFechar")) BancoAoFechar = S(d, "aoFechar", "") == "seguranca" ? "seguranca" : "seguir";
                return Ok(new JsonObject { ["bancoBloqueado"] = Chaveiro.Bloqueado, ["chaves"] = Chaveiro.Quantas, ["bancoAoFechar"] = BancoAoFechar });
            }
            case "miniatura":
            {
                GarantirGpu();
                if (!B(d, "on", true))
                {
                    comp!.SemMiniatura();
                    return Ok(new JsonObject { ["miniatura"] = false });
                }
                string mmf = S(d, "mmf", "");
                try
                {
                    var mem = MemoriaImagem.Abrir(mmf, true);
                    // The previous thumbnail memory is dropped only after the new one has opened,
                    // so a failed open keeps the old one.
                    comp!.SemMiniatura();
                    comp!.MiniMem = mem;
                }
                catch (Exception e) { return Erro("miniatura: " + e.Message); }
                int qps = (int)N(d, "qps", 12);
                // MiniCada is frames per thumbnail on a 60-per-second basis: qps 12 gives 5, qps
                // 30 gives 2, qps 1 gives 60; qps is clamped to 1..30 and the result to 2..60.
                comp!.MiniCada = Math.Clamp((int)Math.Round(60.0 / Math.Clamp(qps, 1, 30)), 2, 60);
                return Ok(new JsonObject { ["miniatura"] = true, ["cada"] = comp!.MiniCada });
            }
            case "captura" when PermitirCaptura:
            {
                var arq = S(d, "arquivo", "");
                if (gpu == null || !arq.EndsWith(".bmp", StringComparison.OrdinalIgnoreCase)) return Erro("captura");
                Bmp(arq, gpu.LerTudo(), gpu.RtW, gpu.RtH);
                return Ok();
            }
            case "amostra":
            {
                // With no GPU the reply is four zero bytes, not an error.
                var px = gpu?.Amostra((int)N(d, "x", 0), (int)N(d, "y", 0)) ?? new byte[4];
                return Ok(new JsonObject { ["r"] = px[0], ["g"] = px[1], ["b"] = px[2], ["a"] = px[3], ["quadro"] = quadro });
            }
            case "amostras":
            {
                // More than 4096 points, or no output, is refused before anything is read.
                if (gpu is not { } gq || !d.TryGetProperty("pontos", out var pts) || pts.ValueKind != JsonValueKind.Array || pts.GetArrayLength() > 4096)
                    return Erro("pontos");
                // Leitura em lote: lê a saída uma vez e tira cada ponto da cópia.
                var dados = gq.LerTudo();
                var lista = new JsonArray();
                foreach (var p in pts.EnumerateArray())
                {
                    // Out-of-range points are clamped to the edge instead of being refused.
                    int x = Math.Clamp(p[0].GetInt32(), 0, gq.RtW - 1), y = Math.Clamp(p[1].GetInt32(), 0, gq.RtH - 1);
                    // 4 bytes per pixel, rows in order: x = 10, y = 2 at width 1920 gives offset
                    // (3840 + 10) · 4 = 15400.
                    int o = (y * gq.RtW + x) * 4;
                    lista.Add(new JsonArray((JsonNode)dados[o], dados[o + 1], dados[o + 2], dados[o + 3]));
                }
                return Ok(new JsonObject { ["px"] = lista, ["quadro"] = quadro });
            }
            case "gpu":
            {
                // Escolhe a placa da saída em tempo real: pelo índice ou pelo nome.
                var placas = Dxgi.Placas();
                // An index is passed as text, the same way a name is.
                int i = Dxgi.AcharPlaca(placas, Tem(d, "indice") ? ((int)N(d, "indice", 0)).ToString() : S(d, "nome", ""));
                if (i < 0) return Erro("gpu");
                GpuPedida = placas[i].Luid;
                // The device is rebuilt only when the chosen card's LUID differs from the one in
                // use.
                if (gpu == null || gpu.Placa.Luid != placas[i].Luid) RefazerGpu("");
                return Ok(Estado());
            }
            case "maquina":
            {
                // Inventário da máquina (GPU atual + placas + monitores).
                var info = MaquinaInfo.Coletar(gpu?.Placa, Modo == "tela" ? MonitorId : SombraAtiva?.Monitor ?? "");
                info["avisos"] = MaquinaInfo.AvisosShow(info);
                return Ok(info);
            }
            case "videos":
            {
                GarantirGpu();
                DxvLib.Garantir();
                long agora = Stopwatch.GetTimestamp();
                return Ok(new JsonObject { ["videos"] = Bib.EstadoJson(agora), ["camada"] = comp!.EstadoVideo(agora, B(d, "historico", false)), ["previa"] = comp!.EstadoPreviaVideo(), ["dxv"] = new JsonObject
                {
                    ["estado"] = DxvLib.Estado, ["descricao"] = DxvLib.Descricao,
                    ["caminho"] = DxvLib.CaminhoCarregado, ["pasta"] = DxvLib.Pasta,
                }, ["chaves"] = Chaveiro.Quantas, ["bancoBloqueado"] = Chaveiro.Bloqueado,
                   ["memoriaTravadaBytes"] = BlocoTravado.TravadosBytes, ["bancoAoFechar"] = BancoAoFechar });
            }
            case "video":
                GarantirGpu();
                return Video(d);
            case "previa":
                GarantirGpu();
                return comp!.Previa(d, Stopwatch.GetTimestamp());
            case "trazer":
                janela?.Trazer();
                return Ok(Estado());
            case "previaMini":
            {
                GarantirGpu();
                if (!B(d, "on", true))
                {
                    comp!.SemPrevia();
                    return Ok(new JsonObject { ["previaMini"] = false });
                }
                try { comp!.PrevMem = MemoriaImagem.Abrir(S(d, "mmf", ""), true); }
                catch (Exception e) { return Erro("previaMini: " + e.Message); }
                return Ok(new JsonObject { ["previaMini"] = true });
            }
            case "sombra":
            {
                if (!ModoSombra) return Erro("o motor não está no modo sombra (--sombra)");
                if (!B(d, "on", true))
                {
                    // tira: sem sombra até nova ordem
                    SombraAtiva?.Dispose();
                    SombraAtiva = null;
                    return Ok(new JsonObject { ["sombra"] = false });
                }
                GarantirGpu();
                // Muda de saída ou abre a primeira vez: sombra nova; senão só reconfigura.
                if (SombraAtiva == null || Tem(d, "monitor") && S(d, "monitor", "") != SombraAtiva.Monitor)
                {
                    SombraAtiva?.Dispose();
                    SombraAtiva = new Sombra(this, d);
                }
                else SombraAtiva.Configurar(d);
                if (Tem(d, "mmf"))
                    try
                    {
                        var mini = MemoriaImagem.Abrir(S(d, "mmf", ""), true);
                        // The old image memory is disposed only after the new one has opened.
                        SombraAtiva.Mini?.Dispose();
                        SombraAtiva.Mini = mini;
                    }
                    catch (Exception e) { return Erro("sombra: " + e.Message); }
                if (Tem(d, "pasta")) SombraAtiva.PastaImagens = S(d, "pasta", "");
                return Ok(new JsonObject { ["sombra"] = SombraAtiva.Resumo(0) });
            }
            case "sombraNoAr":
                SombraAtiva?.NoAr(d);
                return Ok(new JsonObject { ["sombra"] = SombraAtiva != null });
            case "sombraEstado":
            {
                var so = new JsonObject { ["sombra"] = SombraAtiva?.Resumo((int)N(d, "ultimas", 20)) ?? new JsonObject { ["ativa"] = false } };
                so["modoSombra"] = ModoSombra;
                return Ok(so);
            }
            case "sombraFoto":
            {
                if (SombraAtiva == null) return Erro("sombra desligada");
                try
                {
                    // The photo memory is disposed as soon as Foto returns.
                    using var foto = MemoriaImagem.Abrir(S(d.GetProperty("imagem"), "mmf", ""), false);
                    SombraAtiva.Foto(foto);
                }
                catch (Exception e) { return Erro("sombraFoto: " + e.Message); }
                return Ok();
            }
            case "sombraDivergencias":
                return SombraAtiva?.Divergencias((int)N(d, "desde", 0), (int)N(d, "max", 50)) ?? Erro("sombra desligada");
            default:
                return Erro($"pedido desconhecido: {t}");
        }
    }

    private JsonObject Video(JsonElement d)
    {
        string acao = S(d, "acao", "carregar"), id = S(d, "video");
        if (id == "" || id.Length > 200)
            return Erro("video");
        if (acao == "tirar")
        {
            Bib.Tirar(id);
            return Ok(new JsonObject { ["videos"] = Bib.EstadoJson(Stopwatch.GetTimestamp()) });
        }
        if (acao != "carregar") return Erro("acao");
        string caminho = S(d, "caminho");
        // Only absolute paths are accepted, so nothing depends on the working directory.
        if (caminho == "" || !Path.IsPathFullyQualified(caminho)) return Erro("caminho");
        if (!File.Exists(caminho)) return Erro("o arquivo não existe: " + caminho);
        string nome = S(d, "nome", Path.GetFileName(caminho));
        // Banco de Vídeos: conteúdo cifrado, aberto com a chave do Chaveiro. Sem permissão valendo ou sem
        // a chave, NADA novo do Banco carrega.
        FonteVideo rb;
        // Bank content needs both a valid permission and this video's key before any load is
        // attempted.
        if (Tem(d, "banco"))
        {
            if (Chaveiro.Bloqueado) return Erro("a permissão do Banco de Vídeos não está valendo: nada novo do Banco carrega");
            if (!Chaveiro.Tem(id)) return Erro("a chave deste vídeo do Banco não chegou");
            var info = CofreDados.De(d.GetProperty("banco"));
            rb = Bib.Carregar(id, nome, caminho, true,
                () => Chaveiro.Usar<IFonteMov>(id, k => new LeitorCofre(caminho, k.Dados, info)), false);
        }
        else rb = Bib.Carregar(id, nome, caminho, false, () => new LeitorArquivo(caminho), B(d, "viaFluxo"));
        return Ok(new JsonObject { ["video"] = rb.EstadoJson() });
    }

    private JsonObject Abrir(JsonElement d)
    {
        string m = S(d, "modo", "tela");
        // The mode is checked before anything changes, so a rejected request leaves the current
        // output as it is.
        if (m is not ("tela" or "janela" or "offscreen")) return Erro("modo");
        if (m == "tela")
        {
            var id = S(d, "monitor");
            var info = Dxgi.Monitores().FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
            if (info == null) return Erro("monitor");
            MonitorId = info.Id;
            Topmost = B(d, "topmost", true);
        }
        else if (m == "janela")
        {
            int w = (int)N(d, "w", 960), h = (int)N(d, "h", 540);
            if (w < 64 || h < 64 || w > 8192 || h > 8192) return Erro("tamanho");
            JX = (int)N(d, "x", 40); JY = (int)N(d, "y", 40); JW = w; JH = h;
        }
        // Modo is set only after the monitor or size has been validated.
        Modo = m;
        AbrirSaida();
        return Ok(Estado());
    }

    // ---------------- GPU ----------------

    private void GarantirGpu()
    {
        if (gpu != null) return;
        var placas = Dxgi.Placas();
        int i = Dxgi.AcharPlaca(placas, GpuPedida);
        if (i < 0) throw new InvalidOperationException("nenhuma placa de vídeo encontrada");
        gpu = new Gpu(i);
        gpu.Composicao(ResW, ResH);
        comp = new Compositor(gpu) { Bib = Bib };
        // Áudio das fontes de vídeo vai do Compositor direto para o caminho de áudio do motor.
        comp.PublicarAudio = (f, seg) => Audio?.Publicar(f, seg);
        // Placa dos quadros de vídeo: a MESMA da saída.
        MfGpu.LuidMotor = gpu.Placa.Luid;
        MfGpu.DeviceMotor = gpu.Device;
        // Fim de vídeo numa camada vira aviso ao app.
        comp.FimVideo = (c, id, acao) => AvisoDados?.Invoke("videoFim", new JsonObject
        {
            ["camada"] = c, ["id"] = id, ["acao"] = acao, ["texto"] = $"vídeo {id} terminou ({acao})",
        });
        Log.E($"placa: {gpu.Placa.Nome} ({gpu.Placa.VramMB} MB)");
    }

    /// <summary>O Windows desfaz o dispositivo de tempos em tempos (driver atualiza, placa reinicia).
    /// Recria tudo e reaplica o estado; o app só vê um aviso de saúde.</summary>
    private void RefazerGpu(string aviso)
    {
        var modoAntes = Modo;
        // Layer requests and safety and thumbnail settings are read before the old compositor is
        // disposed, then replayed on the new one.
        var pedidosCopia = comp?.Pedidos();
        bool seg = comp?.SegOn ?? false;
        bool segPreto = comp?.SegPreto ?? false;
        string? segMmf = comp?.SegMem?.Nome, miniMmf = comp?.MiniMem?.Nome, prevMmf = comp?.PrevMem?.Nome;
        int miniCada = comp?.MiniCada ?? 5;
        // The output is released while the old device still exists, because its buffers and views
        // belong to that device.
        LiberarSaida(manterJanela: false);
        // The shared device reference is cleared before the device is disposed.
        MfGpu.DeviceMotor = null;
        try { comp?.Dispose(); } catch { }
        comp = null;
        try { gpu?.Dispose(); } catch { }
        gpu = null;
        GarantirGpu();
        Reaplicar(pedidosCopia, seg, segMmf, miniMmf, miniCada, segPreto);
        // A prévia volta no mesmo mmf de antes.
        if (prevMmf != null && comp != null) try { comp.PrevMem = MemoriaImagem.Abrir(prevMmf, true); } catch { }
        Modo = modoAntes;
        if (Modo != "") AbrirSaida();
        if (aviso != "") Aviso?.Invoke("gpu", aviso);
    }

    private void Reaplicar(System.Text.Json.Nodes.JsonArray? pedidos, bool seg, string? segMmf, string? miniMmf, int miniCada, bool segPreto = false)
    {
        if (comp == null) return;
        var qpc = Stopwatch.GetTimestamp();
        try
        {
            // The safety image is loaded before the layer is turned on. Every step sits in one
            // try, so the first failure skips the remaining steps.
            if (segMmf != null) comp.Seguranca(JsonDocument.Parse(new JsonObject { ["imagem"] = new JsonObject { ["mmf"] = segMmf } }.ToJsonString()).RootElement, qpc, quadro);
            if (seg) comp.Seguranca(JsonDocument.Parse(segPreto ? "{\"preto\":true,\"on\":true}" : "{\"on\":true}").RootElement, qpc, quadro);
            if (miniMmf != null) { comp.MiniMem = MemoriaImagem.Abrir(miniMmf, true); comp.MiniCada = miniCada; }
            foreach (var p in pedidos ?? new System.Text.Json.Nodes.JsonArray())
                comp.Camada(JsonDocument.Parse(p!.ToJsonString()).RootElement, qpc);
        }
        catch (Exception e) { Log.E("reaplicar camadas: " + e.Message); }
    }

    // ---------------- saída ----------------

    private void AbrirSaida()
    {
        GarantirGpu();
        var g = gpu!;
        g.Composicao(ResW, ResH);
        comp?.CarregarSeguranca(); // carrega (ou descarrega) a imagem da camada de segurança guardada pelo app
        // Offscreen has no window or swap chain; its frames go through the event-query path in
        // Quadro.
        if (Modo == "offscreen") { LiberarSaida(manterJanela: false); Prontos(); return; }

        bool tela = Modo == "tela";
        int x, y, w, h;
        if (tela)
        {
            var info = Dxgi.Monitores().FirstOrDefault(m => string.Equals(m.Id, MonitorId, StringComparison.OrdinalIgnoreCase));
            // With the monitor gone the output closes and Modo is cleared, so the frame loop goes
            // idle.
            if (info == null) { Aviso?.Invoke("monitor", "o monitor da saída não está ligado"); LiberarSaida(manterJanela: false); Modo = ""; return; }
            x = info.X; y = info.Y; w = info.W; h = info.H; hzSaida = info.Hz;
            mesmaGpu = info.GpuIndice == g.Placa.Indice;
        }
        else { x = JX; y = JY; w = JW; h = JH; hzSaida = 0; mesmaGpu = true; }

        // Same kind of window with a live swap chain: moved and resized in place, so the output
        // stays up without flicker.
        if (janela != null && janela.Tela == tela && swap != null)
        {
            // Mesma janela: troca de monitor / tela cheia sem fechar (a saída fica no ar sem piscar)
            janela.Mover(x, y, w, h, tela ? Topmost : null);
            Redimensionar();
        }
        else
        {
            LiberarSaida(manterJanela: false);
            janela = new Janela(x, y, w, h, tela, tela ? "DorveFen Motor · saída" : "DorveFen Motor · janela de teste", Topmost);
            // Tearing (ALLOW_TEARING) só com suporte confirmado (PresentAllowTearing).
            tearingOk = false;
            try { using var f5 = g.Factory.QueryInterface<IDXGIFactory5>(); tearingOk = f5.PresentAllowTearing; } catch { }
            // The same flags are kept in swapFlags because ResizeBuffers must be given flags
            // consistent with the ones used at creation.
            swapFlags = SwapChainFlags.FrameLatencyWaitableObject | (tearingOk ? SwapChainFlags.AllowTearing : SwapChainFlags.None);
            var scd = new SwapChainDescription1
            {
                Width = (uint)janela.W, Height = (uint)janela.H, Format = Format.B8G8R8A8_UNorm,
                BufferCount = 3, BufferUsage = Usage.RenderTargetOutput,
                SampleDescription = new SampleDescription(1, 0), Scaling = Scaling.Stretch, SwapEffect = SwapEffect.FlipDiscard,
                AlphaMode = AlphaMode.Ignore, Flags = swapFlags,
            };
            swap = g.Factory.CreateSwapChainForHwnd(g.Device, janela.Hwnd, scd);
            try { g.Factory.MakeWindowAssociation(janela.Hwnd, WindowAssociationFlags.IgnoreAll); } catch { }
            using (var sw2 = swap.QueryInterface<IDXGISwapChain2>())
            {
                // At most two frames queued ahead; the waitable handle kept here is what Quadro
                // waits on before drawing.
                sw2.MaximumFrameLatency = 2;
                espera = sw2.FrameLatencyWaitableObject;
            }
            back = swap.GetBuffer<ID3D11Texture2D>(0);
            backRtv = g.Device.CreateRenderTargetView(back);
        }
        // In window mode the Hz comes from the monitor containing the window's center, or 0 when
        // no monitor contains it.
        hzPresent = tela ? hzSaida : (Dxgi.Monitores().FirstOrDefault(m =>
            x + w / 2 >= m.X && x + w / 2 < m.X + m.W && y + h / 2 >= m.Y && y + h / 2 < m.Y + m.H)?.Hz ?? 0);
        AjustarPresent("saída aberta (" + (tela ? "tela cheia sem borda " + MonitorId : "janela") + $" {janela.W}x{janela.H})");
        if (tela) Energia.TelaAcordada(true);
        Prontos();
    }

    private bool tearingOk;
    private SwapChainFlags swapFlags = SwapChainFlags.FrameLatencyWaitableObject;
    private string presentEfetivo = "padrao", presentMotivo = "";

    /// <summary>Política de apresentação combinada com monitor, Hz e tearing. Vsync exige saída de tela
    /// e Hz múltiplo de 60; caso contrário cai para padrão com aviso.</summary>
    private void AjustarPresent(string porque)
    {
        var presentAlvo = ModoPresent;
        var motivo = "";
        presentMotivo = "";
        var hz = hzSaida > 0 ? hzSaida : hzPresent;
        // Tearing without confirmed support falls back before the vsync rules are checked.
        if (presentAlvo == "tearing" && !tearingOk) { presentAlvo = "padrao"; presentMotivo = "semTearing"; motivo = " — a placa/Windows não aceita tearing: ficou no padrão"; }
        if (presentAlvo == "vsync" && Modo != "tela")
        { presentAlvo = "padrao"; presentMotivo = "janela"; motivo = " — vsync só em tela cheia sem borda (em janela o DWM dita o ritmo): ficou no padrão"; }
        else if (presentAlvo == "vsync")
        {
            int s = (int)Math.Round(hz / 60.0);
            // Vsync is kept only when the Hz is within 1 of a multiple of 60: 120 gives s = 2 and
            // passes, 59 gives s = 1 and passes, 144 gives s = 2 but differs by 24 and falls back,
            // and 0 gives s = 0 and falls back.
            if (s < 1 || Math.Abs(hz - 60 * s) > 1)
            { presentAlvo = "padrao"; presentMotivo = "hz"; motivo = $" — AVISO: {hz} Hz não é múltiplo de 60, vsync daria a velocidade errada: ficou no padrão"; }
        }
        presentEfetivo = presentAlvo;
        if (swap != null) Log.E($"apresentação: {porque}: pedido {ModoPresent}, em vigor {presentAlvo}, {hz} Hz, tearing {(tearingOk ? "suportado (swap chain com AllowTearing; Present só no modo tearing)" : "sem suporte")}{motivo}");
    }

    /// <summary>Modo de composição da swap chain, consultado no máximo uma vez por segundo.</summary>
    private string composicao = "";
    private long composicaoEm;
    private string Composicao()
    {
        long agora = Stopwatch.GetTimestamp();
        // Cached for one second; zero means never queried, and Prontos resets it to zero.
        if (composicaoEm != 0 && agora - composicaoEm < Stopwatch.Frequency) return composicao;
        composicao = Apresentacao();
        composicaoEm = agora;
        return composicao;
    }

    /// <summary>Quadros que demoraram do jeito errado na saída (alerta de drift de PC lento): apresentação
    /// (vsync ou fila cheia) bem acima do período, e relógio pulando quadro. Zerados a cada saída.</summary>
    private long presentLentos, relogioLongos;
    private double presentMaxMs, relogioMaxMs;
    private readonly long[] presentHist = Environment.GetEnvironmentVariable("LH_MOTOR_DIAG_PRESENT") == "1" ? new long[1001] : null!;

    /// <summary>Zera as medidas ao abrir uma saída.</summary>
    private void Prontos() { Med.Zerar(); relogio.Reiniciar(); ocluida = false; avisoSaida = ""; tickAnterior = 0; ultimoLento = ""; presentLentos = relogioLongos = 0; presentMaxMs = relogioMaxMs = 0; if (presentHist != null) Array.Clear(presentHist); composicaoEm = 0; proximaFoto = Stopwatch.GetTimestamp() + Stopwatch.Frequency / 15; }

    private void Redimensionar()
    {
        if (swap == null || janela == null) return;
        // Every reference to the back buffer is released and the render target unbound before
        // ResizeBuffers, which fails while any buffer is still referenced; CheckError turns that
        // failure into an exception.
        backRtv?.Dispose(); back?.Dispose(); backRtv = null; back = null;
        gpu!.Ctx.OMSetRenderTargets((ID3D11RenderTargetView?)null);
        gpu.Ctx.Flush();
        swap.ResizeBuffers(3, (uint)janela.W, (uint)janela.H, Format.B8G8R8A8_UNorm, swapFlags).CheckError();
        back = swap.GetBuffer<ID3D11Texture2D>(0);
        backRtv = gpu.Device.CreateRenderTargetView(back);
    }

    /// <summary>O monitor da saída pode mudar: sai/volta de posição ou muda o Hz. Ajusta sem piscar a janela;
    /// Hz diferente só muda o número do Present (a textura de composição continua no Hz do monitor).</summary>
    private void ConferirMonitor()
    {
        if (Modo != "tela" || janela == null) return;
        var m = Dxgi.Monitores().FirstOrDefault(x => string.Equals(x.Id, MonitorId, StringComparison.OrdinalIgnoreCase));
        // A missing monitor only raises a warning; the window and swap chain stay as they are.
        if (m == null) { avisoSaida = "monitor"; Aviso?.Invoke("monitor", "o monitor da saída foi desligado"); return; }
        avisoSaida = "";
        // A Hz change resets both Hz values and runs the present policy again.
        if (m.Hz != hzSaida) { hzSaida = hzPresent = m.Hz; AjustarPresent("o Hz da saída mudou"); }
        if (m.X != janela.X || m.Y != janela.Y || m.W != janela.W || m.H != janela.H)
        {
            janela.Mover(m.X, m.Y, m.W, m.H);
            Redimensionar();
        }
    }

    /// <summary>Solta a swap chain e os recursos da saída; manterJanela=true deixa a janela no ar.</summary>
    private void LiberarSaida(bool manterJanela = false)
    {
        backRtv?.Dispose(); back?.Dispose(); backRtv = null; back = null;
        // The frame-latency handle is closed here, so Quadro's wait is skipped until a new swap
        // chain provides one.
        if (espera != nint.Zero) { CloseHandle(espera); espera = nint.Zero; }
        // The context state is cleared and flushed before the swap chain is released, so the
        // context holds no reference to the old buffers.
        try { gpu?.Ctx.ClearState(); gpu?.Ctx.Flush(); } catch { }
        swap?.Dispose(); swap = null;
        // Disposing the queries also resets filaI, so the next offscreen output warms the ring up
        // again from empty.
        if (fila != null) { foreach (var q in fila) q.Dispose(); fila = null; filaI = 0; }
        if (!manterJanela) { janela?.Dispose(); janela = null; }
    }

    private void FecharSaida()
    {
        LiberarSaida();
        Modo = "";
        conteudoAte = 0; fecharDepois = false;
        ocluida = false;
        Energia.TelaAcordada(false);
    }

    // ---------------- estado e saúde ----------------

    public JsonObject Estado()
    {
        return new JsonObject
        {
            ["modo"] = Modo, ["monitor"] = MonitorId,
            ["janela"] = new JsonObject { ["x"] = JX, ["y"] = JY, ["w"] = JW, ["h"] = JH },
            ["topmost"] = janela?.Topmost ?? false,
            ["res"] = new JsonObject { ["w"] = ResW, ["h"] = ResH },
            ["escala"] = Escala, ["sincronia"] = Sincronia, ["conteudo"] = Conteudo,
            ["conteudoRestaS"] = conteudoAte == 0 ? 0.0 : Math.Max(0.0, Math.Round((conteudoAte - Stopwatch.GetTimestamp()) / (double)Stopwatch.Frequency, 1)),
            ["fecharDepois"] = fecharDepois,
            ["gpu"] = gpu?.Placa.Luid ?? GpuPedida,
            ["seguranca"] = comp?.SegOn ?? false,
            ["segurancaPreto"] = comp?.SegPreto ?? false,
            ["segurancaMmf"] = comp?.SegMem?.Nome,
            ["camadas"] = comp?.Pedidos() ?? new JsonArray(),
            ["sombra"] = ModoSombra,
            ["present"] = ModoPresent,
            ["presentEmVigor"] = presentEfetivo,
            ["presentMotivo"] = presentMotivo,
            ["dxv"] = DxvLib.Estado,
            ["videos"] = Bib.Fontes.Count,
        };
    }

    private JsonObject MontarSaude()
    {
        var m = Med.Ler();
        var (vramAtual, vramOrc) = gpu?.Vram() ?? (-1L, -1L);
        var o = new JsonObject
        {
            ["em"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), ["pid"] = Environment.ProcessId, ["versao"] = Versao,
            ["qps"] = SaidaAtiva ? m.Qps : 0, ["quadros"] = m.Quadros, ["perdidos"] = m.Perdidos, ["perdidos10s"] = m.Perdidos10s,
            ["quadroMs"] = m.QuadroMs, ["quadroMaxMs"] = m.QuadroMaxMs, ["gpuMs"] = m.GpuMs,
            ["intervaloMs"] = m.IntervaloMs, ["cadenciaMs"] = m.CadenciaMs, ["intervaloMaxMs"] = m.IntervaloMaxMs, ["piorIntervaloMs"] = m.PiorIntervaloMs,
            ["relogioPulos"] = relogio.Pulados, ["relogioAltaRes"] = relogio.AltaResolucao, ["ultimoLento"] = ultimoLento,
            ["gpu"] = gpu?.Placa.Nome ?? "", ["gpuIndice"] = gpu?.Placa.Indice ?? -1,
            ["vramMB"] = vramAtual, ["vramOrcamentoMB"] = vramOrc,
            ["saidaAtiva"] = SaidaAtiva, ["modo"] = Modo, ["monitor"] = MonitorId,
            ["saidaW"] = janela?.W ?? 0, ["saidaH"] = janela?.H ?? 0, ["saidaX"] = janela?.X ?? 0, ["saidaY"] = janela?.Y ?? 0,
            ["topmost"] = janela?.Topmost ?? false,
            ["hz"] = hzSaida, ["mesmaGpu"] = mesmaGpu, ["ocluida"] = ocluida, ["avisoSaida"] = avisoSaida,
            ["res"] = new JsonObject { ["w"] = ResW, ["h"] = ResH },
            ["escala"] = Escala, ["sincronia"] = Sincronia, ["conteudo"] = Conteudo,
            ["eco"] = Energia.EcoDesligado ? "desligado" : "ligado", ["prioridade"] = Energia.Prioridade, ["mmcss"] = Energia.Mmcss,
            ["uptimeS"] = Math.Round((Stopwatch.GetTimestamp() - inicio) / (double)Stopwatch.Frequency, 1),
            ["seguranca"] = comp?.SegOn ?? false, ["segurancaLogo"] = comp?.SegImg != null, ["camadasNoAr"] = Contar(),
            ["miniaturas"] = comp?.MiniEscritas ?? 0, ["previas"] = comp?.PrevEscritas ?? 0,
            ["trocas"] = TrocasFeitas, ["trocasRecusadas"] = TrocasRecusadas, ["trocaEsperaMaxMs"] = Math.Round(TrocaEsperaMaxMs, 1),
            ["modoSombra"] = ModoSombra,
            ["apresentacao"] = swap == null ? "" : Composicao(), ["present"] = presentEfetivo, ["presentPedido"] = ModoPresent,
            ["presentMotivo"] = presentMotivo,
            ["presentHz"] = hzSaida > 0 ? hzSaida : hzPresent, ["tearingSuportado"] = tearingOk,
            ["presentLentos"] = presentLentos, ["presentMaxMs"] = Math.Round(presentMaxMs, 1),
            ["relogioLongos"] = relogioLongos, ["relogioMaxMs"] = Math.Round(relogioMaxMs, 1),
            ["videos"] = Bib.Fontes.Count,
            ["videoNoAr"] = comp?.Camadas[0].Atual?.VideoId ?? "", ["dxv"] = DxvLib.Estado,
            ["chaves"] = Chaveiro.Quantas,
            ["audioCpuPct"] = Audio?.CpuPct ?? 0.0, ["audioLeadMs"] = Audio?.LeadMs ?? 0.0,
        };
        try { o["audioSaidasLigadas"] = Audio is { } a ? a.Mix.Cfg.Saidas.ToArray().Count(s => s.On) : 0; } catch { }
        if (presentHist != null) { // 0,1 ms por faixa, até 100 ms (diag opt-in)
            var h = presentHist; long tot = 0; foreach (var v in h) tot += v;
            // A percentile is the first bin whose running sum reaches ceil(q·total), divided by 10
            // to give ms: with 200 samples, p95 is the bin where the count reaches 190.
            double P(double q) { if (tot == 0) return 0; long alvo = (long)Math.Ceiling(q * tot); long s = 0; for (int i = 0; i < h.Length; i++) { s += h[i]; if (s >= alvo) return i / 10.0; } return 100.0; }
            o["presentDiag"] = new JsonObject { ["n"] = tot, ["p50"] = P(0.5), ["p95"] = P(0.95), ["p99"] = P(0.99) };
        }
        if (SombraAtiva != null)
        {
            var sres = SombraAtiva.Resumo(0)!; // vai inteiro (contadores): só as divergências recentes e o detalhe vão de fora
            sres.Remove("ultimasDivergencias"); sres.Remove("eventos"); sres.Remove("ultima");
            o["sombra"] = sres;
        }
        MaquinaInfo.Energia(o);
        // campos do canal entram no pacote
        if (InfoCanal?.Invoke() is { } extra)
            foreach (var kv in extra.ToList())
            {
                extra.Remove(kv.Key); o[kv.Key] = kv.Value;
            }
        return o;
    }

    /// <summary>Modo de composição da swap chain: composta pelo DWM, independente, nenhuma ou falha.</summary>
    private string Apresentacao()
    {
        if (swap == null) return "";
        try
        {
            using var media = swap.QueryInterface<IDXGISwapChainMedia>();
            var s = media.FrameStatisticsMedia;
            return s.CompositionMode switch
            {
                FramePresentationMode.Overlay => "independente",
                FramePresentationMode.Composed => "composta",
                FramePresentationMode.None => "nenhuma",
                FramePresentationMode.CompositionFailure => "falha",
                _ => s.CompositionMode.ToString(),
            };
        }
        catch (Exception e) { return "?" + (e is SharpGen.Runtime.SharpGenException se ? se.ResultCode.Code.ToString("x") : ""); }
    }

    /// <summary>
    /// Counts layers 0 to 6 that currently have content.
    /// </summary>
    private int Contar() { int c = 0; if (comp != null) for (int i = 0; i <= 6; i++) if (comp.Camadas[i].Atual != null) c++; return c; }

    // ---------------- ferramentas de teste ----------------

    public bool PermitirCaptura; // libera o pedido "captura" (arquivo .bmp)

    private static void Bmp(string arq, byte[] rgba, int w, int h)
    {
        using var f = new BinaryWriter(File.Create(arq));
        // 54-byte header (14 for the file, 40 for the info block) followed by 4 bytes per pixel.
        int tam = 54 + w * h * 4;
        f.Write((ushort)0x4D42); f.Write(tam); f.Write(0); f.Write(54); f.Write(40);
        // A negative height makes the rows top-down, matching the readback order.
        f.Write(w); f.Write(-h); f.Write((ushort)1); f.Write((ushort)32); f.Write(0); f.Write(w * h * 4);
        // 2835 pixels per meter is 72 dpi.
        f.Write(2835); f.Write(2835); f.Write(0); f.Write(0);
        var b = new byte[rgba.Length];
        // Red and blue swap places for BMP byte order, and alpha is forced to 255.
        for (int i = 0; i < rgba.Length; i += 4) { b[i] = rgba[i + 2]; b[i + 1] = rgba[i + 1]; b[i + 2] = rgba[i]; b[i + 3] = 255; }
        f.Write(b);
    }

    /// <summary>Para os testes de saúde (--soak): define a saída sem abrir a tela.</summary>
    public void PrepararSoak(string modo, string monitor, int x, int y, int w, int h)
    {
        // Sets the mode and geometry only; the output opens when Rodar starts.
        Modo = modo; MonitorId = monitor; JX = x; JY = y; JW = w; JH = h; Conteudo = "padrao";
    }
}
