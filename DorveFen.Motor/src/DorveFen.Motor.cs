/*
 * Holds the audio mixer's settings, the record for one mixer source, and a test tone generator.
 * MixCfg is built from presets (Padrao, Inicial) or parsed from JSON by De, which caps list sizes
 * and clamps the master level; Json writes the same keys back. FonteMix is a plain mutable record
 * whose volatile flags are read across threads. TomTeste is armed by Iniciar, then Somar is called
 * once per buffer and mixes a tone into left/right arrays at an assumed 48000 samples per second
 * until its sample budget runs out.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace DorveFen.Motor
{
    /// <summary>
    /// Configuração da mesa de áudio do motor: barramentos de saída, canais,
    /// ducking e master.
    /// </summary>
    public sealed class MixCfg
    {
        /// <summary>
        /// Caps how many outputs De accepts. Outputs skipped as duplicates do not use a slot,
        /// because the check counts only outputs already added.
        /// </summary>
        public const int MaxSaidas = 8;

        /// <summary>Barramentos de saída (índice 0 = principal).</summary>
        public List<SaidaCfg> Saidas = new();
        /// <summary>Canal (id da fonte) → overrides, patch da mesa.</summary>
        public Dictionary<string, CanalCfg> Canais = new();
        /// <summary>Vista da mesa.</summary>
        public string Vista = "";
        public bool PflPrevia = true;
        public List<DuckCfg> Ducking = new();
        public double MasterDb;
        public bool MasterMudo;
        public bool SegurancaMudo;
        /// <summary>Modo de ensaio.</summary>
        public bool Ensaio;

        /// <summary>
        /// Sets up three default outputs. Only the main one, "pa", keeps its default device, while
        /// the return and headphone outputs are set to "nulo".
        /// </summary>
        public static MixCfg Padrao() => new() { Saidas = new List<SaidaCfg>
        {
            new() { Id = "pa", Nome = "Principal (PA)" },
            new() { Id = "ret", Nome = "Retorno de palco", Dispositivo = "nulo" },
            new() { Id = "fone", Nome = "Fone (pré-escuta)", Fonte = "pfl", Dispositivo = "nulo" },
        } };

        /// <summary>
        /// Preset da INSTALAÇÃO: todas as saídas em nulo, inclusive a Principal.
        /// </summary>
        public static MixCfg Inicial()
        {
            var m = Padrao();
            // Only "pa" changes here, because Padrao already sets the other two to "nulo".
            foreach (var s in m.Saidas) s.Dispositivo = "nulo";
            return m;
        }

        public static MixCfg De(JsonElement e)
        {
            var m = new MixCfg();
            // A missing or non-array "saidas" falls back to the three defaults, but an empty array
            // yields no outputs at all.
            if (e.ValueKind == JsonValueKind.Object
                && e.TryGetProperty("saidas", out var sa)
                && sa.ValueKind == JsonValueKind.Array)
            {
                var n = 0;
                var vistas = new HashSet<string>();
                foreach (var se in sa.EnumerateArray())
                {
                    if (m.Saidas.Count >= MaxSaidas) break;
                    // n counts every element, duplicates included, so SaidaCfg.De gets the JSON
                    // array position. For example, the third element gets 2 even if the second was
                    // skipped.
                    var s = SaidaCfg.De(se, n++);
                    if (vistas.Add(s.Id)) m.Saidas.Add(s);   // duplicada o motor desconsidera
                }
            }
            else m.Saidas = Padrao().Saidas;
            // At most 256 channels are stored. Once the map is full, further names are ignored,
            // including a repeat of a name already present.
            if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty("canais", out var ca)
                && ca.ValueKind == JsonValueKind.Object)
                foreach (var p in ca.EnumerateObject())
                    if (m.Canais.Count < 256) m.Canais[p.Name] = CanalCfg.De(p.Value);
            // Ducking entries beyond the first 32 in array order are dropped.
            if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty("ducking", out var du)
                && du.ValueKind == JsonValueKind.Array)
                foreach (var de in du.EnumerateArray())
                    if (m.Ducking.Count < 32) m.Ducking.Add(DuckCfg.De(de));
            var master = Db.O(e, "master");
            // The master level is held to -120..12 dB, so a stored 20 becomes 12.
            m.MasterDb = Math.Clamp(Db.N(master, "volumeDb", 0), -120, 12);
            m.MasterMudo = Db.B(master, "mudo", false);
            m.SegurancaMudo = Db.B(e, "segurancaMudo", false);
            m.Ensaio = Db.B(e, "ensaio", false);
            // Preview stays on unless the JSON turns it off, while the other flags default to
            // false.
            m.PflPrevia = Db.B(e, "pflPrevia", true);
            m.Vista = Db.S(e, "vista", "");
            return m;
        }

        /// <summary>
        /// Writes the same keys De reads, with master nested as an object, so this output can be
        /// parsed again by De.
        /// </summary>
        public JsonObject Json() => new()
        {
            ["saidas"] = new JsonArray(Saidas.Select(x => (JsonNode)x.Json()).ToArray()),
            ["canais"] = new JsonObject(Canais.Select(kv => new KeyValuePair<string, JsonNode?>(kv.Key, kv.Value.Json()))
                .ToArray()),
            ["ducking"] = new JsonArray(Ducking.Select(x => (JsonNode)x.Json()).ToArray()),
            ["master"] = new JsonObject { ["volumeDb"] = MasterDb, ["mudo"] = MasterMudo },
            ["segurancaMudo"] = SegurancaMudo,
            ["vista"] = Vista,
            ["ensaio"] = Ensaio,
            ["pflPrevia"] = PflPrevia,
        };
    }

    /// <summary>
    /// Fonte de áudio da mesa: um canal de entrada ou o retorno de reprodução,
    /// com ganho, velocidade e delay.
    /// </summary>
    public sealed class FonteMix
    {
        public IAmostras? Audio;
        public string Canal = "";       // "" = retorno de reprodução; senão canal de inputs
        /// <summary>
        /// volatile makes a write by one thread visible to readers on another without a lock.
        /// </summary>
        public volatile bool NoAr;
        public volatile bool Previa;    // previa de cena/fila = PFL
        public long T0Previa;           // pre-roll de previa
        public double Vel = 1.0;
        public double Ganho = 1.0;
        public long T0;
        public double AtrasoMs;         // delay fixo
        public long FusIni;
        public double FusS;
        public int Papel;
        internal float GAnt;
        internal bool Visto;
    }

    /// <summary>Tom de teste senoidal/ruído da aba Mesa (calibração visual dos VU's).</summary>
    internal sealed class TomTeste
    {
        public float Nivel;
        public long Restam;
        private double fase;
        private uint rng = 22222u;
        /// <summary>
        /// Noise filter state. It and rng carry over between Somar calls and are not reset by
        /// Iniciar, so the noise continues where it left off.
        /// </summary>
        private float b0, b1, b2, b3, b4, b5, b6;
        private int lado;
        /// <summary>tipo: "" desliga; sen | ruido | esquerda | direita | alternar.</summary>
        public string Tipo = "";

        public void Iniciar(string tipo, double db, double s)
        {
            Tipo = tipo;
            // dB is clamped to -60..-6 before Db.Lin, so a request of 0 dB plays at -6.
            Nivel = Db.Lin(Math.Clamp(db, -60, -6));
            // Duration is clamped to 0.2..30 s and counted in samples at 48000 per second. For
            // example, 2 s gives 96000.
            Restam = (long)(Math.Clamp(s, 0.2, 30) * 48000);
            fase = 0;
        }

        public void Somar(float[] l, float[] r, int n)
        {
            // Adds into the caller's buffers instead of overwriting them. l and r must hold at
            // least n samples.
            if (Restam <= 0 || Tipo == "") return;
            for (var i = 0; i < n; i++)
            {
                float s;
                if (Tipo == "ruido")
                {
                    rng = rng * 1664525u + 1013904223u;
                    // The top 24 bits of the state, 0..16777215, divided by 0x800000 give 0..2, so
                    // w lies in [-0.25, 0.25).
                    var w = ((float)(rng >> 8) / 0x800000 - 1) * 0.25f;
                    // Paul Kellet: ruído rosa; amp 0.25 dá headroom de soma.
                    b0 = 0.99886f * b0 + w * 0.0555179f;
                    b1 = 0.99332f * b1 + w * 0.0750759f;
                    b2 = 0.96900f * b2 + w * 0.1538520f;
                    b3 = 0.86650f * b3 + w * 0.3104856f;
                    b4 = 0.55000f * b4 + w * 0.5329522f;
                    b5 = -0.7616f * b5 - w * 0.0168980f;
                    s = (b0 + b1 + b2 + b3 + b4 + b5 + b6 + w * 0.5362f) * 0.5f;
                    b6 = w * 0.1159260f;
                }
                else
                {
                    s = (float)Math.Sin(fase);
                    // Phase step for 1000 Hz at 48000 samples per second: 48 samples per cycle,
                    // about 0.131 rad each.
                    fase += 2 * Math.PI * 1000 / 48000;
                    if (fase > 2 * Math.PI) fase -= 2 * Math.PI;
                }
                s *= Nivel;
                // Every tipo other than "ruido" uses the sine. "esquerda" and "direita" feed one
                // side, "alternar" feeds the side in lado, and "sen" and "ruido" feed both.
                var esq = Tipo != "direita" && (Tipo != "alternar" || lado == 0);
                var dir = Tipo != "esquerda" && (Tipo != "alternar" || lado == 1);
                if (esq) l[i] += s;
                if (dir) r[i] += s;
                // If the budget runs out mid-buffer, the tone stops there and the remaining
                // samples are left untouched.
                if (--Restam <= 0) { Tipo = ""; return; }
                // Sides swap whenever the remaining count hits a multiple of 48000. With 72000
                // left, the first swap comes after 24000 samples, then every 48000.
                if (Tipo == "alternar" && Restam % 48000 == 0) lado ^= 1;
            }
        }

        /// <summary>
        /// True from Iniciar until the sample budget is spent or Tipo is "".
        /// </summary>
        public bool Tocando => Restam > 0 && Tipo != "";
    }
}
