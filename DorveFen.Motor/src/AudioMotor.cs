using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

namespace DorveFen.Motor;

/// <summary>
/// Caminho de áudio do motor: o mixer, a thread que produz o mix LeadMs à frente do relógio, um fluxo por placa
/// (a chave de SaidaCfg.ChavePlaca) com a reserva e a reabertura, e os pedidos audio* do app.
/// </summary>
public sealed class AudioMotor : IDisposable
{
    public readonly Mixer Mix = new();
    /// <summary>Avisos ao app (placa caiu, foi para a reserva, ligada/desligada).</summary>
    public Action<string, JsonObject>? Aviso;
    /// <summary>Ocupação da thread do mix no último segundo (%) e quanto o mix anda à frente do relógio.</summary>
    public double CpuPct, LeadMs = 20;

    private const long PrazoAbrirMs = 5000, EntreTentativasMs = 2000;
    private readonly Thread th;
    private volatile bool parar;
    private readonly object lk = new(), lkFontes = new();
    private readonly Dictionary<string, Fluxo> fluxos = new();          // chave da placa → fluxo
    private readonly Dictionary<string, string> chaveDe = new();        // saída → chave da placa em que toca
    private readonly Dictionary<string, LeitorSaida> leitores = new();  // saída → leitor (as faltas atravessam reaberturas)
    private readonly HashSet<string> naReserva = new();                 // saídas que caíram para a Reserva até o audioVoltar
    private readonly Timer vigia;
    private AvisosPlacas? avisos;
    private volatile bool padraoMudou;
    private FonteMix[] video = [], cargas = [];
    private long cargasAte;

    public AudioMotor()
    {
        th = new Thread(Produzir) { IsBackground = true, Name = "áudio: mix", Priority = ThreadPriority.Highest };
        th.Start();
        vigia = new Timer(_ => Vigiar(), null, 500, 500);
        lock (lk) Religar();
    }

    // Mantém o fim do mix (Qpc0 + NProx/48000) LeadMs à frente de agora: as placas leem no prazo delas, que fica
    // até dois buffers adiante.
    private void Produzir()
    {
        var m = Mix;
        double f = m.Freq;
        long t0 = Stopwatch.GetTimestamp();
        double ms0 = m.MsSoma;
        while (!parar)
        {
            long agora = Stopwatch.GetTimestamp();
            try { while (!parar && m.Qpc0 + m.NProx * f / Mixer.Taxa < agora + LeadMs * f / 1000) m.Processar(); }
            catch (Exception e) { Log.E("áudio: mix: " + e); Thread.Sleep(200); }
            if (agora - t0 >= m.Freq)
            {
                CpuPct = Math.Round((m.MsSoma - ms0) * 100 / ((agora - t0) * 1000.0 / f), 2);
                t0 = agora; ms0 = m.MsSoma;
            }
            Thread.Sleep(1);
        }
    }

    /// <summary>Fontes de vídeo do Compositor (mais as de carga, se houver) e o estado da segurança.</summary>
    public void Publicar(FonteMix[] f, bool seg)
    {
        lock (lkFontes) { video = f; Republicar(); }
        Mix.SegurancaOn = seg;
    }

    private void Republicar() => Mix.Publicar(cargas.Length == 0 ? video : [.. video, .. cargas]);

    public JsonObject Pedido(string t, JsonElement d)
    {
        switch (t)
        {
            case "audio":
                var c = MixCfg.De(d);
                Mix.Configurar(c);
                lock (lk) Religar();
                // A resposta sai com a configuração já montada no mixer (o próximo bloco a pega).
                for (int i = 0; i < 100 && !ReferenceEquals(Mix.CfgFeita, c); i++) Thread.Sleep(2);
                return Estado(false);
            case "audioEstado":
                return Estado(Db.B(d, "cfg", false));
            case "audioPlacas":
                return Placas(d);
            case "audioRta":
                if (MotorProtocolo.Tem(d, "vista")) { var v = Db.S(d, "vista", ""); Mix.VistaPedida = v == "" ? null : v; }
                var (a, de) = Mix.RtaAmostras();
                return new JsonObject
                {
                    ["ok"] = true, ["vista"] = Mix.Vista, ["de"] = de,
                    ["centros"] = new JsonArray(Rta.Centros.Select(x => (JsonNode)x).ToArray()),
                    ["bandas"] = new JsonArray(Rta.Calcular(a, Mixer.Taxa).Select(x => (JsonNode)x).ToArray()),
                };
            case "audioTeste":
                return Mix.Teste(Db.S(d, "saida", ""), Db.S(d, "tipo", "tom"), Db.N(d, "db", -20), Db.N(d, "s", 2))
                    ? new JsonObject { ["ok"] = true } : Erro("saída desconhecida");
            case "audioVoltar":
                lock (lk)
                {
                    var id = Db.S(d, "saida", "");
                    var voltaram = naReserva.Where(x => id == "" || x == id).ToList();
                    foreach (var x in voltaram) naReserva.Remove(x);
                    Religar();
                    return new JsonObject { ["ok"] = true, ["voltaram"] = new JsonArray(voltaram.Select(x => (JsonNode)x).ToArray()) };
                }
            case "audioCarga":
                return Carga((int)Math.Clamp(Db.N(d, "canais", 0), 0, 32), Db.N(d, "segundos", 60));
            default:
                return Erro($"pedido desconhecido: {t}");
        }
    }

    private static JsonObject Erro(string e) => new() { ["ok"] = false, ["erro"] = e };

    // Carga para a bateria de testes: n canais "cargaN" no ar por `segundos`; ímpares tocam um tom (110 Hz × N),
    // pares o ruído calibrado em laço.
    private JsonObject Carga(int n, double segundos)
    {
        long agora = Stopwatch.GetTimestamp();
        var l = new FonteMix[n];
        for (int i = 0; i < n; i++)
            l[i] = new FonteMix
            {
                Canal = $"carga{i + 1}", NoAr = true, T0 = agora,
                Audio = i % 2 == 0 ? new SinalTeste("seno", -18, 110 * (i + 1)) : TabelaAmostras.Ruido(-24, Mixer.Taxa, (uint)(i + 1)),
            };
        lock (lkFontes)
        {
            cargas = l;
            cargasAte = n > 0 ? agora + (long)(segundos * Stopwatch.Frequency) : 0;
            Republicar();
        }
        return new JsonObject { ["ok"] = true, ["canais"] = n };
    }

    public JsonObject Estado(bool cfg)
    {
        var o = Mix.Estado();
        lock (lk)
        {
            if (o["saidas"] is JsonObject ss)
                foreach (var (id, v) in ss)
                {
                    if (v is not JsonObject so) continue;
                    so["faltas"] = leitores.TryGetValue(id, out var l) ? l.Faltas : 0L;
                    so["reserva"] = naReserva.Contains(id);
                    so["placa"] = chaveDe.TryGetValue(id, out var ch) && fluxos.TryGetValue(ch, out var f) ? Placa(f) : new JsonObject { ["estado"] = "desligada" };
                }
        }
        o["cpuPct"] = CpuPct;
        o["leadMs"] = LeadMs;
        if (cfg) o["cfg"] = Mix.Cfg.Json();
        o["ok"] = true;
        return o;
    }

    private static JsonObject Placa(Fluxo f)
    {
        var j = new JsonObject
        {
            ["dispositivo"] = f.DispId, ["nome"] = f.Nome, ["modo"] = f.Modo, ["estado"] = f.Estado, ["codigo"] = f.Codigo, ["erro"] = f.Erro,
            ["formato"] = f.FormatoNome, ["canais"] = f.Canais, ["taxa"] = f.Taxa,
            ["bufferMs"] = Math.Round(f.BufferMs, 1), ["latenciaMs"] = Math.Round(f.LatenciaMs, 1),
            ["subexecucoes"] = f.Subexecucoes, ["underruns"] = f.Underruns, ["ciclos"] = f.Ciclos,
            ["cpuMs"] = Math.Round(f.CpuMs, 1), ["ocupadoMs"] = Math.Round(f.OcupadoMs, 1), ["ciclosCpu"] = f.CiclosCpu,
        };
        if (f is FluxoPlaca p) j["tentativa"] = p.Tentativa;
        return j;
    }

    // ── placas ───────────────────────────────────────────────────────────────────────────────────────────────

    /// <summary>A placa em que a saída toca agora: a Reserva depois de uma falha, senão a configurada.</summary>
    private string Disp(SaidaCfg s) => naReserva.Contains(s.Id) ? s.Reserva : s.Dispositivo;
    private string Chave(SaidaCfg s) => Disp(s) + s.ChavePlaca()[s.Dispositivo.Length..];

    // Um fluxo por chave de placa, com os leitores das saídas ligadas que tocam nela; chave sem saída fecha.
    private void Religar()
    {
        var c = Mix.Cfg;
        var grupos = new Dictionary<string, (SaidaCfg s, List<LeitorSaida> l)>();
        chaveDe.Clear();
        foreach (var id in leitores.Keys.Where(k => c.Saidas.All(s => s.Id != k)).ToList()) leitores.Remove(id);
        naReserva.RemoveWhere(id => c.Saidas.All(s => s.Id != id || s.Reserva == ""));
        foreach (var s in c.Saidas)
        {
            if (!leitores.TryGetValue(s.Id, out var l)) leitores[s.Id] = l = new LeitorSaida(Mix, s.Id);
            if (!s.On) continue;
            var ch = Chave(s);
            chaveDe[s.Id] = ch;
            if (!grupos.TryGetValue(ch, out var g)) grupos[ch] = g = (s, []);
            g.l.Add(l);
        }
        foreach (var ch in fluxos.Keys.Where(k => !grupos.ContainsKey(k)).ToList()) { fluxos[ch].Dispose(); fluxos.Remove(ch); }
        foreach (var (ch, g) in grupos)
        {
            if (!fluxos.TryGetValue(ch, out var f)) fluxos[ch] = f = Abrir(g.s, 0);
            f.Leitores = [.. g.l];
        }
        Lead();
    }

    // Lead: dois buffers da maior placa (o prazo da placa chega a um buffer adiante e ela pede outro) mais folga
    // para o sono da thread do mix.
    private void Lead() => LeadMs = 20 + 2 * fluxos.Values.Select(f => f.BufferMs).DefaultIfEmpty(0).Max();

    private Fluxo Abrir(SaidaCfg s, int tentativa)
    {
        var disp = Disp(s);
        if (disp == "nulo") return new FluxoNulo(Mix, s.BufferMs);
        if (avisos == null)
        {
            avisos = new AvisosPlacas { Mudou = MudouPlaca };
            try { AbridorWasapi.Instancia.Registrar(avisos); }
            catch (Exception e) { Log.E("áudio: avisos das placas: " + e.Message); }
        }
        string id = disp;
        if (id == "") try { id = AbridorWasapi.Instancia.Padrao(); } catch (Exception e) { Log.E("áudio: placa padrão: " + e.Message); }
        var f = new FluxoPlaca(Mix, id, s.Modo, s.BufferMs) { DesdeMs = Environment.TickCount64, PrazoMs = PrazoAbrirMs, Tentativa = tentativa };
        f.Caiu = _ => vigia.Change(0, 500);
        return f;
    }

    // Avisos do Windows chegam numa thread do MMDevice, que não pode esperar: só anota e acorda o vigia.
    private void MudouPlaca(string evento, string id)
    {
        if (evento == "padrao") padraoMudou = true;
        vigia.Change(0, 500);
        Aviso?.Invoke("audio", new JsonObject { ["evento"] = evento, ["placa"] = id, ["texto"] = evento switch
        {
            "ligada" => "uma placa de áudio foi ligada",
            "desligada" => "uma placa de áudio foi desligada",
            _ => "a placa de áudio padrão do Windows mudou",
        } });
    }

    // A cada meio segundo (e logo depois de uma queda): abandona a abertura que não responde, passa para a reserva
    // a saída cuja placa falhou, reabre a placa que caiu, segue a troca da placa padrão e encerra a carga vencida.
    private void Vigiar()
    {
        lock (lk)
        {
            if (parar) return;
            long agora = Environment.TickCount64;
            bool religar = false;
            if (padraoMudou)
            {
                padraoMudou = false;
                foreach (var ch in fluxos.Keys.Where(k => k.StartsWith('|')).ToList()) { fluxos[ch].Dispose(); fluxos.Remove(ch); religar = true; }
            }
            foreach (var (ch, f) in fluxos.ToList())
            {
                if (f is not FluxoPlaca p) continue;
                if (p.Estado == "abrindo" && agora - p.DesdeMs > p.PrazoMs) p.Abandonar("semResposta", "a placa não respondeu ao abrir");
                if (p.Estado != "erro") continue;
                var saidas = Mix.Cfg.Saidas.Where(s => chaveDe.GetValueOrDefault(s.Id) == ch).ToList();
                bool reserva = false;
                foreach (var s in saidas)
                    if (s.Reserva != "" && naReserva.Add(s.Id))
                    {
                        reserva = true;
                        Log.E($"áudio: saída {s.Id}: placa {p.Nome} falhou ({p.Erro}); vai para a reserva");
                        Aviso?.Invoke("audio", new JsonObject { ["evento"] = "reserva", ["saida"] = s.Id, ["placa"] = p.DispId, ["codigo"] = p.Codigo,
                            ["texto"] = $"saída {s.Nome}: a placa {p.Nome} falhou ({p.Erro}); tocando na reserva" });
                    }
                if (reserva) { religar = true; continue; }
                if (saidas.Count == 0 || agora - p.DesdeMs < EntreTentativasMs) continue;
                // Avisa a primeira falha de uma série: a queda depois de tocar ou a primeira abertura que não deu.
                bool tocou = p.Taxa > 0;
                if (tocou || p.Tentativa == 0) Aviso?.Invoke("audio", new JsonObject { ["evento"] = "caiu", ["placa"] = p.DispId, ["codigo"] = p.Codigo,
                    ["texto"] = $"a placa {p.Nome} falhou ({p.Erro}); reabrindo" });
                var n = Abrir(saidas[0], tocou ? 0 : p.Tentativa + 1);
                n.Leitores = [.. saidas.Select(s => leitores[s.Id])];
                fluxos[ch] = n;
                p.Dispose();
            }
            if (religar) Religar();
            Lead();
        }
        lock (lkFontes)
            if (cargasAte != 0 && Stopwatch.GetTimestamp() >= cargasAte) { cargasAte = 0; cargas = []; Republicar(); }
    }

    /// <summary>audioPlacas: as placas de saída ligadas, cada uma provada (a que já toca aqui não é provada de novo).</summary>
    private JsonObject Placas(JsonElement d)
    {
        var w = AbridorWasapi.Instancia;
        var lista = w.Listar();
        string padrao = w.Padrao(), modo = Db.S(d, "modo", "compartilhado");
        int buf = Math.Clamp((int)Db.N(d, "bufferMs", 20), 3, 200);
        var emUso = new Dictionary<string, Fluxo>();
        lock (lk) foreach (var f in fluxos.Values) if (f is FluxoPlaca && f.Estado == "ok") emUso[f.DispId] = f;
        var provas = lista.Select(p => (p.id, p.nome, prova: emUso.ContainsKey(p.id) ? null : new FluxoPlaca(Mix, p.id, modo, buf, w, prova: true))).ToList();
        long ate = Environment.TickCount64 + 3000;
        var arr = new JsonArray();
        foreach (var (id, nome, p) in provas)
        {
            var j = new JsonObject { ["id"] = id, ["nome"] = nome, ["padrao"] = id == padrao };
            if (p == null) { j["estado"] = "emUso"; j["formato"] = emUso[id].FormatoNome; }
            else
            {
                if (!p.Esperar((int)Math.Max(0, ate - Environment.TickCount64))) p.Abandonar("semResposta", "a placa não respondeu à prova");
                j["estado"] = p.Respondeu ? "ok" : "erro";
                j["codigo"] = p.Codigo;
                j["erro"] = p.Erro;
                p.Dispose();
            }
            arr.Add(j);
        }
        return new JsonObject { ["ok"] = true, ["padrao"] = padrao, ["modo"] = modo, ["placas"] = arr };
    }

    public void Dispose()
    {
        parar = true;
        vigia.Dispose();
        th.Join(1000);
        lock (lk)
        {
            foreach (var f in fluxos.Values) f.Dispose();
            fluxos.Clear();
        }
        if (avisos != null) try { AbridorWasapi.Instancia.Desregistrar(avisos); } catch { }
    }
}
