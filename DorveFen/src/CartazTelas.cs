// Cartazes de "identificar telas": uma janela por monitor, que fecha sozinha no prazo ou ao primeiro clique/tecla.
// base.ShowWithoutActivation = true: o cartaz só mostra, nunca toma o foco.

using System.Drawing;
using System.Text.Json;
using System.Windows.Forms;
using static DorveFen.IdentificarTelas;

namespace DorveFen;

/// <summary>
/// Route handler for the identify placards. Every placard window is created, shown and closed on
/// one dedicated STA thread.
/// </summary>
public static class CartazTelas {
    // Os cartazes vivem em UMA thread de janelas própria (STA), criada no primeiro pedido.
    private static Thread? fio;
    private static SynchronizationContext? sc;
    private static ApplicationContext? ctx;
    private static uint fioId;

    [System.Runtime.InteropServices.DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool PostThreadMessage(uint id, uint msg, nint w, nint l);

    // Executa na thread STA dos cartazes, criando-a se preciso; o Post é assíncrono.
    private static void NaThread(Action a) {
        // The lock makes sure only one placard thread is created. The thread is rebuilt if it died
        // or if ForcarSaida cleared sc.
        SynchronizationContext c;
        lock (lk) {
            if (fio == null || !fio.IsAlive || sc == null) {
                using var pronto = new ManualResetEventSlim();
                SynchronizationContext? novo = null;
                var g = new Thread(() => {
                    // O SynchronizationContext da thread é instalado aqui, dentro da própria STA.
                    var cx = new WindowsFormsSynchronizationContext();
                    SynchronizationContext.SetSynchronizationContext(cx);
                    novo = cx;
                    // This id is kept for the WM_QUIT that ForcarSaida posts.
                    fioId = GetCurrentThreadId();
                    var f = new ApplicationContext();
                    ctx = f;
                    pronto.Set();
                    // Um cartaz destruído durante a execução não pode derrubar o software.
                    try { Application.Run(f); } catch { }
                }) { IsBackground = true, Name = "DorveFen cartazes" };
                g.SetApartmentState(ApartmentState.STA);
                g.Start();
                // Sem este aguardo, o primeiro NaThread retornaria com sc ainda nulo.
                if (!pronto.Wait(3000)) return; // contexto não ficou pronto a tempo
                fio = g;
                sc = novo;
            }
            c = sc;
        }
        // Post returns before the action runs. An exception in the action is only logged and never
        // reaches the request thread.
        try { c.Post(_ => { try { a(); } catch (Exception e) { MainForm.Log("cartaz: " + e.Message); } }, null); } catch { }
    }

    // Cartaz ainda aberto depois do prazo e da folga: encerra a thread dos cartazes.
    private static void ForcarSaida() {
        ApplicationContext? f;
        uint id;
        SynchronizationContext? d;
        // Clearing sc under the lock makes the next NaThread start a fresh thread instead of
        // posting to this one.
        lock (lk) { id = fioId; d = sc; f = ctx; sc = null; } // novo pedido recria a thread
        MainForm.Log("cartaz: prazo + 3 s com cartaz aberto; encerrando a thread dos cartazes");
        try { d?.Post(_ => { try { f?.ExitThread(); } catch { } }, null); } catch { }
        // WM_QUIT ends the message loop of Application.Run even if the posted ExitThread is never
        // processed.
        if (id != 0) PostThreadMessage(id, 0x12 /* WM_QUIT */, 0, 0);
    }

    /// <summary>
    /// The close route comes before the Permitido check, so closing is never refused.
    /// </summary>
    public static object Rota(string route, JsonElement data) {
        if (route == "displays/identificar/fechar") {
            // O fechamento vai sempre para a thread dos cartazes; "so": "realce" fecha só o realce.
            bool soRealce = data.ValueKind == JsonValueKind.Object && data.TryGetProperty("so", out JsonElement so) && so.ValueKind == JsonValueKind.String && so.GetString() == "realce";
            NaThread(() => { if (soRealce) { grupo.FecharRealce(); return; } grupo.FecharTodos(); });
            return new { ok = true };
        }

        string? Campo(string k) =>
            data.ValueKind == JsonValueKind.Object && data.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

        if (!Permitido(false, RecursosTeste.Ligado)) return RecursosTeste.Recusa();
        string gdi = Campo("gdi") ?? "todas";             // "todas" ou "GDIn"
        var lang = Campo("lang") ?? "pt-BR";
        bool realce = data.ValueKind == JsonValueKind.Object && data.TryGetProperty("realce", out var rv) && rv.ValueKind == JsonValueKind.True;
        int? ms = null;
        // ms is set only when the value is a number that fits an Int32. Otherwise it stays null
        // for Prazo.
        if (data.ValueKind == JsonValueKind.Object && data.TryGetProperty("ms", out var mv) && mv.ValueKind == JsonValueKind.Number && mv.TryGetInt32(out int m)) ms = m;

        // "todas" skips this check. Any other value must give a nonzero NumeroDe.
        if (gdi != "todas" && NumeroDe(gdi) == 0) return new { ok = false, erro = "monitor" };
        int prazo = Prazo(ms, realce);

        List<Tela> displays;
        // Displays.List is round-tripped through JSON into Tela. Any failure ends the request with
        // erro "displays".
        try { displays = DeDisplays(JsonSerializer.SerializeToElement<object>(Displays.List())); }
        catch { return new { ok = false, erro = "displays" }; }

        SaidaMotor saida;
        try {
            var p = MotorPonte.Atual;
            saida = p == null ? LerSaida(false, false, false, null) : LerSaida(true, p.Conectado, p.SaidaAtiva, p.SaudeAtual);
        } catch { saida = new SaidaMotor(true, null, null, true); }

        // A leitura da interface tem prazo de 1,5 s: uma fila de janelas ocupada não pode travar o pedido.
        Ret? mesaLida = null;
        List<Ocupada>? locais = null;
        // The lambda runs through MainForm.OnUi. When it gets no answer within 1500 ms, lidos is
        // null.
        Tuple<Ret?, List<Ocupada>>? lidos = LerComPrazo(h => MainForm.OnUi(h), () => {
            Ret? mesaNoUi = null;
            var editorNoUi = MainForm.Principal;
            try {
                if (editorNoUi != null && !editorNoUi.IsDisposed) {
                    var b = Screen.FromControl(editorNoUi).Bounds;
                    mesaNoUi = new Ret(b.X, b.Y, b.Width, b.Height);
                }
            } catch { }
            return Tuple.Create(mesaNoUi, NossasJanelas(editorNoUi));
        }, 1500);
        mesaLida = lidos?.Item1;
        // Sem resposta da interface: uma ocupação sem monitor conhecido.
        locais = lidos?.Item2 ?? new List<Ocupada> {
            new("interface sem resposta", null) };
        var (escolhidas, falhas) = Escolher(displays, gdi, saida, mesaLida, locais);
        var cartazes = escolhidas.Select(t => Montar(t, EhDaMesa(t, mesaLida), lang, prazo)).ToList();
        // Counts open placards. It is changed on the placard thread and read by the watchdog
        // through Volatile.
        int lote = 0;
        // Os cartazes abrem na thread dos cartazes, fora da thread do pedido.
        NaThread(() => {
            var forms = cartazes.Select(c => (Form)new Janela(c, prazo, realce)).ToList();
            grupo.Abrir(forms, realce);
            foreach (var f in forms) {
                f.FormClosed += (_, _) => Interlocked.Decrement(ref lote); // fim por qualquer caminho: prazo, Close
                // The count rises before Show, so the watchdog never sees zero while a placard is
                // opening.
                Interlocked.Increment(ref lote);
                f.Show();
            }
        });
        // No watchdog is created when no screen was chosen.
        if (cartazes.Count > 0) {
            Seguranca? seg = null;
            // Watchdog: pede Close depois do prazo e, se ainda houver cartaz aberto, encerra a thread dos cartazes.
            seg = new Seguranca(prazo, () => Volatile.Read(ref lote) > 0,
                   () => { MainForm.Log("cartaz: prazo + 1 s com cartaz aberto; pedindo Close"); NaThread(grupo.FecharTodos); },
                   () => { ForcarSaida(); seg?.Dispose(); });
            // The watchdog is disposed in any case. With prazo 10000 that happens at 15000 ms, 2 s
            // after the forced exit step.
            _ = Task.Delay(prazo + 3000 + 2000).ContinueWith(_ => seg!.Dispose());
        }
        // Only failures with reason "saida" are reported, as GDI names.
        var falhasArr = falhas.Where(f => f.Item2 == "saida").Select(f => f.Item1.Gdi).ToArray();
        // duvida is true when the output is uncertain or any of our windows has an unknown
        // monitor, including the no-answer placeholder.
        bool assistida = saida.Duvida || locais.Any(o => o.Monitor == null);
        return new { ok = true, alvo = gdi, prazo, realce, duvida = assistida, saidaEmUso = falhasArr,
                     telas = displays.Select(t => new { t.Gdi, n = NumeroDe(t.Gdi), t.Nome, t.Principal }) };
    }

    /* Janelas visíveis do software que não são a mesa nem cartazes, com o monitor em que estão (null se não der para ler). */
    private static List<Ocupada> NossasJanelas(Form? principal) {
        var outras = new List<Ocupada>();
        try {
            foreach (var o in Application.OpenForms.Cast<Form>().ToArray()) {
                if (o == principal || o is Janela || o.IsDisposed || !o.Visible) continue;
                string t = o.Text.Contains("Palco") ? "palco"
                         : o.Text.Contains("mapping", StringComparison.OrdinalIgnoreCase) ? "mapping"
                         : o is MainForm ? "janela do app (simulador/plateia)" : "janela";
                // A window whose screen cannot be read still counts, with a null monitor.
                try { var b = Screen.FromControl(o).Bounds; outras.Add(new Ocupada(t, new Ret(b.X, b.Y, b.Width, b.Height))); }
                catch { outras.Add(new Ocupada(t, null)); }
            }
            if (MainForm.PalcoAberta && !outras.Any(o => o.Tipo == "palco")) outras.Add(new Ocupada("palco", null)); // palco aberto fora da lista: conta sem monitor
        } catch { outras.Add(new Ocupada("desconhecida", null)); }
        return outras;
    }

    /// <summary>
    /// The closer skips disposed forms and swallows Close errors, so one bad form does not stop the
    /// rest of the group.
    /// </summary>
    private static readonly Grupo<Form> grupo = new(f => { try { if (!f.IsDisposed) f.Close(); } catch { } });
    private static readonly object lk = new();

    private sealed class Janela : Form {
        public readonly Cartaz C;
        private readonly Ciclo ciclo;
        /// <summary>
        /// A WinForms timer, so it ticks on the placard thread. Each tick either closes the form or
        /// repaints the countdown.
        /// </summary>
        private readonly System.Windows.Forms.Timer tempo = new() { Interval = 250 };
        public Janela(Cartaz c, int prazo, bool realce) {
            C = c; ciclo = new Ciclo(Environment.TickCount64, prazo);
            FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.Manual; AutoScaleMode = AutoScaleMode.None;
            Bounds = new Rectangle(c.Caixa.X, c.Caixa.Y, c.Caixa.W, c.Caixa.H);
            Text = "DorveFen · " + c.Titulo; ShowInTaskbar = false; TopMost = true;
            BackColor = c.Mesa ? Color.FromArgb(20, 60, 30) : Color.FromArgb(18, 28, 60);
            DoubleBuffered = true; KeyPreview = true;
            tempo.Tick += (_, _) => {
                // Tique returns true once the deadline has passed.
                if (ciclo.Tique(Environment.TickCount64)) { grupo.Saiu(this); Close(); }
                else Invalidate();
            };
            // FecharTodos may already have closed this form, hence the IsDisposed check.
            KeyDown += (_, _) => { ciclo.Entrada(); grupo.FecharTodos(); if (!IsDisposed) Close(); }; // a aceitação fecha o grupo inteiro
            MouseDown += (_, _) => { ciclo.Entrada(); grupo.FecharTodos(); if (!IsDisposed) Close(); };
            DpiChanged += (_, e) => { e.Cancel = true; }; // mantém os Bounds físicos na mudança de DPI
            FormClosed += (_, _) => { tempo.Stop(); tempo.Dispose(); grupo.Saiu(this); };
            Shown += (_, _) => tempo.Start();
        }
        protected override bool ShowWithoutActivation => true;   // a busca só mostra, nunca rouba o foco
        protected override CreateParams CreateParams { get { var p = base.CreateParams; p.ExStyle = EstiloEx(p.ExStyle); return p; } }
        protected override void OnPaint(PaintEventArgs e) {
            var g = e.Graphics; g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            int W = ClientSize.Width, H = ClientSize.Height;
            // The width is at least 4 px. When H is 1080 it is 18.
            using var pen = new Pen(C.Mesa ? Color.LimeGreen : Color.DeepSkyBlue, Math.Max(4, H / 60));
            // Inset by half the pen width so the whole stroke stays inside the client area.
            g.DrawRectangle(pen, pen.Width / 2f, pen.Width / 2f, W - pen.Width, H - pen.Width);
            using var fTit = new Font("Segoe UI", Math.Max(20, H * 0.26f), FontStyle.Bold, GraphicsUnit.Pixel);
            using var fLin = new Font("Segoe UI", Math.Max(12, H * 0.065f), FontStyle.Regular, GraphicsUnit.Pixel);
            using var fGrd = new Font("Segoe UI", Math.Max(12, H * 0.07f), FontStyle.Bold, GraphicsUnit.Pixel);
            using var fRod = new Font("Segoe UI", Math.Max(11, H * 0.045f), FontStyle.Regular, GraphicsUnit.Pixel);
            var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Near };
            float y = H * 0.05f;
            g.DrawString(C.Titulo, fTit, Brushes.White, new RectangleF(0, y, W, fTit.Height * 1.2f), sf);
            y += fTit.Height * 1.1f;
            for (int i = 0; i < C.Linhas.Length; i++) {
                // Lines from index 3 on are drawn in bold gold.
                string ln = C.Linhas[i]; bool gd = i >= 3; var f = gd ? fGrd : fLin;
                g.DrawString(ln, f, gd ? Brushes.Gold : Brushes.Gainsboro, new RectangleF(0, y, W, f.Height * 1.3f), sf);
                y += f.Height * 1.15f;
            }
            // segundos restantes no lugar da duração pedida (arredondada para cima)
            string rod = C.Rodape.Replace(((ciclo.PrazoMs + 999) / 1000) + " s", ciclo.SegundosRestantes(Environment.TickCount64) + " s");
            g.DrawString(rod, fRod, Brushes.Silver, new RectangleF(0, H - fRod.Height * 1.8f, W, fRod.Height * 1.4f), sf);
        }
    }
}
