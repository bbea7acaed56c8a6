/*
 * Starts the engine process from command-line flags. It sets per-monitor DPI, warms up the
 * precompiled paths, chooses shadow or full-performance power settings, and configures a Motor
 * from --gpu, --res and --sincronia. A production run needs a valid --pipe name: a Servidor serves
 * the pipe on a background task while Motor.Rodar blocks the main thread, and the finally block
 * stops both and removes the discovery record. --listar prints adapters and monitors as JSON and
 * exits. --soak runs the stress battery in Soak instead, which samples Saude once per second and
 * prints a JSON summary.
 */
using DorveFen.Motor;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Vortice.Mathematics;
using System.Runtime;
using System.Diagnostics;
using System.Text.Json.Serialization;

namespace DorveFen.Motor;

/// <summary>
/// DorveFen.Motor.exe — o motor gráfico e de áudio do DorveFen.
///
/// Inicia o servidor de pipe, anuncia (grava o descobridor) e roda o motor até o fim.
/// </summary>
static class Program
{
    /// <summary>
    /// Returns the token after the first occurrence of flag k, or null when the flag is absent or
    /// is the last argument; ["--gpu","x"] with "--gpu" gives "x".
    /// </summary>
    static string? Arg(string[] a, string k)
    {
        int i = Array.IndexOf(a, k);
        return i >= 0 && i + 1 < a.Length ? a[i + 1] : null;
    }
    /// <summary>
    /// Parses with invariant culture; a missing or non-integer value falls back to p, so "--espera
    /// abc" yields 0.
    /// </summary>
    static int ArgI(string[] a, string k, int p) => int.TryParse(Arg(a, k), System.Globalization.NumberStyles.Integer,
        System.Globalization.CultureInfo.InvariantCulture, out int v) ? v : p;

    [STAThread]
    static int Main(string[] a)
    {
        Energia.DpiPorMonitor();
        // Diagnóstico: lista os adaptadores.
        if (a.Contains("--listar"))
        {
            // Placas() is called twice, once for the list and once to pick the default; this path
            // returns before any warm-up or power change.
            var j = new { placas = Dxgi.Placas(), padrao = Dxgi.PlacaPadrao(Dxgi.Placas()), monitores = Dxgi.Monitores() };
            Console.WriteLine(System.Text.Json.JsonSerializer.Serialize(j));
            return 0;
        }
        // Aquecimento mata-engasgo: as dormentes se compilam assim, antes da 1ª janela.
        Gpu.Precompilar();
        Compositor.Precompilar();

        // Started without being awaited, so it runs alongside the rest of startup.
        Task.Run(() => DxvLib.Garantir());
        // --soak overrides --sombra, so shadow mode only ever applies to production runs.
        bool sombra = a.Contains("--sombra") && !a.Contains("--soak");   // o soak mantém o motor real
        // Outside shadow mode it disables eco, raises priority and selects SustainedLowLatency,
        // which asks the GC to avoid blocking full collections.
        if (sombra) Energia.PrioridadeNormal(); else { Energia.DesligarEco(); Energia.PrioridadeAlta(); GCSettings.LatencyMode = GCLatencyMode.SustainedLowLatency; }
        var motor = new Motor { GpuPedida = Arg(a, "--gpu") ?? "", ModoSombra = sombra };
        // --res must be exactly two integers joined by 'x': "1920x1080" sets ResW=1920 and
        // ResH=1080, while "1920x" or "1920x1080x60" is ignored and the defaults stay.
        if (Arg(a, "--res") is { } r && r.Split('x') is { Length: 2 } rr && int.TryParse(rr[0], out int rw) && int.TryParse(rr[1], out int rh))
        { motor.ResW = rw; motor.ResH = rh; }
        // Only "tela" or "relogio" are accepted; any other value leaves Sincronia unchanged.
        if (Arg(a, "--sincronia") is "tela" or "relogio") motor.Sincronia = Arg(a, "--sincronia")!;
        // Bateria de estresse — NÃO é o motor de produção.
        if (a.Contains("--soak")) return Soak(a, motor);

        string? pipe = Arg(a, "--pipe");
        // Exits with code 2 when --pipe is missing or does not match the name pattern.
        if (!MotorProtocolo.NomeValido(pipe))
        {
            Log.E("sem --pipe válido");
            return 2;
        }
        var servidor = new Servidor(pipe!, motor, Arg(a, "--dados"));
        // --espera is applied only when it is at least 5; the default 0 and smaller values keep
        // the server's own EsperaS.
        int espera = ArgI(a, "--espera", 0);
        if (espera >= 5) servidor.EsperaS = espera;
        Log.E($"DorveFen Motor {Motor.Versao} iniciado" + (sombra ? " no MODO SOMBRA" : "") +
              $" (pipe {pipe}, pai {Arg(a, "--pai") ?? "?"}, eco {(Energia.EcoDesligado ? "desligado" : "LIGADO")}, prioridade {Energia.Prioridade})");
        // The discovery record is written before the server task starts.
        servidor.GravarDescoberta();

        var servidorTask = Task.Run(servidor.RodarAsync);

        int ret = 0;
        // Rodar blocks the STA main thread until the engine ends; an exception becomes exit code
        // 3.
        try { motor.Rodar(); }
        catch (Exception e) { Log.E("fim por erro: " + e); ret = 3; }
        finally
        {
            // Sair signals the server loop to stop; the wait is capped at 3 s and its exceptions
            // are swallowed so the discovery record is always deleted.
            motor.Sair = true;
            try { servidorTask.Wait(3000); } catch { }
            servidor.ApagarDescoberta();
            Log.E("DorveFen Motor encerrado (" + motor.MotivoSaida + ")");
        }
        return ret;

    }

    // Bateria de estresse do Motor: mede SEGUNDOS, engasgos e throughput em janela/tela e
    // multi-monitor. Imprime uma linha-resumo JSON e, com --log, grava a série
    // por segundo. NÃO é o motor de produção.
    static int Soak(string[] a, Motor motor)
    {
        // Defaults to 600 s; the value is read as an integer and then widened to double for
        // comparison with elapsed time.
        double segundos = ArgI(a, "--segundos", 600);
        string modo = Arg(a, "--modo") ?? "janela";
        string monitor = Arg(a, "--monitor") ?? "";
        // In full-screen mode without --monitor, the first non-primary monitor is used, or "" when
        // there is only one.
        if (modo == "tela" && monitor == "") monitor = Dxgi.Monitores().FirstOrDefault(m => !m.Principal)?.Id ?? "";
        motor.PrepararSoak(modo, monitor, ArgI(a, "--x", 40), ArgI(a, "--y", 40), ArgI(a, "--w", 960), ArgI(a, "--h", 540));
        string? log = Arg(a, "--log");
        // The engine runs on a background thread so this thread can sample it, and the thread does
        // not keep the process alive.
        var th = new Thread(() => { try { motor.Rodar(); } catch (Exception e) { Log.E("soak: " + e); } }) { IsBackground = true };
        th.Start();
        // Áudio: --audio N liga N canais de carga — cada um com DSP de 6 faixas,
        // compressor e gate.
        int nCargas = Math.Clamp(ArgI(a, "--audio", 0), 0, 32);
        // --audio is clamped to 0..32 load channels.
        if (nCargas > 0)
        {
            // Waits up to 100×50 ms = 5 s for Audio to appear; if it is still null, the audio load
            // is skipped.
            for (int i = 0; i < 100 && motor.Audio == null; i++) Thread.Sleep(50);
            if (motor.Audio != null)
            {
                const string dsp = "{\"graf\":[3,-2,1,-1,2,-3,1,2,-2,1],\"param\":[{\"tipo\":\"passaAltas\",\"freq\":60},{\"tipo\":\"grave\",\"freq\":120,\"ganho\":2},{\"tipo\":\"pico\",\"freq\":900,\"ganho\":-3,\"q\":1.5},{\"tipo\":\"pico\",\"freq\":3000,\"ganho\":2,\"q\":2},{\"tipo\":\"agudo\",\"freq\":9000,\"ganho\":-2},{\"tipo\":\"passaBaixas\",\"freq\":18000}],\"comp\":{\"on\":true,\"limiar\":-24},\"gate\":{\"on\":true,\"limiar\":-70}}";
                // Builds channels carga1..cargaN, each with the same DSP chain; with N=2 the
                // result is "carga1":{…},"carga2":{…}.
                string canais = string.Join(",", Enumerable.Range(1, nCargas).Select(i => $"\"carga{i}\":{{\"dsp\":{dsp}}}"));
                string saidas = $"{{\"id\":\"pa\",\"dispositivo\":\"nulo\",\"dsp\":{dsp}}},{{\"id\":\"ret\",\"dispositivo\":\"nulo\",\"dsp\":{dsp}}},{{\"id\":\"fone\",\"fonte\":\"pfl\",\"dispositivo\":\"nulo\",\"dsp\":{dsp}}}";
                // Three outputs on the "nulo" device, each with the same DSP; ducking pairs carga1
                // as trigger with carga2 as target.
                string cfg = $"{{\"saidas\":[{saidas}],\"canais\":{{{canais}}},\"ducking\":[{{\"gatilho\":\"carga1\",\"alvo\":\"carga2\"}}],\"vista\":\"canal:carga1\"}}";
                motor.Audio.Pedido("audio", JsonDocument.Parse(cfg).RootElement);
                // O emissor de carga é um pedido separado.
                motor.Audio.Pedido("audioCarga", JsonDocument.Parse($"{{\"canais\":{nCargas},\"segundos\":{segundos + 10}}}").RootElement);
            }
        }
        var sw = Stopwatch.StartNew();
        var amostras = new List<JsonObject>();
        JsonObject? maquina = null;                 // dados da máquina, uma vez por rodada
        try
        {
            // Blocks on the request; "ok" is dropped and the object is tagged t=maquina with an
            // ISO 8601 timestamp. On failure maquina stays null.
            var m = motor.Pedir("maquina", default).GetAwaiter().GetResult();
            m.Remove("ok");
            m["t"] = "maquina"; m["em"] = DateTimeOffset.Now.ToString("o");
            m["avisos"] = MaquinaInfo.AvisosShow(m);
            maquina = m;
            if (log != null) File.AppendAllText(log, m.ToJsonString() + Environment.NewLine);
        }
        catch (Exception e) { Log.E("soak: dados da máquina: " + e.Message); }
        // Ends at the time limit or when the engine thread dies, with one sample per second, so
        // 600 s gives about 600 samples.
        while (sw.Elapsed.TotalSeconds < segundos && th.IsAlive)
        {
            Thread.Sleep(1000);
            var s = motor.Saude();
            s["t"] = Math.Round(sw.Elapsed.TotalSeconds, 1);
            amostras.Add(s);
            // Log write failures are ignored so sampling continues.
            if (log != null) { try { File.AppendAllText(log, s.ToJsonString() + Environment.NewLine); } catch { } }
        }
        string? cap = Arg(a, "--captura");           // --captura ARQ: salva o último quadro
        if (cap != null && th.IsAlive)
        {
            // Capture is only attempted while the engine thread is alive, and it is enabled just
            // before the request.
            motor.PermitirCaptura = true;
            try { var r = motor.Pedir("captura", JsonDocument.Parse(JsonSerializer.Serialize(new { arquivo = Path.GetFullPath(cap) })).RootElement).GetAwaiter().GetResult(); Log.E("captura: " + r.ToJsonString()); }
            catch (Exception e) { Log.E("captura: " + e.Message); }
        }
        var fim = motor.Saude();
        long buracosAudio = 0;
        // Sums "faltas" over every output in the audio state; an error keeps whatever was summed
        // so far.
        try { var ea = motor.Audio?.Estado(false); if (ea?["saidas"] is JsonObject so) foreach (var kv in so) buracosAudio += kv.Value?["faltas"]?.GetValue<long>() ?? 0; }
        catch { }
        motor.Encerrar("soak terminou");
        th.Join(5000);
        // The first two samples are skipped as warm-up; with fewer than three samples,
        // DefaultIfEmpty makes average, min and max 0. Audio CPU skips three samples, quadroMaxMs
        // uses all of them, and gpuMs drops negatives and reports -1 when none remain.
        var qps = amostras.Skip(2).Select(x => x["qps"]!.GetValue<double>()).DefaultIfEmpty(0).ToArray();
        var resumo = new JsonObject
        {
            ["t"] = "resumo",
            ["segundos"] = Math.Round(sw.Elapsed.TotalSeconds, 1),
            ["modo"] = modo,
            ["monitor"] = monitor,
            ["gpu"] = fim["gpu"]?.GetValue<string>(),
            ["quadros"] = fim["quadros"]?.GetValue<long>(),
            ["perdidos"] = fim["perdidos"]?.GetValue<long>(),
            ["piorIntervaloMs"] = fim["piorIntervaloMs"]?.GetValue<double>(),
            ["qpsMedio"] = Math.Round(qps.Average(), 3),
            ["qpsMin"] = qps.Min(),
            ["qpsMax"] = qps.Max(),
            ["cadenciaMsMedia"] = Math.Round(amostras.Skip(2).Select(x => x["cadenciaMs"]!.GetValue<double>()).DefaultIfEmpty(0).Average(), 3),
            ["quadroMsMedio"] = Math.Round(amostras.Skip(2).Select(x => x["quadroMs"]!.GetValue<double>()).DefaultIfEmpty(0).Average(), 3),
            ["quadroMaxMs"] = amostras.Select(x => x["quadroMaxMs"]!.GetValue<double>()).DefaultIfEmpty(0).Max(),
            ["gpuMsMedio"] = Math.Round(amostras.Skip(2).Select(x => x["gpuMs"]!.GetValue<double>()).Where(v => v >= 0).DefaultIfEmpty(-1).Average(), 3),
            ["relogioPulos"] = fim["relogioPulos"]?.GetValue<long>(),
            ["vramMB"] = fim["vramMB"]?.GetValue<long>(),
            ["eco"] = fim["eco"]?.GetValue<string>(),
            ["res"] = fim["res"]?.DeepClone(),
            ["hz"] = fim["hz"]?.GetValue<int>(),
            ["sincronia"] = motor.Sincronia,
            ["tomada"] = fim["tomada"]?.DeepClone(),
            ["planoEnergia"] = fim["planoEnergia"]?.DeepClone(),
            ["maquina"] = maquina?.DeepClone(),
            ["avisos"] = MaquinaInfo.AvisosShow(fim),
            ["audioCanais"] = nCargas,                                       // carga de ÁUDIO da bateria
            ["audioCpuPctMedio"] = Math.Round(amostras.Skip(3).Select(x => x["audioCpuPct"]?.GetValue<double>() ?? 0).DefaultIfEmpty(0).Average(), 2),
            ["audioCpuPctMax"] = amostras.Skip(3).Select(x => x["audioCpuPct"]?.GetValue<double>() ?? 0).DefaultIfEmpty(0).Max(),
            ["audioBuracos"] = buracosAudio
        }.ToJsonString();
        // The summary goes to stdout and is also appended to the log when --log is given.
        Console.WriteLine(resumo);
        if (log != null) { try { File.AppendAllText(log, resumo + Environment.NewLine); } catch { } }
        return 0;
    }
}
