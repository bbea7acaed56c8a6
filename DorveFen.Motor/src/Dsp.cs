/*
 * Converts between decibels and linear amplitude, and reads settings from JSON with fallbacks.
 * Each config class is built by De, which clamps every numeric field into a fixed range, and
 * written back with Json using the same keys. DspCfg combines the graphic EQ, up to six parametric
 * bands, compressor and gate. Its Chave string compares whole configurations. The JSON helpers
 * check ValueKind before calling TryGetProperty, so a missing or non-object element simply yields
 * the fallback.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DorveFen.Motor;

// === Processamento de sinal ===
// EQ paramétrico: cada banda é um biquad RBJ.
// Compressor e portão usam detecção de pico POR BLOCO de 32 amostras.
// O portão aplica o ganho com a mesma rampa do compressor.
public static class Db
{
    /// <summary>
    /// Turns dB into a linear factor, 10^(db/20): -6 gives about 0.501 and +20 gives 10. Anything
    /// at or below -119.9 returns exactly 0, so the -120 floor means silence rather than a tiny
    /// gain.
    /// </summary>
    public static float Lin(double db)
    {
        if (db <= -119.9) return 0f;  // -120 dB é mudo, não atenuação
        return (float)Math.Pow(10, db / 20.0);
    }

    /// <summary>
    /// This is the inverse of Lin. Values at or below 1e-6, which is -120 dB, also cover zero and
    /// negatives, so Log10 never sees them and always return the floor. For example, 0.5 gives
    /// about -6.02.
    /// </summary>
    public static double DeLin(double v)
    {
        if (v <= 1e-6) return -120;       // piso do motor
        return 20.0 * Math.Log10(v);
    }

    /// <summary>
    /// Arredonda a EXIBIÇÃO de um medidor (como o `round` do Python). O áudio não passa
    /// por aqui: ele usa o ganho exato.
    /// </summary>
    public static double R(double v, int d = 1) => Math.Round(v, d);

    /// <summary>
    /// Returns the value only when it is a JSON number; a string such as "3" or a null falls back
    /// to p.
    /// </summary>
    public static double N(JsonElement d, string k, double p) =>
        d.ValueKind == JsonValueKind.Object && d.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : p;

    /// <summary>
    /// Only literal true or false are accepted; 1, 0 or "true" fall back to p.
    /// </summary>
    public static bool B(JsonElement d, string k, bool p) =>
        d.ValueKind != JsonValueKind.Object || !d.TryGetProperty(k, out var v) ? p :
        v.ValueKind == JsonValueKind.True ? true : v.ValueKind == JsonValueKind.False ? false : p;

    public static string S(JsonElement d, string k, string p) =>
        d.ValueKind == JsonValueKind.Object && d.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? p : p;

    /// <summary>
    /// A missing key yields default(JsonElement), which N, B and S treat as non-object, so the
    /// caller gets all its defaults.
    /// </summary>
    public static JsonElement O(JsonElement d, string k) =>
        d.ValueKind == JsonValueKind.Object && d.TryGetProperty(k, out var v) ? v : default;
}

public sealed class BandaCfg
{
    /// <summary>
    /// De accepts only these names; any other string becomes "pico". Biquad.Definir also sends
    /// unknown names to its peak branch.
    /// </summary>
    public static readonly string[] Tipos = { "pico", "grave", "agudo", "passaAltas", "passaBaixas", "notch" };
    public string Tipo = "pico";
    public double Freq = 1000, Ganho, Q = 1;
    public bool On = true;

    /// <summary>
    /// Out-of-range values are clamped rather than rejected: a frequency of 5 becomes 20, and a
    /// gain of 30 becomes 18.
    /// </summary>
    public static BandaCfg De(JsonElement e) => new()
    {
        Tipo = Tipos.Contains(Db.S(e, "tipo", "pico")) ? Db.S(e, "tipo", "pico") : "pico",
        Freq = Math.Clamp(Db.N(e, "freq", 1000), 20, 20000),
        Ganho = Math.Clamp(Db.N(e, "ganho", 0), -18, 18),
        Q = Math.Clamp(Db.N(e, "q", 1), 0.1, 10),
        On = Db.B(e, "on", true)
    };
    /// <summary>
    /// Writes the keys De reads, so a clamped config survives a round trip unchanged.
    /// </summary>
    public JsonObject Json() => new() { ["tipo"] = Tipo, ["freq"] = Freq, ["ganho"] = Ganho, ["q"] = Q, ["on"] = On };
}

public sealed class CompCfg  // limiares em dBFS
{
    public bool On;
    public double Limiar = -18, Razao = 3, AtaqueMs = 10, RetornoMs = 150, JoelhoDb = 6;
    public double GanhoDb;  // makeup
    /// <summary>
    /// A missing "on" leaves the compressor off. The ratio is clamped to 1..20, and a ratio of 1
    /// means no reduction in the Compressor curve.
    /// </summary>
    public static CompCfg De(JsonElement e) => new()
    {
        On = Db.B(e, "on", false), Limiar = Math.Clamp(Db.N(e, "limiar", -18), -60, 0),
        Razao = Math.Clamp(Db.N(e, "razao", 3), 1, 20), AtaqueMs = Math.Clamp(Db.N(e, "ataqueMs", 10), 0.1, 200),
        RetornoMs = Math.Clamp(Db.N(e, "retornoMs", 150), 5, 3000), JoelhoDb = Math.Clamp(Db.N(e, "joelhoDb", 6), 0, 24),
        GanhoDb = Math.Clamp(Db.N(e, "ganhoDb", 0), -12, 24)
    };
    public JsonObject Json() => new()
    {
        ["on"] = On, ["limiar"] = Limiar,
        ["razao"] = Razao, ["ataqueMs"] = AtaqueMs, ["retornoMs"] = RetornoMs, ["joelhoDb"] = JoelhoDb, ["ganhoDb"] = GanhoDb
    };
}

public sealed class GateCfg  // limiar em dBFS, faixa em dB
{
    public bool On;
    public double Limiar = -50, FaixaDb = -80, AtaqueMs = 1, SegurarMs = 50, RetornoMs = 200;
    /// <summary>
    /// FaixaDb is the closed-gate level. Its floor of -90 stays above Lin's -119.9 mute cutoff, so
    /// a closed gate attenuates without fully silencing.
    /// </summary>
    public static GateCfg De(JsonElement e) => new()
    {
        On = Db.B(e, "on", false), Limiar = Math.Clamp(Db.N(e, "limiar", -50), -90, 0),
        FaixaDb = Math.Clamp(Db.N(e, "faixaDb", -80), -90, 0),
        AtaqueMs = Math.Clamp(Db.N(e, "ataqueMs", 1), 0.05, 100), SegurarMs = Math.Clamp(Db.N(e, "segurarMs", 50), 0, 2000),
        RetornoMs = Math.Clamp(Db.N(e, "retornoMs", 200), 5, 4000)
    };
    public JsonObject Json() => new()
    {
        ["on"] = On, ["limiar"] = Limiar, ["faixaDb"] = FaixaDb,
        ["ataqueMs"] = AtaqueMs, ["segurarMs"] = SegurarMs, ["retornoMs"] = RetornoMs
    };
}

public sealed class DspCfg
{
    /// <summary>
    /// Ten band centres, one per Graf slot.
    /// </summary>
    public static readonly double[] FreqGraf = { 31.5, 63, 125, 250, 500, 1000, 2000, 4000, 8000, 16000 };
    public bool EqOn = true;
    public double[] Graf = new double[10];
    public List<BandaCfg> Param = new();
    public CompCfg Comp = new();
    public GateCfg Gate = new();

    /// <summary>
    /// A non-object input returns a fully default config, with EQ on and compressor and gate off.
    /// </summary>
    public static DspCfg De(JsonElement e)
    {
        var d = new DspCfg();
        if (e.ValueKind != JsonValueKind.Object) return d;
        d.EqOn = Db.B(e, "eqOn", true);
        if (e.TryGetProperty("graf", out var g) && g.ValueKind == JsonValueKind.Array)
        {
            int i = 0;
            // Takes at most 10 entries and ignores any extras. Non-numbers become 0, values are
            // clamped to ±12, and missing slots stay 0. For example, [3, "x", 20] gives 3, 0, 12
            // followed by seven zeros.
            foreach (var v in g.EnumerateArray()) { if (i >= 10) break; d.Graf[i++] = v.ValueKind == JsonValueKind.Number ? Math.Clamp(v.GetDouble(), -12, 12) : 0; }
        }
        // Stops after six bands.
        if (e.TryGetProperty("param", out var p) && p.ValueKind == JsonValueKind.Array)
            foreach (var v in p.EnumerateArray()) { if (d.Param.Count >= 6) break; d.Param.Add(BandaCfg.De(v)); }
        // A missing "comp" or "gate" produces default settings through Db.O.
        d.Comp = CompCfg.De(Db.O(e, "comp"));
        d.Gate = GateCfg.De(Db.O(e, "gate"));
        return d;
    }

    /// <summary>
    /// Chave serialises this object. The initializer fixes the key order, so equal settings always
    /// produce equal strings.
    /// </summary>
    public JsonObject Json() => new()
    {
        ["eqOn"] = EqOn, ["graf"] = new JsonArray(Graf.Select(x => (JsonNode)x).ToArray()),
        ["param"] = new JsonArray(Param.Select(b => (JsonNode)b.Json()).ToArray()), ["comp"] = Comp.Json(), ["gate"] = Gate.Json()
    };

    // chave textual da configuração, para comparar mudanças
    public string Chave() => Json().ToJsonString();
}
