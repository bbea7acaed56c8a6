/*
 * Decides which monitors get an identification card, builds each card's text and centred box, and
 * times its closing. DeDisplays turns a JSON "displays" array into Tela records, and LerSaida
 * reduces the engine's health JSON to a SaidaMotor. Escolher filters the screens against that
 * output, other occupied monitors and the desk rectangle, labelling each skipped screen "saida" or
 * "duvida". Montar turns one screen into a Cartaz, and Prazo picks its lifetime. Ciclo tracks
 * expiry against a caller-supplied millisecond clock, Seguranca adds two timer backstops after the
 * deadline, and Grupo holds the open items and closes them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Timer = System.Threading.Timer;

namespace DorveFen;

/// <summary>
/// "Identificar telas": um cartaz com o número de cada tela (o n do DISPLAY<n> do GDI).
/// Aqui mora a decisão: quais telas recebem cartaz, quais ficam de fora porque o
/// motor está saindo nelas ou por dúvida, o texto do cartaz e os prazos de fechamento.
/// </summary>
public static class IdentificarTelas
{
    /// <summary>
    /// Prazo uses these as limits: MsTodas caps the lifetime for a normal run, MsRealce caps it
    /// when realce is set, and MsMinimo is the floor for both.
    /// </summary>
    public const int MsTodas = 8000;
    public const int MsRealce = 6000;
    public const int MsMinimo = 1000;

    /// <summary>
    /// Extended window-style bits. EstiloEx adds only NOACTIVATE and TOOLWINDOW, so TOPMOST is
    /// present only if base_ already carries it.
    /// </summary>
    public const int WS_EX_TOPMOST = 0x00000008;
    public const int WS_EX_TOOLWINDOW = 0x00000080;
    public const int WS_EX_NOACTIVATE = 0x08000000;

    private const string PrefixoGdi = @"\\.\DISPLAY";

    public static bool Permitido(bool fechar, bool recursosTesteLigado)
        => fechar || recursosTesteLigado;

    public static int EstiloEx(int base_)
        => base_ | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW;

    // EnumDisplayDevices usa 1-base: DISPLAY0 nunca existe.
    public static int NumeroDe(string? gdi)
    {
        // Returns 0 for null or any text without the prefix, compared case-insensitively, so
        // "\\.\display2" gives 2.
        if (gdi == null || !gdi.StartsWith(PrefixoGdi, StringComparison.OrdinalIgnoreCase))
            return 0;
        // NumberStyles.None rejects signs and spaces, and any trailing text fails the parse. So
        // "\\.\DISPLAY", "\\.\DISPLAY0" and "\\.\DISPLAY1\Monitor0" all give 0.
        if (!int.TryParse(gdi.AsSpan(PrefixoGdi.Length), NumberStyles.None, CultureInfo.InvariantCulture, out int n) || n <= 0)
            return 0;
        return n;
    }

    /// <summary>
    /// Centres a box 60% wide and 40% high. For a 1920×1080 monitor at (0,0) that gives w=1152,
    /// h=432, placed at (384,324). Math.Max keeps each side at least 1 pixel.
    /// </summary>
    public static Ret Caixa(Ret mon)
    {
        int w = Math.Max(1, (int)Math.Round(mon.W * 0.6));
        int h = Math.Max(1, (int)Math.Round(mon.H * 0.4));
        return new Ret(mon.X + (mon.W - w) / 2, mon.Y + (mon.H - h) / 2, w, h);
    }

    public static string Idioma(string? lang)
    {
        // Matches on prefix, so "en-US" gives "en" and "es-MX" gives "es". Null, empty or any
        // other value falls back to "pt-BR".
        var l = (lang ?? "").Trim();
        if (l.StartsWith("en", StringComparison.OrdinalIgnoreCase)) return "en";
        if (l.StartsWith("es", StringComparison.OrdinalIgnoreCase)) return "es";
        return "pt-BR";
    }

    /// <summary>
    /// The language always resolves, but an unknown key k throws KeyNotFoundException.
    /// </summary>
    public static string T(string? lang, string k) => Txt[Idioma(lang)][k];

    public static string Hz(double hz)
    {
        // A value of 0 or below shows "?". After rounding to two places, values within 0.02 of a
        // whole number print as integers: 59.99 gives "60", 59.94 gives "59.94" and 74.5 gives
        // "74.5".
        if (hz <= 0) return "?";
        double r = Math.Round(hz, 2);
        if (Math.Abs(r - Math.Round(r)) < 0.02)
            return Math.Round(r).ToString(CultureInfo.InvariantCulture);
        return r.ToString("0.##", CultureInfo.InvariantCulture);
    }

    public static Cartaz Montar(Tela t, bool mesa, string? lang, int ms)
    {
        var idioma = Idioma(lang);
        int numero = NumeroDe(t.Gdi);
        // Prefers the signal resolution when it is positive, else the desktop rectangle's size.
        int w = t.SinalW > 0 ? t.SinalW : t.R.W;
        int h = t.SinalH > 0 ? t.SinalH : t.R.H;
        var linhas = new List<string>
        {
            string.IsNullOrWhiteSpace(t.Gdi) ? "?" : t.Gdi,
            string.IsNullOrWhiteSpace(t.Nome) ? T(idioma, "semNome") : t.Nome.Trim(),
            $"{w}×{h} @ {Hz(t.Hz)} Hz",
        };
        if (t.Principal) linhas.Add(T(idioma, "principal"));
        if (mesa) linhas.Add(T(idioma, "mesa"));
        // Rounds up to whole seconds: 8000 gives 8, 1500 gives 2, and negative values give 0.
        int segundos = (int)Math.Ceiling(Math.Max(0, ms) / 1000d);
        var titulo = string.Format(T(idioma, "tela"), numero > 0 ? numero.ToString(CultureInfo.InvariantCulture) : "?");
        // The box comes from the desktop rectangle t.R, not from the signal size.
        return new Cartaz(t, Caixa(t.R), titulo, linhas.ToArray(), string.Format(T(idioma, "rodape"), segundos), mesa);
    }

    public static int Prazo(int? ms, bool realce)
    {
        // Null returns the cap. Otherwise the value is clamped: 500 with realce gives 1000, and
        // 9000 without realce gives 8000.
        int teto = realce ? MsRealce : MsTodas;
        if (!ms.HasValue) return teto;
        return Math.Clamp(ms.Value, MsMinimo, teto);
    }

    public static List<Tela> DeDisplays(JsonElement raiz)
    {
        // Gives 0 when the property is missing, not a number, or not representable as a long.
        static int I(JsonElement f, string p)
            => f.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out long n) ? (int)n : 0;

        var telas = new List<Tela>();
        // A root of the wrong shape yields an empty list rather than an error.
        if (raiz.ValueKind != JsonValueKind.Object
            || !raiz.TryGetProperty("displays", out var displays)
            || displays.ValueKind != JsonValueKind.Array)
            return telas;

        foreach (var e in displays.EnumerateArray())
        {
            var gdi = e.TryGetProperty("gdi", out var g) && g.ValueKind == JsonValueKind.String ? g.GetString() ?? "" : "";
            // Skips entries whose gdi does not parse to a positive display number.
            if (NumeroDe(gdi) == 0) continue;
            var nome = e.TryGetProperty("name", out var nm) && nm.ValueKind == JsonValueKind.String ? nm.GetString() ?? "" : "";
            double hz = e.TryGetProperty("hz", out var hv) && hv.ValueKind == JsonValueKind.Number ? hv.GetDouble() : 0;
            bool principal = e.TryGetProperty("primary", out var pv) && pv.ValueKind == JsonValueKind.True;
            int w = I(e, "w");
            int h = I(e, "h");
            // Needs positive w and h. If the same gdi string appears twice, only the first entry
            // is kept, using an exact case-sensitive comparison.
            if (w > 0 && h > 0 && !telas.Any(x => x.Gdi == gdi))
                telas.Add(new Tela(gdi, nome, new Ret(I(e, "x"), I(e, "y"), w, h), I(e, "signalW"), I(e, "signalH"), hz, principal));
        }
        return telas;
    }

    public static SaidaMotor LerSaida(bool existePonte, bool conectado, bool ponteSaida, JsonObject? saude)
    {
        // With no bridge the output counts as inactive and without doubt.
        if (!existePonte)
            return new SaidaMotor(false, null, null, false);

        bool ativa = false;
        string? monitor = null;
        Ret? janela = null;
        try
        {
            if (saude != null)
            {
                // Only a literal JSON true counts as active.
                ativa = saude["saidaAtiva"] is JsonValue va && va.TryGetValue(out bool v) && v;
                monitor = saude["monitor"] is JsonValue vm && vm.TryGetValue(out string? m) && !string.IsNullOrWhiteSpace(m) ? m : null;
                // a saúde do motor publica a janela em saidaX/saidaY/saidaW/saidaH
                if (saude["saidaW"] is JsonValue vw && vw.TryGetValue(out int w) && w > 0
                    && saude["saidaH"] is JsonValue vh && vh.TryGetValue(out int h) && h > 0)
                    janela = new Ret(saude["saidaX"]?.GetValue<int>() ?? 0, saude["saidaY"]?.GetValue<int>() ?? 0, w, h);
            }
        }
        catch
        {
            // Any read failure, such as a non-integer saidaX during GetValue<int>, is treated as
            // an active output in doubt.
            return new SaidaMotor(true, null, null, true);
        }

        // Inactive only when neither the bridge flag nor the health report says the output is on.
        if (!ponteSaida && !ativa)
            return new SaidaMotor(false, null, null, false);

        // Doubt when disconnected, with no health data, or when neither a monitor name nor a
        // window rectangle is known.
        bool duvida = !conectado || saude == null || (monitor == null && janela is null);
        return new SaidaMotor(true, monitor, janela, duvida);
    }

    public static (List<Tela> Mostrar, List<(Tela T, string Motivo)> Puladas) Escolher(
        IReadOnlyList<Tela> telas, string? alvo, SaidaMotor s, Ret? mesa, IReadOnlyList<Ocupada>? janelas = null)
    {
        var mostrar = new List<Tela>();
        var puladas = new List<(Tela, string)>();
        // Null, empty or "todas" selects every screen. Otherwise only the gdi equal to alvo,
        // ignoring case, is considered.
        bool todas = string.IsNullOrEmpty(alvo) || alvo == "todas";
        janelas ??= Array.Empty<Ocupada>();
        // A single occupied entry without a monitor rectangle puts every screen that is not the
        // desk into doubt.
        bool janelaSemMonitor = janelas.Any(j => j.Monitor is null);

        foreach (var t in telas)
        {
            if (!todas && !string.Equals(t.Gdi, alvo, StringComparison.OrdinalIgnoreCase))
                continue;

            // Skipped when the active output names this screen or its window rectangle overlaps
            // the screen.
            if (s.Ativa
                && ((s.Monitor != null && string.Equals(s.Monitor, t.Gdi, StringComparison.OrdinalIgnoreCase))
                    || (s.Janela is not null && s.Janela.Cruza(t.R))))
            {
                puladas.Add((t, "saida"));
                continue;
            }

            // Skips the screen containing the centre of an occupied monitor rectangle. For
            // example, (1920,0,1920,1080) has its centre at (2880,540).
            if (janelas.Any(j => j.Monitor is not null && t.R.Contem(j.Monitor.X + j.Monitor.W / 2, j.Monitor.Y + j.Monitor.H / 2)))
            {
                puladas.Add((t, "saida"));
                continue;
            }

            // In doubt, only the screen holding the desk centre still gets a card. With no desk,
            // every remaining screen is skipped.
            if ((s.Duvida || janelaSemMonitor) && (mesa is null || !EhDaMesa(t, mesa)))
            {
                puladas.Add((t, "duvida"));
                continue;
            }

            mostrar.Add(t);
        }
        return (mostrar, puladas);
    }

    /// <summary>
    /// Uses the desk centre with integer division: a desk at (0,0,1920,1080) is tested at
    /// (960,540).
    /// </summary>
    public static bool EhDaMesa(Tela t, Ret? mesa)
        => mesa is not null && t.R.Contem(mesa.X + mesa.W / 2, mesa.Y + mesa.H / 2);

    /// <summary>
    /// Hands onUi a callback that runs ler and completes the task with its result, or with null if
    /// ler throws. The caller blocks up to ms milliseconds and gets null on timeout, including when
    /// onUi never runs the callback. Asynchronous continuations keep the waiter's work off the
    /// thread that completes the task.
    /// </summary>
    public static T? LerComPrazo<T>(Action<Action> onUi, Func<T> ler, int ms) where T : class
    {
        var tcs = new TaskCompletionSource<T?>(TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            Task.Run(() => onUi(() =>
            {
                try { tcs.TrySetResult(ler()); }
                catch { tcs.TrySetResult(null); }
            }));
        }
        catch
        {
            return null;
        }
        return tcs.Task.Wait(ms) ? tcs.Task.Result : null;
    }

    /// <summary>
    /// Each language has the same five keys. The "{0}" placeholders in "tela" and "rodape" are
    /// filled by string.Format in Montar.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> Txt = new()
    {
        ["pt-BR"] = new()
        {
            ["tela"] = "TELA {0}",
            ["semNome"] = "(monitor sem nome no EDID)",
            ["principal"] = "PRINCIPAL",
            ["mesa"] = "A MESA ESTÁ AQUI",
            ["rodape"] = "fecha em {0} s · clique ou aperte qualquer tecla no DorveFen para fechar agora",
        },
        ["en"] = new()
        {
            ["tela"] = "SCREEN {0}",
            ["semNome"] = "(monitor with no EDID name)",
            ["principal"] = "MAIN DISPLAY",
            ["mesa"] = "THE DESK IS HERE",
            ["rodape"] = "closes in {0} s · click or press any key in DorveFen to close now",
        },
        ["es"] = new()
        {
            ["tela"] = "PANTALLA {0}",
            ["semNome"] = "(monitor sin nombre en el EDID)",
            ["principal"] = "PRINCIPAL",
            ["mesa"] = "LA MESA ESTÁ AQUÍ",
            ["rodape"] = "se cierra en {0} s · haga clic o pulse cualquier tecla en DorveFen para cerrar ahora",
        },
    };

    /// <summary>
    /// Half-open rectangle: X and Y are inside, while X+W and Y+H are outside.
    /// </summary>
    public record Ret(int X, int Y, int W, int H)
    {
        /// <summary>
        /// Strict overlap, so neighbours that only share an edge do not cross. For (0,0,1920,1080)
        /// and (1920,0,1920,1080), the test 1920 &lt; 1920 fails.
        /// </summary>
        public bool Cruza(Ret o)
            => X < o.X + o.W && o.X < X + W && Y < o.Y + o.H && o.Y < Y + H;

        public bool Contem(int px, int py)
            => px >= X && px < X + W && py >= Y && py < Y + H;
    }

    public record Tela(string Gdi, string Nome, Ret R, int SinalW, int SinalH, double Hz, bool Principal);

    public record Cartaz(Tela T, Ret Caixa, string Titulo, string[] Linhas, string Rodape, bool Mesa);

    public record SaidaMotor(bool Ativa, string? Monitor, Ret? Janela, bool Duvida);

    public record Ocupada(string Tipo, Ret? Monitor);

    /// <summary>
    /// Tracks expiry without timers of its own. The caller supplies the same millisecond clock to
    /// the constructor and to every query.
    /// </summary>
    public sealed class Ciclo
    {
        public long AbertoEm { get; }
        public int PrazoMs { get; }
        public bool Fechado { get; private set; }

        public Ciclo(long agoraMs, int prazoMs)
        {
            AbertoEm = agoraMs;
            PrazoMs = prazoMs;
        }

        public bool Tique(long agoraMs)
        {
            // Once closed it stays closed, even if a later tick carries an earlier time.
            if (!Fechado && agoraMs - AbertoEm >= PrazoMs)
                Fechado = true;
            return Fechado;
        }

        /// <summary>
        /// With an 8000 ms limit and 2500 ms elapsed, 5500 ms remain, which rounds up to 6. Past
        /// the deadline it returns 0.
        /// </summary>
        public int SegundosRestantes(long agoraMs)
            => (int)Math.Ceiling(Math.Max(0L, PrazoMs - (agoraMs - AbertoEm)) / 1000d);

        /// <summary>
        /// Any input closes the cycle at once and always reports true.
        /// </summary>
        public bool Entrada()
        {
            Fechado = true;
            return true;
        }
    }

    /// <summary>
    /// Two one-shot timers fire at the deadline plus 1000 ms and plus 3000 ms. Each first checks
    /// that the window is still open, and exceptions from the callbacks are swallowed.
    /// </summary>
    public sealed class Seguranca : IDisposable
    {
        public const int Folga1 = 1000;
        public const int Folga2 = 3000;

        private readonly Timer t1;
        private readonly Timer t2;

        public Seguranca(int prazoMs, Func<bool> aindaAberto, Action pedirClose, Action forcarSaida)
        {
            t1 = new Timer(_ =>
            {
                try { if (aindaAberto()) pedirClose(); }
                catch { }
            }, null, prazoMs + Folga1, Timeout.Infinite);
            t2 = new Timer(_ =>
            {
                try { if (aindaAberto()) forcarSaida(); }
                catch { }
            }, null, prazoMs + Folga2, Timeout.Infinite);
        }

        public void Dispose()
        {
            t1.Dispose();
            t2.Dispose();
        }
    }

    /// <summary>
    /// Holds the open items, each flagged as realce or not, and closes them through the fechar
    /// callback.
    /// </summary>
    public sealed class Grupo<T> where T : class
    {
        private readonly Action<T> fechar;
        private readonly List<(T Item, bool Realce)> abertos = new();

        public Grupo(Action<T> fechar)
        {
            this.fechar = fechar;
        }

        public int Quantos => abertos.Count;

        /// <summary>
        /// Returns a snapshot array, so callers can iterate while items are closed or removed.
        /// </summary>
        public IEnumerable<T> Itens => abertos.Select(a => a.Item).ToArray();

        public void Abrir(IEnumerable<T> novos, bool realce)
        {
            // Opening a new set first closes everything still open, so at most one set is open at
            // a time.
            FecharTodos();
            foreach (var n in novos)
                abertos.Add((n, realce));
        }

        public void FecharTodos()
        {
            // Copies and clears before calling fechar, so a re-entrant Saiu finds nothing left. A
            // failing close does not stop the rest from closing.
            var todos = abertos.ToArray();
            abertos.Clear();
            foreach (var a in todos)
            {
                try { fechar(a.Item); }
                catch { }
            }
        }

        public void FecharRealce()
        {
            var realces = abertos.Where(a => a.Realce).ToArray();
            // Removes and closes only the items flagged realce, leaving the others open.
            abertos.RemoveAll(a => a.Realce);
            foreach (var a in realces)
            {
                try { fechar(a.Item); }
                catch { }
            }
        }

        /// <summary>
        /// Drops an item by reference identity without calling fechar.
        /// </summary>
        public void Saiu(T item)
            => abertos.RemoveAll(a => ReferenceEquals(a.Item, item));
    }
}
