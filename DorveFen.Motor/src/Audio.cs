/*
 * Streams a decoded audio track into a 48 kHz stereo ring buffer, and defines the JSON-backed
 * settings for mixer inputs, ducking and output cards. AudioTrilha runs a background thread that
 * seeks and reads an IDecodAudio, downmixes and resamples the audio, and writes it into the ring
 * under lk. Ler, called by the consumer, copies or interpolates out of a snapshot of that ring and
 * publishes its read position, so the thread knows how far ahead to decode. Plano and Reiniciar
 * post seek requests and bump a generation counter, so blocks decoded for an old plan are dropped.
 * The three Cfg classes parse a JsonElement with clamped defaults in De and write the same keys
 * back in Json.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

namespace DorveFen.Motor;

/// <summary>
/// Ring positions kIni, kFim and pedidoK are absolute 48 kHz sample indices counted from the start
/// of the plan; only their low 17 bits pick the slot, so the ring spans about 2.7 s.
/// </summary>
public sealed class AudioTrilha : IAmostras, IDisposable {
    const int Tam = 1 << 17, Mascara = Tam - 1;
    readonly float[] al = new float[Tam], ar = new float[Tam];
    /// <summary>
    /// kFimPlano stays long.MaxValue for looping or unbounded plans; Ler treats a missing sample at
    /// or past it as the end of the track rather than a gap.
    /// </summary>
    long kIni, kFim, kFimPlano = long.MaxValue; // anel e extensao do plano
    /// <summary>
    /// Each new request bumps geracao; geracaoFeita is the value the thread last acted on, and a
    /// block finished while the two differ is discarded.
    /// </summary>
    volatile int geracao; int geracaoFeita = -1;
    volatile bool pedido = true;
    long pedidoK;
    /// <summary>
    /// lido is the reader's latest end position, written by Ler and used by the thread to measure
    /// how much is buffered ahead; entradaS is the plan's start offset in the source, in seconds.
    /// </summary>
    double lido, entradaS;
    /// <summary>
    /// lenS is the length the thread uses and can be replaced by the source length learned at end
    /// of stream; lenPlano keeps what Plano was given, so repeated identical calls are ignored.
    /// </summary>
    double lenS = double.PositiveInfinity, lenPlano = double.PositiveInfinity; bool loop = true;
    public volatile bool NoAr;
    readonly Func<IDecodAudio> criar;
    readonly AutoResetEvent acorda = new(false);
    IDecodAudio? dec;
    readonly Thread th;
    volatile bool parar;
    public long Buscas, Faltas, Decodificados;
    public string Erro = "", Fonte = "";
    readonly object lk = new();

    public AudioTrilha(Func<IDecodAudio> criar, string id) {
        this.criar = criar; th = new Thread(Rodar) { IsBackground = true, Name = "áudio " + id, Priority = ThreadPriority.AboveNormal };
        th.Start();
    }

    /// <summary>
    /// A non-positive len means an unbounded plan. An identical call returns without doing
    /// anything, so calling this on every tick causes no seeks; a real change requests a seek at
    /// the current read position, and playback continues from the same point in the new plan.
    /// </summary>
    public void Plano(double entrada, double len, bool repetir) {
        lock (lk) {
            double lenN = len > 0 ? len : double.PositiveInfinity;
            if (entrada == entradaS && lenN == lenPlano && repetir == loop) return;
            entradaS = entrada; lenS = lenPlano = lenN; loop = repetir;
            pedidoK = Math.Max(0, (long)lido); pedido = true; geracao++;
        }
        acorda.Set();
    }
    public void Reiniciar() {
        lock (lk) {
            // Rewinds to sample 0; if the ring still starts at 0 and holds data, only the read
            // position is reset and no seek is made.
            if (kIni <= 0 && kFim > 0) { lido = 0; return; } // o que ja esta no anel cobre o pedido
            pedidoK = 0; pedido = true; geracao++; lido = 0;
        }
        acorda.Set();
    }
    /// <summary>
    /// Fills n frames starting at plan position k, advancing passo samples per frame, and returns
    /// how many came from the ring; the rest are zeroed. The ring bounds are snapshotted once, so
    /// the copy runs outside the lock while the thread keeps writing.
    /// </summary>
    public int Ler(double k, double passo, int n, float[] l, float[] r) {
        long a, b; lock (lk) { a = kIni; b = kFim; }
        int bons = 0, longe = 0;
        if (passo == 1.0) {
            long k0 = (long)Math.Floor(k);
            for (int i = 0; i < n; i++) {
                long m = k0 + i;
                if (m >= a && m < b) { int idx = (int)(m & Mascara); l[i] = al[idx]; r[i] = ar[idx]; bons++; }
                else { l[i] = r[i] = 0; if (m >= 0 && m < kFimPlano) longe = 1; }
            }
        } else for (int i = 0; i < n; i++) {
            double kk = k + i * passo; long k0 = (long)Math.Floor(kk); float t = (float)(kk - k0);
            // Hermite needs samples k0-1 through k0+2, so a frame within one sample of either ring
            // edge counts as missing.
            if (k0 - 1 >= a && k0 + 2 < b) {
                int b0 = (int)((k0 - 1) & Mascara), c0 = (int)(k0 & Mascara), d0 = (int)((k0 + 1) & Mascara), e0 = (int)((k0 + 2) & Mascara);
                l[i] = Hermite(al[b0], al[c0], al[d0], al[e0], t);
                r[i] = Hermite(ar[b0], ar[c0], ar[d0], ar[e0], t);
                bons++;
            } else { l[i] = r[i] = 0; if (k0 >= 0 && k0 < kFimPlano) longe = 1; }
        }
        double fim = k + n * passo;
        lido = fim; // a thread usa este valor e nunca pode ficar para tras do leitor
        if (longe != 0) {
            Faltas++;
            long k0 = (long)Math.Max(0, Math.Floor(k)); // perto do anel nao move o pedido: a thread ja esta saltando
            // A seek is posted only when k is before the ring or more than 12000 samples (0.25 s)
            // past its end, and a pending request within 12000 samples of k is kept. So a reader
            // that keeps missing does not restart the seek on each call: ring [100000, 150000) and
            // k = 200000 post pedidoK = 200000.
            if (k0 < a || k0 > b + 12000) lock (lk) { if (!pedido || Math.Abs(pedidoK - k0) > 12000) { pedidoK = k0; pedido = true; } }
            acorda.Set();
        } else if (b - fim < 48000) acorda.Set();
        return bons;
    }
    /// <summary>
    /// Four-point cubic in Catmull-Rom form between y1 and y2: t = 0 returns y1 and t = 1 returns
    /// y2, with y0 and y3 shaping the slope.
    /// </summary>
    static float Hermite(float y0, float y1, float y2, float y3, float t) {
        float a = 0.5f * (y2 - y0), b = y0 - 2.5f * y1 + 2f * y2 - 0.5f * y3, c = 0.5f * (y3 - y0) + 1.5f * (y1 - y2);
        return ((c * t + b) * t + a) * t + y1;
    }

    /// <summary>
    /// g is the position inside the plan in 48 kHz samples; rem means a looping plan outlasted its
    /// source, so silence is written instead of decoded audio.
    /// </summary>
    void Rodar() {
        float[] bruto = new float[32768], pE = new float[8192], pD = new float[8192], aE = new float[4096], aD = new float[4096];
        Reamostrador? rs = null;
        long g = 0; bool rem = false;
        while (!parar) {
            try {
                if (dec == null) {
                    // If the decoder cannot be created, the thread ends for good with the message
                    // left in Erro.
                    try { dec = criar(); Fonte = dec.GetType().Name + $" {dec.Canais} canais {dec.Taxa} Hz"; }
                    catch (Exception e) { Erro = e.Message; Log.E("áudio: trilha: " + e.Message); break; }
                    rs = dec.Taxa != 48000 ? new Reamostrador((double)dec.Taxa, 48000) : null;
                }
                bool pd; long pk; double ent, len; bool rep; int ger;
                // The request is consumed and the plan is copied in one locked step, so a later
                // Plano call sets pedido again and is not lost.
                lock (lk) { pd = pedido; pk = pedidoK; pedido = false; ent = entradaS; len = lenS; rep = loop; ger = geracao; }
                long plano = double.IsInfinity(len) ? long.MaxValue : Math.Max(1L, (long)Math.Round(len * 48000.0));
                if (pd) {
                    // A looping plan folds the absolute position into one pass. With a plan of
                    // 480000 samples (10 s) and pk 1000000, alvo is 40000, so the decoder seeks
                    // 0.833 s after the entry point while the ring keeps counting from 1000000.
                    long alvo = rep && plano != long.MaxValue ? pk % plano : pk;
                    if (!rep && plano != long.MaxValue && pk >= plano) { // fora da trilha não decodifica
                        // The ring is left empty at pk with its end at the plan end, so Ler sees
                        // the read as past the track and stops requesting.
                        lock (lk) { kIni = kFim = pk; kFimPlano = plano; }
                        geracaoFeita = ger; acorda.WaitOne(50); continue;
                    }
                    dec.Buscar(ent + alvo / 48000.0); rs?.Zerar(); Buscas++; rem = false; g = alvo;
                    // For a bounded single pass, the plan end in ring terms is pk plus what
                    // remains of the plan after alvo.
                    lock (lk) { kIni = kFim = pk; kFimPlano = rep || plano == long.MaxValue ? long.MaxValue : pk + (plano - alvo); }
                    geracaoFeita = ger;
                }
                // The buffer-ahead target is 1.5 s while NoAr is set and 0.5 s otherwise; the
                // thread sleeps once it is reached or the plan end has been written.
                double alvoKf = (NoAr ? 1.5 : 0.5) * 48000; long kf;
                lock (lk) kf = kFim;
                if (kf - Math.Max(lido, 0) >= alvoKf || kf >= kFimPlano) { acorda.WaitOne(NoAr ? 20 : 100); continue; }
                int m; Span<float> se, sd;
                if (rem) {
                    // Silence is written in blocks of up to 4096 samples until g reaches the plan
                    // length.
                    m = (int)Math.Min(4096, plano - g);
                    aE.AsSpan(0, m).Clear(); aD.AsSpan(0, m).Clear();
                    se = aE.AsSpan(0, m); sd = aD.AsSpan(0, m);
                } else {
                    // k0 is the decoder's timestamp for this block, in seconds.
                    int frames = dec.Ler(bruto, out double k0);
                    if (frames <= 0) {
                        if (rep && plano != long.MaxValue && g < plano) { rem = true; continue; }
                        // When a bounded loop runs out of source, silence pads it to the plan
                        // length. An unbounded loop takes the decoded length g (at least 1) as its
                        // loop length, and the empty block below triggers the jump back. A single
                        // pass ends where the ring ends.
                        if (rep && plano == long.MaxValue) { lock (lk) lenS = Math.Max(1L, g) / 48000.0; plano = Math.Max(1L, g); }
                        else { lock (lk) kFimPlano = kFim; continue; }
                        frames = 0;
                    }
                    // kA is where, in source seconds, this block should start. A block more than 2
                    // ms early has leading frames dropped: at 44100 Hz, kA 5.000 and k0 4.980 drop
                    // 882 frames. A block more than 2 ms late is preceded by up to 4032 zeros: 10
                    // ms late gives 480.
                    double kA = ent + g / 48000.0; int cortar = 0, h0 = 0;
                    if (frames > 0 && k0 < kA - 0.002) cortar = (int)Math.Clamp(Math.Round((kA - k0) * dec.Taxa), 0, frames);
                    else if (frames > 0 && k0 > kA + 0.002) h0 = (int)Math.Min(4032, Math.Round((k0 - kA) * 48000));
                    int n = frames - cortar, ch = dec.Canais;
                    // Downmix to stereo: mono is duplicated; six or more channels fold channels 2,
                    // 4 and 5 into the sides at 0.7071 (-3 dB); anything else keeps the first two
                    // channels.
                    for (int i = 0; i < n; i++) {
                        int b = (i + cortar) * ch;
                        if (ch == 1) { aE[i] = aD[i] = bruto[b]; }
                        else if (ch >= 6) { float cn = 0.7071f * bruto[b + 2]; aE[i] = bruto[b] + cn + 0.7071f * bruto[b + 4]; aD[i] = bruto[b + 1] + cn + 0.7071f * bruto[b + 5]; }
                        else { aE[i] = bruto[b]; aD[i] = bruto[b + 1]; }
                    }
                    m = n;
                    // The resampled or copied block is written after h0 leading slots, and those
                    // slots are then cleared to silence.
                    if (rs != null && n > 0) m = rs.Processar(aE.AsSpan(0, n), aD.AsSpan(0, n), pE.AsSpan(h0), pD.AsSpan(h0));
                    else if (n > 0) { aE.AsSpan(0, n).CopyTo(pE.AsSpan(h0)); aD.AsSpan(0, n).CopyTo(pD.AsSpan(h0)); }
                    if (h0 > 0) { pE.AsSpan(0, h0).Clear(); pD.AsSpan(0, h0).Clear(); }
                    m += h0;
                    se = pE.AsSpan(0, m); sd = pD.AsSpan(0, m);
                    // An empty block after the end of the source moves g to the plan end, so the
                    // loop restarts below.
                    if (frames == 0 && m == 0) g = plano;
                }
                // Never writes past the plan length.
                int fazer = (int)Math.Max(0, Math.Min(m, plano - g));
                // The continue inside the lock releases it and restarts the loop, where the new
                // request is picked up.
                lock (lk) {
                    if (geracao != geracaoFeita) continue; // o plano mudou: descarta o que acabou de decodificar
                    for (int i = 0; i < fazer; i++) { int idx = (int)((kFim + i) & Mascara); al[idx] = se[i]; ar[idx] = sd[i]; }
                    kFim += fazer;
                    // kIni trails kFim by at most Tam - 24000, which leaves 24000 slots (0.5 s)
                    // between the newest sample and the oldest one Ler may read, so a bounds
                    // snapshot stays valid while writing continues.
                    if (kFim - kIni > Tam - 24000) { kIni = kFim - (Tam - 24000); }
                }
                g += fazer; Decodificados += fazer;
                if (g >= plano) {
                    // A loop seeks back to the entry point and resets g to 0 while the ring index
                    // keeps rising, so the wrap is seamless for Ler.
                    if (rep) { dec.Buscar(ent); rs?.Zerar(); g = 0; rem = false; Buscas++; }
                    else lock (lk) { kFimPlano = kFim; } // planos curtos: o plano acabou, a extensao some
                }
            } catch (Exception e) {
                // Any other error is recorded, and the loop retries after 200 ms.
                Erro = e.Message; Log.E("áudio: trilha: " + e.Message); Thread.Sleep(200);
            }
        }
    }
    /// Estado da trilha em JSON.
    public JsonObject Json() => new() {
        ["fonte"] = Fonte, ["erro"] = Erro, ["buscas"] = Buscas, ["faltas"] = Faltas, ["decodificados"] = Decodificados,
        ["noAnelS"] = Math.Round((kFim - kIni) / 48000.0, 2),
    };
    /// <summary>
    /// Signals the thread to stop, waits up to a second for it, then disposes the decoder.
    /// </summary>
    public void Dispose() {
        parar = true; acorda.Set();
        try { th.Join(1000); } catch { }
        try { dec?.Dispose(); } catch { }
        dec = null;
    }
}

/// Uma entrada da matriz: ganho, mudo, PFL, envios e cadeia de DSP.
public sealed class CanalCfg {
    public double FaderDb; public bool Mudo, Pfl;
    public DspCfg Dsp = new();
    /// Como a entrada segue o bloco (acompanha, corte ou fade) e a duração do fade.
    public string Auto = "acompanha"; public double FadeS = 1.0;
    /// Destinos escolhidos por entrada; ausente mantém como nasceu.
    public Dictionary<string, bool>? Envios;
    /// <summary>
    /// Missing keys take defaults; auto accepts only corte or fade, and anything else becomes
    /// acompanha.
    /// </summary>
    public static CanalCfg De(JsonElement e) {
        var c = new CanalCfg {
            FaderDb = Math.Clamp(Db.N(e, "faderDb", 0), -120, 12),
            Mudo = Db.B(e, "mudo", false), Pfl = Db.B(e, "pfl", false), Dsp = DspCfg.De(Db.O(e, "dsp")),
            Auto = Db.S(e, "auto", "") is "corte" or "fade" ? Db.S(e, "auto", "acompanha") : "acompanha",
            FadeS = Math.Clamp(Db.N(e, "fadeS", 1), 0, 30),
        };
        if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty("envios", out var ev) && ev.ValueKind == JsonValueKind.Object) {
            c.Envios = new Dictionary<string, bool>();
            // Any value other than JSON true counts as false.
            foreach (var p in ev.EnumerateObject()) c.Envios[p.Name] = p.Value.ValueKind == JsonValueKind.True;
        }
        return c;
    }
    /// Destino conhecido envia por padrão; só um `false` explícito retira.
    public bool Envia(string saida) => Envios == null || !Envios.TryGetValue(saida, out bool v) || v;
    /// <summary>
    /// envios is written only when present, so an absent key round-trips as absent.
    /// </summary>
    public JsonObject Json() {
        var o = new JsonObject { ["faderDb"] = FaderDb, ["mudo"] = Mudo, ["pfl"] = Pfl, ["dsp"] = Dsp.Json(), ["auto"] = Auto, ["fadeS"] = FadeS };
        if (Envios != null) { var ev = new JsonObject(); foreach (var kv in Envios) ev[kv.Key] = kv.Value; o["envios"] = ev; }
        return o;
    }
}

/// Ducking: o gatilho abaixa o alvo enquanto soa.
public sealed class DuckCfg {
    public string Gatilho = "*", Alvo = "";
    public string Modo = "nivel";
    public double QuantoDb = -12, AtaqueMs = 80, RetornoMs = 600, LimiarDb = -40, SegurarMs = 300;
    public bool On = true;
    float limiarLin = -1f;
    /// <summary>
    /// The linear threshold is computed from LimiarDb on first read and then cached.
    /// </summary>
    public float LimiarLin => limiarLin < 0 ? (limiarLin = Db.Lin(LimiarDb)) : limiarLin;
    /// <summary>
    /// Modo is only noAr or nivel; numbers are clamped, for example quantoDb to -80..0 dB.
    /// </summary>
    public static DuckCfg De(JsonElement e) => new() {
        Gatilho = Db.S(e, "gatilho", "*"), Alvo = Db.S(e, "alvo", ""), Modo = Db.S(e, "modo", "nivel") == "noAr" ? "noAr" : "nivel",
        QuantoDb = Math.Clamp(Db.N(e, "quantoDb", -12), -80, 0),
        AtaqueMs = Math.Clamp(Db.N(e, "ataqueMs", 80), 1, 5000), RetornoMs = Math.Clamp(Db.N(e, "retornoMs", 600), 5, 20000),
        LimiarDb = Math.Clamp(Db.N(e, "limiarDb", -40), -90, 0), SegurarMs = Math.Clamp(Db.N(e, "segurarMs", 300), 0, 10000),
        On = Db.B(e, "on", true),
    };
    public JsonObject Json() => new() {
        ["gatilho"] = Gatilho, ["alvo"] = Alvo, ["modo"] = Modo, ["quantoDb"] = QuantoDb, ["ataqueMs"] = AtaqueMs,
        ["retornoMs"] = RetornoMs, ["limiarDb"] = LimiarDb, ["segurarMs"] = SegurarMs, ["on"] = On,
    };
}

/// Uma placa de saída: onde vai (dispositivo), como (modo/canais/buffer) e o que leva (a matriz desta saída).
public sealed class SaidaCfg {
    public string Id = "pa", Nome = "Principal (PA)";
    public string Fonte = "programa"; // programa | pfl
    public string Dispositivo = ""; // id do Core Audio ("" = padrão do sistema)
    public string Modo = "compartilhado"; // compartilhado | exclusivo
    public string Canais = "estereo"; // mono | estereo | livre (o mapa decide)
    public int Inicio = 1; // mono: o canal da placa que recebe
    public int[] MapaL = [1], MapaR = [2]; // canais da placa que recebem cada lado
    public double AtrasoMs, VolumeDb; public bool Mudo;
    public bool On = true; public bool LimOn = true; public double TetoDb = -1;
    public string Reserva = "";
    public int BufferMs = 20;
    public List<string> Liberados = [];
    public string Destino = "padrao"; // padrao | nenhum
    public DspCfg Dsp = new();
    /// <summary>
    /// i is the output's index and sets the default id and name, s1 and Saída 1 for the first.
    /// </summary>
    public static SaidaCfg De(JsonElement e, int i) {
        var s = new SaidaCfg {
            Id = Db.S(e, "id", $"s{i + 1}"), Nome = Db.S(e, "nome", $"Saída {i + 1}"),
            Fonte = Db.S(e, "fonte", "programa") == "pfl" ? "pfl" : "programa",
            Dispositivo = Db.S(e, "dispositivo", ""), Modo = Db.S(e, "modo", "compartilhado") == "exclusivo" ? "exclusivo" : "compartilhado",
        };
        string c = Db.S(e, "canais", "estereo"); s.Canais = c is "mono" or "livre" ? c : "estereo";
        s.Inicio = Math.Clamp((int)Db.N(e, "inicio", 1), 1, 64);
        // By default the left side goes to the Inicio channel and the right side to the next one.
        s.MapaL = Mapa(e, "mapaL", [s.Inicio]); s.MapaR = Mapa(e, "mapaR", [s.Inicio + 1]);
        s.AtrasoMs = Math.Clamp(Db.N(e, "atrasoMs", 0), 0, 2000); s.VolumeDb = Math.Clamp(Db.N(e, "volumeDb", 0), -120, 12);
        s.Mudo = Db.B(e, "mudo", false); s.On = Db.B(e, "on", true);
        // The limiter settings come from a nested limitador object.
        var lim = Db.O(e, "limitador"); s.LimOn = Db.B(lim, "on", true); s.TetoDb = Math.Clamp(Db.N(lim, "tetoDb", -1), -30, 0);
        s.Reserva = Db.S(e, "reserva", ""); s.BufferMs = Math.Clamp((int)Db.N(e, "bufferMs", 20), 3, 200);
        // Keeps up to 64 non-blank strings, trimmed.
        if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty("liberados", out var lb) && lb.ValueKind == JsonValueKind.Array)
            foreach (var v in lb.EnumerateArray())
                if (v.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(v.GetString()) && s.Liberados.Count < 64) s.Liberados.Add(v.GetString()!.Trim());
        s.Destino = Db.S(e, "destino", "padrao") == "nenhum" ? "nenhum" : "padrao";
        s.Dsp = DspCfg.De(Db.O(e, "dsp"));
        return s;
    }
    /// <summary>
    /// Returns p only when the key is absent or not an array. Otherwise it keeps numbers from 1 to
    /// 64 in order without duplicates, so an array holding none of them yields an empty map.
    /// </summary>
    static int[] Mapa(JsonElement e, string k, int[] p) {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(k, out var v) || v.ValueKind != JsonValueKind.Array) return p;
        var l = new List<int>();
        foreach (var x in v.EnumerateArray()) if (x.ValueKind == JsonValueKind.Number) { int n = x.GetInt32(); if (n is >= 1 and <= 64 && !l.Contains(n)) l.Add(n); }
        return [.. l];
    }
    public JsonObject Json() => new() {
        ["id"] = Id, ["nome"] = Nome, ["fonte"] = Fonte, ["dispositivo"] = Dispositivo, ["modo"] = Modo, ["canais"] = Canais, ["inicio"] = Inicio,
        ["mapaL"] = new JsonArray(MapaL.Select(x => (JsonNode)x).ToArray()), ["mapaR"] = new JsonArray(MapaR.Select(x => (JsonNode)x).ToArray()),
        ["atrasoMs"] = AtrasoMs, ["volumeDb"] = VolumeDb, ["mudo"] = Mudo, ["on"] = On,
        ["limitador"] = new JsonObject { ["on"] = LimOn, ["tetoDb"] = TetoDb }, ["reserva"] = Reserva, ["bufferMs"] = BufferMs,
        ["liberados"] = new JsonArray(Liberados.Select(x => (JsonNode)x).ToArray()),
        ["destino"] = Destino, ["dsp"] = Dsp.Json(),
    };
    /// O que identifica a placa: dispositivo, modo, buffer e se esta ligada.
    public string ChavePlaca() => Dispositivo + "|" + Modo + "|" + BufferMs + "|" + On;
}
