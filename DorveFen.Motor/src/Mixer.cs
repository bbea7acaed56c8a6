/*
 * Mixes one 240-sample block per call to Processar. It reads the current sources, ramps each one's
 * gain into its channel buffer, or for previews straight into the PFL sum, and runs each channel
 * through gate, a shared biquad bank, compressor, fader and ducking before summing into program.
 * It then builds each output from PFL or program, applies its DSP, volume, test tone and limiter,
 * and writes the result into a ring indexed by absolute sample number. Configuration and sources
 * arrive by swapping whole volatile references (Configurar, Publicar), which Processar reads once
 * per block, and Montar rebuilds outputs only when that reference changes. Gains carry over
 * between blocks, with -1 meaning "no previous value", so every change becomes a linear ramp
 * across one block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using System.Threading;

namespace DorveFen.Motor;

/// <summary>Mixer de áudio: fontes → canais (gate, filtros, comp, fader, ducking) → programa/PFL → saídas.</summary>
public sealed class Mixer
{
    /// <summary>
    /// One block is 240 / 48000 = 5 ms. Anel (2^18) and RtaAnel (2^13) are powers of two, so `&amp;
    /// (size - 1)` works as a modulo on the absolute sample counter; the output ring holds 262144 /
    /// 48000 ≈ 5.46 s.
    /// </summary>
    public const int Taxa = 48000, Bloco = 240, Anel = 262144, Mascara = Anel - 1, RtaAnel = 8192;
    public readonly long Freq = Stopwatch.Frequency;
    /// <summary>
    /// Stopwatch timestamp of sample 0; the start of block N in ticks is Qpc0 + N·Freq/Taxa.
    /// </summary>
    public long Qpc0 = Stopwatch.GetTimestamp();

    /// <summary>
    /// Replaced whole, never mutated, so one read in Processar gives a consistent snapshot for the
    /// block.
    /// </summary>
    private volatile MixCfg cfg = MixCfg.Inicial();
    private volatile FonteMix[] fontes = Array.Empty<FonteMix>();
    public readonly Dictionary<string, Canal> Canais = new();
    public readonly Dictionary<string, Saida> Saidas = new();
    /// <summary>
    /// Snapshot array republished by Montar so readers iterate it without touching the Saidas
    /// dictionary.
    /// </summary>
    public Saida[] SaidasLista = Array.Empty<Saida>();
    public volatile Canal[] CanaisLista = Array.Empty<Canal>();
    /// <summary>
    /// prevL/prevR collect preview sources for the PFL bus; tl/tr are scratch for reading one
    /// source at a time.
    /// </summary>
    private readonly float[] prevL = new float[Bloco], prevR = new float[Bloco];
    private readonly float[] tl = new float[Bloco], tr = new float[Bloco];
    private readonly float[] pflL = new float[Bloco], pflR = new float[Bloco];
    private readonly float[] progL = new float[Bloco], progR = new float[Bloco];
    /// <summary>
    /// ultimas carries sources from the previous block that are still published or still have gain
    /// to ramp down; agora0 is this block's working list.
    /// </summary>
    private readonly List<FonteMix> ultimas = [], agora0 = [];
    private readonly List<Canal> ativos = [];
    private readonly BancoBiquad banco = new();
    /// <summary>
    /// -1 means no previous master gain, so the first block starts at the target instead of ramping
    /// from zero.
    /// </summary>
    private float gMaster = -1;
    public readonly MedidorAudio MasterMed = new();
    public readonly float[] RtaBuf = new float[RtaAnel];
    public string RtaDe = "";
    public volatile bool SegurancaOn;
    public long RtaN, Blocos;
    public double MsSoma, MsMax, MsUltimo;
    public long NProx;
    public volatile string? VistaPedida;
    private static readonly CanalCfg semCfg = new();

    public MixCfg Cfg => cfg;
    public void Configurar(MixCfg c) => cfg = c;
    public void Publicar(FonteMix[] f) => fontes = f;
    public FonteMix[] Fontes => fontes;
    public string Vista => VistaPedida ?? cfg.Vista;

    public MixCfg? CfgFeita { get; private set; }

    /// <summary>
    /// Linear search over the snapshot; null when no output has that id.
    /// </summary>
    public Saida? SaidaDe(string id)
    {
        foreach (var s in SaidasLista)
            if (s.Cfg.Id == id) return s;
        return null;
    }

    private void Montar(MixCfg c)
    {
        // Same reference means nothing changed, so the rebuild costs nothing on ordinary blocks.
        if (ReferenceEquals(c, CfgFeita)) return;
        CfgFeita = c;
        var novas = new List<Saida>();
        foreach (var sc in c.Saidas)
        {
            // Existing outputs are reused by id, which keeps their ring, meters and DSP state
            // across reconfigurations.
            if (!Saidas.TryGetValue(sc.Id, out var s)) Saidas[sc.Id] = s = new Saida();
            s.Cfg = sc;
            s.Dsp.Configurar(sc.Dsp, Taxa);
            s.Lim.Definir(sc.LimOn, sc.TetoDb, Taxa);
            novas.Add(s);
        }
        // ToList materialises the ids first because removing from the dictionary while enumerating
        // Keys would throw.
        foreach (var id in Saidas.Keys.Where(k => c.Saidas.All(s => s.Id != k)).ToList()) Saidas.Remove(id);
        // O snapshot de SAÍDAS publica ANTES da cadeia dos canais.
        SaidasLista = [.. novas];
        // Every existing channel is reconfigured; a channel missing from the config gets a default
        // DspCfg.
        foreach (var ch in Canais.Values)
            ch.Dsp.Configurar(c.Canais.TryGetValue(ch.Id, out var cc) ? cc.Dsp : new DspCfg(), Taxa);
    }

    private Canal Pegar(string id, MixCfg c)
    {
        // Channels are created lazily, on the first source that reaches them with nonzero gain,
        // and CanaisLista is republished so readers see the new channel.
        if (!Canais.TryGetValue(id, out var ch))
        {
            Canais[id] = ch = new Canal { Id = id };
            CanaisLista = [.. Canais.Values];
            ch.Dsp.Configurar(c.Canais.TryGetValue(id, out var cc) ? cc.Dsp : new(), Taxa);
        }
        return ch;
    }

    /// <summary>Máscara da fonte no instante <paramref name="t"/> × fase (fixa pela curva) × ganho — 0 fora do ar.</summary>
    private double Envelope(FonteMix s, CanalCfg cc, double t)
    {
        if (!s.NoAr) return 0;
        double m = 1;
        if (s.Papel != 0)
        {
            // A RAMPA É DO CANAL: cada canal diz como deixa o ar (Auto/FadeS).
            double fade = cc.Auto == "fade" ? cc.FadeS :       // fade: sempre a rampa do canal
                          cc.Auto == "corte" ? 0 :             // corte: degrau (fade 0)
                          s.FusS;                              // automático: o da própria fonte
            // t and FusIni are in Stopwatch ticks, so dividing by Freq gives seconds. Example:
            // fade 2 s and t 1 s after FusIni gives f = 0.5, and both sin and cos of π/4 are
            // 0.707, whose squares sum to 1.
            double f = fade <= 0 ? (t >= s.FusIni ? 1 : 0) : Math.Clamp((t - s.FusIni) / Freq / fade, 0, 1);   // trava em 1.
            m = s.Papel == 1 ? Math.Sin(f * Math.PI / 2) : Math.Cos(f * Math.PI / 2);                          // potência constante.
        }
        return m * s.Ganho;
    }

    /// <summary>
    /// Must run once per block; it advances NProx by Bloco. t1 and t2 are the block's start and end
    /// in ticks. Example with a 10 MHz Stopwatch: N = 480 gives t1 = Qpc0 + 100000 ticks (10 ms).
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public void Processar()
    {
        var t0 = Stopwatch.GetTimestamp();
        var c = cfg;
        Montar(c);
        long N = NProx;
        double t1 = Qpc0 + N * (double)Freq / Taxa;
        double t2 = Qpc0 + (N + Bloco) * (double)Freq / Taxa;
        // Absolute milliseconds including Qpc0; meters and the ducking hold share this clock.
        long ms = (long)(t1 * 1000 / Freq);
        var fs = fontes;
        string vista = VistaPedida ?? c.Vista;
        foreach (var ch in Canais.Values) { ch.Tocou = ch.NoAr = false; }
        agora0.Clear();
        // Marking published sources lets a dropped source from ultimas be added once for a final
        // ramp down, without duplicating one that is still published; the flags are cleared again
        // right after.
        foreach (var s in fs) { agora0.Add(s); s.Visto = true; }
        foreach (var s in ultimas) if (!s.Visto && s.GAnt > 0) agora0.Add(s);    // acabada: baixa a partir do seu último ganho.
        foreach (var s in fs) s.Visto = false;
        Array.Clear(prevL); Array.Clear(prevR);
        bool algumPfl = false;
        foreach (var s in agora0)
        {
            // Skipped sources keep their GAnt unchanged.
            if (s.Audio == null || s.Canal == "") continue;
            var cc = c.Canais.TryGetValue(s.Canal, out var kc) ? kc : semCfg;
            bool daCfg = Array.IndexOf(fs, s) >= 0;   // ainda publicada; senão só baixa, sem envelope.
            if (s.Previa)
            {
                // Pré-escuta: vai direto à PFL, sem passar pelo canal, com rampa de ganho no bloco.
                float gNovo = daCfg && c.PflPrevia ? (float)(s.Ganho) : 0f;
                float gAnt = s.GAnt;
                if (gNovo > 0 || gAnt > 0)
                {
                    // Read position in source samples: elapsed seconds × Taxa × Vel. Example: 0.5
                    // s after T0Previa at Vel 1 gives k = 24000.
                    double k = (t1 - s.T0Previa) / Freq * Taxa * s.Vel;
                    Array.Clear(tl); Array.Clear(tr);
                    s.Audio.Ler(k, s.Vel, Bloco, tl, tr);
                    // The ramp reaches gNovo exactly on the last sample (gAnt + inc·240). From 0
                    // to 1, the first sample gets 1/240.
                    float inc = (gNovo - gAnt) / Bloco;
                    for (int i = 0; i < Bloco; i++)
                    {
                        float g = gAnt + inc * (i + 1);
                        prevL[i] += tl[i] * g; prevR[i] += tr[i] * g;
                    }
                    // 1e-4 is about −80 dB; only a preview above it switches the PFL bus over.
                    if (gNovo > 1e-4f) algumPfl = true;
                }
                s.GAnt = gNovo;
            }
            else
            {
                // The envelope is taken at the block's end so the ramp lands on that value.
                float gNovo = daCfg ? (float)Envelope(s, cc, t2) : 0;
                float gAnt = s.GAnt;
                if (gNovo > 0 || gAnt > 0)
                {
                    var ch = Pegar(s.Canal, c);
                    // Tocou ensures the channel buffer is cleared once per block, so several
                    // sources sum into it.
                    if (!ch.Tocou) { Array.Clear(ch.L); Array.Clear(ch.R); ch.Tocou = true; }
                    if (gNovo > 1e-4f) ch.NoAr = true;   // ducking e VU "no ar": pelo envelope.
                    // AtrasoMs makes k negative at first; TabelaAmostras and SinalTeste write
                    // zeros for negative positions.
                    double k = ((t1 - s.T0) / Freq - s.AtrasoMs / 1000.0) * Taxa * s.Vel;
                    Array.Clear(tl); Array.Clear(tr);
                    // Off air, tl/tr stay zero, so this source adds nothing while its gain is
                    // ramped toward 0.
                    if (s.NoAr) s.Audio.Ler(k, s.Vel, Bloco, tl, tr);   // fora do ar não lê o áudio, só baixa.
                    float incl = (gNovo - gAnt) / Bloco;
                    for (int i = 0; i < Bloco; i++)
                    {
                        float g = gAnt + incl * (i + 1);
                        ch.L[i] += tl[i] * g; ch.R[i] += tr[i] * g;
                    }
                }
                s.GAnt = gNovo;
            }
        }
        ultimas.Clear();
        // A dropped source is forgotten once its gain reaches 0.
        foreach (var x in agora0) if (x.GAnt > 0 || Array.IndexOf(fs, x) >= 0) ultimas.Add(x);
        var ss = SaidasLista;
        foreach (var s in ss) { Array.Clear(s.L); Array.Clear(s.R); }
        Array.Clear(pflL); Array.Clear(pflR); Array.Clear(progL); Array.Clear(progR);
        bool pfl = algumPfl;
        if (algumPfl) for (int i = 0; i < Bloco; i++) { pflL[i] += prevL[i]; pflR[i] += prevR[i]; }
        // ── [a) por canal] gate → filtros → comp → PFL → fader/duck → VU+rta → programa.
        ativos.Clear();
        foreach (var ch in Canais.Values)
        {
            // A channel with no source this block keeps running its DSP on silence for up to 100
            // blocks (500 ms) so gate, filter and compressor tails decay; after that its meter is
            // set to silence and it is skipped.
            if (!ch.Tocou)
            {
                if (ch.Cauda <= 0) { ch.Med.Silencio(); ch.NivelBloco = 0; continue; }
                // cauda de silêncio em BLOCOS antes de parar o DSP.
                Array.Clear(ch.L); Array.Clear(ch.R);
                ch.Cauda--;
            }
            else ch.Cauda = 100;
            ativos.Add(ch);
            // Gate runs per channel first because the biquad bank below filters all active
            // channels in one pass before the compressor.
            ch.Dsp.ProcessarGate(ch.L, ch.R, Bloco);
        }
        banco.Limpar();
        foreach (var ch in ativos) banco.Incluir(ch.Dsp.Ativos, ch.L, ch.R);
        banco.Processar(Bloco);
        foreach (var ch in ativos)
        {
            var cs = c.Canais.TryGetValue(ch.Id, out var k2) ? k2 : semCfg;
            ch.Dsp.ProcessarComp(ch.L, ch.R, Bloco);
            // The PFL tap is after the compressor and before fader and ducking.
            if (cs.Pfl) { pfl = true; for (int i = 0; i < Bloco; i++) { pflL[i] += ch.L[i]; pflR[i] += ch.R[i]; } }
            // dNovo works out to DuckAlvo. Ducking runs after this loop, so the target applied
            // here is the one computed in the previous block.
            float gNovo = cs.Mudo ? 0 : Db.Lin(cs.FaderDb), gAnt = ch.GFader < 0 ? gNovo : ch.GFader, dAnt = ch.Duck, dNovo = ch.Duck + (ch.DuckAlvo - ch.Duck);
            DorveFen.Motor.Rampa.Aplicar(ch.L, ch.R, 0, Bloco, gAnt * dAnt, gNovo * dNovo);
            float pk = 0;
            // The block peak feeds the threshold mode of Ducking.
            for (int i = 0; i < Bloco; i++) pk = Mx.Max(pk, Mx.Max(Mx.Abs(ch.L[i]), Mx.Abs(ch.R[i])));
            ch.GFader = gNovo; ch.Duck = dNovo; ch.NivelBloco = pk;
            ch.Med.Medir(ch.L, ch.R, Bloco, ms);
            // Programa: todos os canais; as saídas de programa recebem os canais que enviam para elas.
            for (int i = 0; i < Bloco; i++) { progL[i] += ch.L[i]; progR[i] += ch.R[i]; }
            // Program outputs receive only channels that send to them, and before master gain;
            // progL receives every active channel.
            foreach (var so in ss) if (so.Cfg.Fonte == "programa" && cs.Envia(so.Cfg.Id))
                { for (int i = 0; i < Bloco; i++) { so.L[i] += ch.L[i]; so.R[i] += ch.R[i]; } }
            if (EVista(vista, "canal:", ch.Id)) CopiarRta(ch.L, ch.R, vista);
        }
        // Runs after the channel loop so it sees this block's NoAr and NivelBloco.
        Ducking(c, ms);
        bool mute = c.SegurancaMudo && SegurancaOn;   // mute de segurança: corta o master.
        float gNMaster = c.MasterMudo | mute ? 0 : Db.Lin(c.MasterDb), gAMaster = gMaster < 0 ? gNMaster : gMaster;
        // progL is ramped by master here, and a PFL output with no active PFL copies it
        // afterwards.
        Rampa(progL, progR, gAMaster, gNMaster);
        MasterMed.Medir(progL, progR, Bloco, ms);
        gMaster = gNMaster;
        // ── [b) saídas] fonte pfl ou programa → gate/filtros/comp → volume+mute → tom de teste →
        //    limitador → VU → anel.
        banco.Limpar();
        foreach (var so in ss)
        {
            switch (so.Cfg.Fonte)
            {
                // PFL is used when any preview or channel PFL was active in this block; otherwise
                // the output falls back to program after master.
                case "pfl": if (pfl) { Array.Copy(pflL, so.L, Bloco); Array.Copy(pflR, so.R, Bloco); }
                            else { Array.Copy(progL, so.L, Bloco); Array.Copy(progR, so.R, Bloco); } break;
                // Any Fonte other than "pfl" gets the master ramp on its own sends; a Fonte other
                // than "programa" received no sends, so it stays silent.
                default:    Rampa(so.L, so.R, gAMaster, gNMaster); break;
            }
            so.Dsp.ProcessarGate(so.L, so.R, Bloco);
            banco.Incluir(so.Dsp.Ativos, so.L, so.R);
        }
        banco.Processar(Bloco);
        foreach (var so in ss)
        {
            var k = so.Cfg;
            so.Dsp.ProcessarComp(so.L, so.R, Bloco);
            bool ensaio = c.Ensaio && k.Fonte != "pfl";   // em ensaio só as saídas PFL tocam.
            float gN = k.Mudo || !k.On || ensaio ? 0 : Db.Lin(k.VolumeDb), gA = so.G < 0 ? gN : so.G;
            Rampa(so.L, so.R, gA, gN); so.G = gN;
            if (!ensaio) so.Tom.Somar(so.L, so.R, Bloco);   // em ensaio o tom de teste não sai.
            so.Lim.Processar(so.L, so.R, Bloco);
            so.Med.Medir(so.L, so.R, Bloco, ms);
            // Ring index is the absolute sample number masked. Example: N = 262080, i = 100 gives
            // 262180 & 262143 = 37.
            for (int i = 0; i < Bloco; i++) { int j = (int)((N + i) & Mascara); so.AL[j] = so.L[i]; so.AR[j] = so.R[i]; }
            // Written after the samples, so a reader that sees NFim finds the samples up to it in
            // place.
            Volatile.Write(ref so.NFim, N + Bloco);
            if (EVista(vista, "saida:", k.Id)) CopiarRta(so.L, so.R, vista);
        }
        if (vista == "master") CopiarRta(progL, progR, "master");
        NProx = N + Bloco;
        // Block duration in ms, feeding the average and maximum reported by Estado.
        double blocoMs = (Stopwatch.GetTimestamp() - t0) * 1000.0 / Freq;
        Blocos++; MsSoma += blocoMs; MsUltimo = blocoMs; if (blocoMs > MsMax) MsMax = blocoMs;
    }

    /// <summary>
    /// Checks v == pre + id without building a concatenated string, e.g. "canal:voz".
    /// </summary>
    private static bool EVista(string v, string pre, string id) => v.Length == pre.Length + id.Length && v.StartsWith(pre, StringComparison.Ordinal) && v.EndsWith(id, StringComparison.Ordinal);
    private static void Rampa(float[] l, float[] r, float g0, float g1) => DorveFen.Motor.Rampa.Aplicar(l, r, 0, Bloco, g0, g1);
    private void CopiarRta(float[] l, float[] r, string de)
    {
        // Switching views empties the buffer so the analyser doesn't mix two signals.
        if (RtaDe != de) { RtaDe = de; Array.Clear(RtaBuf); }   // sem lixo da vista anterior
        long j = RtaN;
        // Mono average of the block; RtaN advances after the samples are in place.
        for (int i = 0; i < Bloco; i++) RtaBuf[(int)((j + i) & (RtaAnel - 1))] = 0.5f * (l[i] + r[i]);
        Volatile.Write(ref RtaN, j + Bloco);
    }

    public (float[] a, string? de) RtaAmostras()
    {
        long j = Volatile.Read(ref RtaN);
        const int m = 4096;
        var o = new float[m];
        // The 4096 newest samples, oldest first; before that many have been written, the wrapped
        // indices read zeros from the untouched end of the buffer.
        for (int i = 0; i < m; i++) o[i] = RtaBuf[(int)((j - m + i) & (RtaAnel - 1))];
        return (o, RtaDe);
    }

    /// <summary>Ducking por "gatilho": cada regra abaixa o canal alvo enquanto o gatilho estiver no ar
    /// (ou acima do limiar) e segura por SegurarMs depois que ele para.</summary>
    /// <remarks>Cada canal recebe o MÍNIMO de TODAS as regras.</remarks>
    private void Ducking(MixCfg c, long ms)
    {
        // Every target starts at 1 each block; rules can only lower it.
        foreach (var ch in Canais.Values) ch.DuckAlvo = 1;
        if (c.Ducking.Count == 0)
        {
            foreach (var ch in Canais.Values) ch.DuckAlvo = 1;    // sem regras: o alvo fica 1 (a rampa acompanha)
            return;
        }
        foreach (var d in c.Ducking)
        {
            // A rule whose target channel doesn't exist yet is skipped.
            if (!d.On || d.Alvo == "" || !Canais.TryGetValue(d.Alvo, out var alvo)) continue;
            bool falar = false;
            foreach (var k in Canais.Values)
            {
                if (ReferenceEquals(k, alvo)) continue;
                // "*" makes every channel except the target a trigger.
                if (d.Gatilho != "*" && k.Id != d.Gatilho) continue;
                if (d.Modo == "noAr" ? k.NoAr : k.NivelBloco >= d.LimiarLin) { falar = true; break; }   // noAr = envelope no ar; senão pico do bloco contra o limiar linear.
            }
            // While the trigger is active the hold deadline keeps moving forward; once it stops, g
            // stays at QuantoDb until ms passes DuckSegura.
            if (falar) alvo.DuckSegura = ms + (long)d.SegurarMs;
            float g = falar || ms < alvo.DuckSegura ? Db.Lin(d.QuantoDb) : 1;
            // Moving down uses AtaqueMs, moving back up uses RetornoMs; at least 1 ms is enforced
            // below.
            double tau = (g < alvo.Duck ? d.AtaqueMs : d.RetornoMs) / 1000.0;
            // Bloco / Taxa is one block in seconds (5 ms). With tau = 50 ms, a = 1 - e^-0.1 ≈ 0.095 of the
            // remaining distance is covered per block.
            double a = 1 - Math.Exp(-((double)Bloco / Taxa) / Math.Max(0.001, tau));
            // One step of smoothing from the current Duck toward g. Duck itself changes only when
            // the channel loop applies DuckAlvo in the next block.
            float alvoN = (float)(alvo.Duck + (g - alvo.Duck) * a);
            alvo.DuckAlvo = Math.Min(alvo.DuckAlvo == 1 ? alvoN : alvo.DuckAlvo, alvoN);   // várias regras; 1 = "sem regra ainda"
        }
    }

    /// <summary>Sinal de teste numa saída: tom, ruído, esquerda, direita, alternar ou parar.</summary>
    public bool Teste(string saida, string tipo, double db, double s)
    {
        var so = SaidaDe(saida);
        if (so == null) return false;
        // "parar" clears the remaining time and type.
        if (tipo == "parar") { so.Tom.Restam = 0; so.Tom.Tipo = ""; return true; }
        // An unknown tipo falls back to "tom".
        so.Tom.Iniciar(tipo is "tom" or "ruido" or "esquerda" or "direita" or "alternar" ? tipo : "tom", db, s);
        return true;
    }

    public JsonObject Estado()
    {
        var c = cfg;                                   // snapshot: o laço do bloco pode publicar entre nós.
        var canais = new JsonObject();
        // Iterates the published snapshot rather than the dictionary that Processar may be
        // extending.
        foreach (var ch in CanaisLista)
            canais[ch.Id] = new JsonObject
            {
                ["vu"] = ch.Med.Json(),
                ["noAr"] = ch.NoAr,
                ["comp"] = Db.R(ch.Dsp.CompOn ? ch.Dsp.Comp.ReducaoDb : 0, 1),
                // abertura do gate: 1 aberto, 0 fechado, -1 desligado
                ["gate"] = ch.Gate,
                ["duckDb"] = Db.R(Db.DeLin(ch.Duck), 1),
                ["filtros"] = ch.Dsp.Filtros,
            };
        var saidas = new JsonObject();
        foreach (var so in SaidasLista)
            saidas[so.Cfg.Id] = new JsonObject
            {
                ["vu"] = so.Med.Json(),
                ["limitadorDb"] = Db.R(so.Lim.ReducaoDb, 1),
                ["comp"] = Db.R(so.Dsp.CompOn ? so.Dsp.Comp.ReducaoDb : 0, 1),
                ["teste"] = so.Tom.Tocando ? so.Tom.Tipo : "",
                ["nFim"] = so.NFim,
            };
        return new JsonObject
        {
            ["canais"] = canais,
            ["saidas"] = saidas,
            ["master"] = new JsonObject { ["vu"] = MasterMed.Json(), ["mudoSeguranca"] = c.SegurancaMudo && SegurancaOn, ["ensaio"] = c.Ensaio },
            ["blocos"] = Blocos,
            ["blocoMsMedio"] = Blocos == 0 ? 0 : Math.Round(MsSoma / Blocos, 4),
            ["blocoMsMax"] = Math.Round(MsMax, 3),
            ["vista"] = VistaPedida ?? c.Vista,
        };
    }

    /// <summary>Canal do mixer: DSP, medidor e o bloco corrente.</summary>
    public sealed class Canal
    {
        public string Id = "";
        public readonly CadeiaDsp Dsp = new();
        public readonly MedidorAudio Med = new();
        public readonly float[] L = new float[Bloco], R = new float[Bloco];
        /// <summary>
        /// GFader -1 means no fader gain applied yet; Duck is the gain applied in the last block,
        /// DuckAlvo the one for the next.
        /// </summary>
        public float GFader = -1, Duck = 1, DuckAlvo = 1;
        /// <summary>
        /// Absolute ms until which the ducking hold lasts.
        /// </summary>
        public long DuckSegura;
        /// <summary>
        /// Both are cleared at the start of every block and set only by sources with gain.
        /// </summary>
        public bool Tocou, NoAr;
        /// <summary>
        /// Blocks of silent tail left; reset to 100 whenever a source plays.
        /// </summary>
        public int Cauda;
        public float NivelBloco;
        /// <summary>
        /// Any value of Aberto other than false reads as open (1).
        /// </summary>
        public float Gate => Dsp.GateOn ? (Dsp.Gate.Aberto != false ? 1 : 0) : -1;
    }

    /// <summary>Saída do mixer: DSP, limitador, medidor, tom de teste e o anel de amostras.</summary>
    public sealed class Saida
    {
        public SaidaCfg Cfg = new();
        public readonly CadeiaDsp Dsp = new();
        public readonly Limitador Lim = new();
        public readonly MedidorAudio Med = new();
        /// <summary>
        /// Ring of Anel samples per side, indexed by absolute sample number &amp; Mascara; NFim is
        /// one past the last written sample.
        /// </summary>
        public readonly float[] AL = new float[Anel], AR = new float[Anel];
        public readonly float[] L = new float[Bloco], R = new float[Bloco];
        /// <summary>
        /// -1 means no volume gain applied yet, so the first block uses the target without a ramp.
        /// </summary>
        public float G = -1;
        public long NFim;
        internal readonly TomTeste Tom = new();
    }
}
