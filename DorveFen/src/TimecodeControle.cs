/*
 * Follows an external timecode, read as LTC from an audio input or as MTC from a MIDI port, and
 * fires the installed cues as frames pass. Ligar resets the shared state, opens the device, hooks
 * the decoder callbacks and only then starts the source. Each audio block or MIDI message is fed
 * to the decoder under lk; the frame callbacks record the last frame and collect the engine's
 * fires in pendentes, and the fires are taken and delivered outside the lock. Cues start disarmed
 * after every Ligar, and arming must pass the delivery check against the owner of the cue list.
 * Status reads a snapshot under the same lock.
 */
using System.Collections.Concurrent;

namespace DorveFen;

public sealed class TimecodeControle
{
    public const string TextoCanal = "Timecode só no canal de teste, com \"Recursos em teste\" ligado";
    public const string Convencoes = "LTC: agora = rótulo + 1 quadro; MTC: agora = montado + 2 quadros (a confirmar com gerador real; o atraso de cada disparo está no diário)";
    /// <summary>
    /// Anotar trims the log back to this many entries after each add, dropping the oldest first.
    /// </summary>
    public const int MaxDiario = 40;

    private readonly Func<string> lerEstado;
    private readonly EntregaMesa entrega;
    private readonly Action<string> log;
    private readonly Func<bool> podeLigar;
    private readonly IPlacaAudio audio;
    private readonly IPlacaMidi midi;
    private readonly Func<double> relogio;
    private bool ligado;
    private IFonteAudio fa;
    private IFonteMidi fm;
    private LtcDecodificador ltc;
    private MtcLeitor mtc;
    private TcTempo? ultimoAgora;
    private bool ultimoReverso;
    /// <summary>
    /// Counted up by Atualizar for every frame or locate and set back to zero by Ligar.
    /// </summary>
    private long quadros;
    private TcTempo offsetTempo;
    private bool offsetNegativo;
    private long disparosEnviados;
    private long recusadas;
    /// <summary>
    /// Guards every mutable field below, the decoders, the cue engine and pendentes. AoBlocoAudio
    /// and AoMidi hold it while feeding the decoders, and the frame callbacks write fields and
    /// pendentes without taking it themselves.
    /// </summary>
    private readonly object lk = new object();
    private readonly ConcurrentQueue<Linha> diario = new ConcurrentQueue<Linha>();
    private readonly TcMotorDeixas motor = new TcMotorDeixas();
    private string fonteNome = "";
    /// <summary>
    /// Stays F25 until the first frame arrives; Entregar uses it to turn frame delays into
    /// milliseconds and Status uses it to format the clock.
    /// </summary>
    private TcTaxa ultimaTaxa = TcTaxa.F25;
    /// <summary>
    /// NaN means no frame time has been seen since Ligar; for MTC, Status reads NaN as no signal
    /// yet.
    /// </summary>
    private double ultimoT = double.NaN;
    private string offsetTexto = "";
    /// <summary>
    /// Owner of the installed list, passed to every delivery check; empty when no list is
    /// installed.
    /// </summary>
    private string donoDeixas = "";
    /// <summary>
    /// Fires produced while a block or message is decoded, drained by Pegar before delivery.
    /// </summary>
    private readonly List<TcDisparo> pendentes = new List<TcDisparo>();

    /// <summary>
    /// Missing dependencies get inert defaults: no-op log, always allowed to switch on, devices
    /// that list nothing and never open, and a stopwatch clock.
    /// </summary>
    public TimecodeControle(Func<string> lerEstado, Action<string, string, string, string> enfileirar, Action<string> log = null, Func<bool> podeLigar = null, IPlacaAudio audio = null, IPlacaMidi midi = null, Func<double> relogio = null)
    {
        this.lerEstado = lerEstado;
        entrega = new EntregaMesa(lerEstado, enfileirar);
        this.log = log ?? (_ => { });
        this.podeLigar = podeLigar ?? (() => true);
        this.audio = audio ?? new PlacaAudioNenhuma();
        this.midi = midi ?? new PlacaMidiNenhuma();
        // The stopwatch starts here, so the default relogio counts seconds from construction.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        this.relogio = relogio ?? (() => sw.Elapsed.TotalSeconds);
    }

    public bool Ligado
    {
        get { lock (lk) return ligado; }
    }

    public bool Armado
    {
        get { lock (lk) return motor.Armado; }
    }

    public IReadOnlyList<TcDispositivo> DispositivosAudio() => audio.Listar();

    public IReadOnlyList<TcDispositivo> DispositivosMidi() => midi.Listar();

    /// <summary>
    /// Order matters: the channel check, then Desligar, then validation, so a bad config still
    /// leaves the previous source stopped. Errors come back as a Resultado with a short key instead
    /// of an exception.
    /// </summary>
    public Resultado Ligar(Config c)
    {
        if (!podeLigar())
        {
            log("timecode: recusado (só no canal de teste)");
            return new Resultado(false, "canal", TextoCanal);
        }
        Desligar();
        // Lowercased, so "LTC" and "Mtc" are both accepted; a null source is treated as empty and
        // rejected.
        string fonte = (c.Fonte ?? "").ToLowerInvariant();
        if (fonte != "ltc" && fonte != "mtc")
            return new Resultado(false, "fonte", "escolha LTC (áudio) ou MTC (MIDI)");
        if (!ParseOffset(c.Offset ?? "", out var off, out var neg, out var erro))
            return new Resultado(false, "offset", erro);
        if (string.IsNullOrEmpty(c.Dispositivo))
            return new Resultado(false, "dispositivo", fonte == "ltc" ? "escolha a entrada de áudio" : "escolha a porta MIDI");

        // Counters, offset and the engine reference are reset before any decoder exists, so the
        // first frame from the new source starts from a clean state with cues disarmed.
        lock (lk)
        {
            offsetTempo = off;
            offsetNegativo = neg;
            offsetTexto = c.Offset ?? "";
            ultimoAgora = null;
            ultimoT = double.NaN;
            quadros = 0;
            disparosEnviados = recusadas = 0;
            motor.Armar(false);
            motor.Reiniciar();
        }

        if (fonte == "ltc")
        {
            // A negative channel is clamped to 0.
            var (fonteAudio, msg) = audio.Abrir(c.Dispositivo, Math.Max(0, c.Canal));
            if (fonteAudio == null)
            {
                log("timecode: " + msg);
                return new Resultado(false, "abrir", msg);
            }
            var dec = new LtcDecodificador(fonteAudio.TaxaAmostragem);
            // The lambda captures dec so AoQuadroLtc can read the decoder's measured speed.
            dec.AoQuadro = q => AoQuadroLtc(q, dec);
            dec.AoPerder = () =>
            {
                lock (lk) motor.SemSinal();
                Anotar("sinal", "o sinal LTC sumiu");
            };
            // The decoder and source are published before Iniciar; otherwise AoBlocoAudio would
            // find ltc null and drop the first blocks.
            lock (lk)
            {
                ltc = dec;
                mtc = null;
                fa = fonteAudio;
                fonteNome = "ltc";
                ligado = true;
            }
            // Capture starts last; from here AoBlocoAudio runs on the source's own callbacks.
            fonteAudio.Iniciar(AoBlocoAudio);
        }
        else
        {
            // The port stamps each message from when it was opened; adding the clock read just
            // before opening puts the stamps on relogio()'s base, which Status compares them with.
            double abertura = relogio();
            var (fonteMidi, msg) = midi.Abrir(c.Dispositivo);
            if (fonteMidi == null)
            {
                log("timecode: " + msg);
                return new Resultado(false, "abrir", msg);
            }
            var leitor = new MtcLeitor();
            leitor.AoQuadro = AoQuadroMtc;
            leitor.AoPosicionar = AoPosicionarMtc;
            lock (lk)
            {
                mtc = leitor;
                ltc = null;
                fm = fonteMidi;
                fonteNome = "mtc";
                ligado = true;
            }
            // For example, a port opened at relogio() = 12.0 that stamps a message 0.3 s later
            // delivers it as 12.3.
            fonteMidi.Iniciar((m, t) => AoMidi(m, abertura + t));
        }
        log("timecode: ligado (" + fonte.ToUpperInvariant() + "), deixas desarmadas");
        Anotar("sistema", "ligado (" + fonte.ToUpperInvariant() + "); as deixas começam DESARMADAS");
        return new Resultado(true, "", "");
    }

    /// <summary>
    /// References are cleared under the lock and disposed outside it, with any exception from
    /// Dispose swallowed. Callbacks arriving after the clear find ltc and mtc null and return. It
    /// logs only when a source was open.
    /// </summary>
    public void Desligar()
    {
        IFonteAudio a;
        IFonteMidi b;
        lock (lk)
        {
            a = fa;
            b = fm;
            fa = null;
            fm = null;
            ligado = false;
            ltc = null;
            mtc = null;
            motor.Armar(false);
        }
        try { a?.Dispose(); } catch { }
        try { b?.Dispose(); } catch { }
        if (a != null || b != null)
            log("timecode: desligado");
    }

    /// <summary>
    /// Parses the CSV against the catalogue built from the current state without touching the
    /// installed cues.
    /// </summary>
    public TcImportacao Previa(string csv, TcTaxa taxa) =>
        TcCsv.Ler(csv, taxa, Osc.CatalogoDoEstado(lerEstado()));

    /// <summary>
    /// Replaces the engine's list and records its owner (null becomes empty); the armed state is
    /// left as it was.
    /// </summary>
    public void InstalarDeixas(IEnumerable<Deixa> deixas, string dono)
    {
        lock (lk)
        {
            motor.Definir(deixas);
            donoDeixas = dono ?? "";
        }
        Anotar("deixas", "lista de deixas trocada");
    }

    public void LimparDeixas()
    {
        lock (lk)
        {
            motor.Definir(Array.Empty<Deixa>());
            donoDeixas = "";
        }
        Anotar("deixas", "lista de deixas apagada");
    }

    /// <summary>
    /// Returns the refusal text, or null. Arming first asks entrega.Conferir about the list's
    /// owner, outside the lock; disarming is never refused. Arming while switched off also returns
    /// null, without arming or logging.
    /// </summary>
    public string Armar(bool on)
    {
        if (on)
        {
            string dono;
            lock (lk) dono = donoDeixas;
            string recusa = entrega.Conferir(dono);
            if (recusa != null)
            {
                Anotar("armar", "NÃO armou: " + recusa);
                return recusa;
            }
        }
        lock (lk)
        {
            if (!ligado && on)
                return null;
            motor.Armar(on);
        }
        Anotar("armar", on ? "deixas ARMADAS" : "deixas desarmadas");
        return null;
    }

    /// <summary>
    /// Resets the engine's reference so the cues are placed again from the next frame.
    /// </summary>
    public void Rebobinar()
    {
        lock (lk) motor.Reiniciar();
        Anotar("deixas", "referência refeita");
    }

    /// <summary>
    /// Text that does not parse is ignored and the old offset stays. The frame count is recomputed
    /// by Atualizar on the next frame.
    /// </summary>
    public void MudarOffset(string offset)
    {
        if (!ParseOffset(offset ?? "", out var t, out var neg, out _))
            return;
        lock (lk)
        {
            offsetTempo = t;
            offsetNegativo = neg;
            offsetTexto = offset ?? "";
            motor.Reiniciar();
        }
    }

    /// <summary>
    /// Empty or blank text is valid and means a zero offset. A single leading '+' or '-' is
    /// allowed, and ':' and ';' may be mixed. "-00:00:01;05" gives negativo true and (0,0,1,5).
    /// Frames up to 29 are accepted whatever the rate.
    /// </summary>
    public static bool ParseOffset(string s, out TcTempo t, out bool negativo, out string erro)
    {
        t = default;
        negativo = false;
        erro = "";
        s = s.Trim();
        if (s.Length == 0)
            return true;
        if (s[0] == '-')
        {
            negativo = true;
            s = s.Substring(1);
        }
        else if (s[0] == '+')
        {
            s = s.Substring(1);
        }
        var partes = s.Split(new[] { ':', ';' });
        if (partes.Length != 4
            || !int.TryParse(partes[0], out int h) || !int.TryParse(partes[1], out int m)
            || !int.TryParse(partes[2], out int seg) || !int.TryParse(partes[3], out int f)
            || h < 0 || h > 23 || m < 0 || m > 59 || seg < 0 || seg > 59 || f < 0 || f > 29)
        {
            erro = "offset precisa ser [-]HH:MM:SS:FF";
            return false;
        }
        t = new TcTempo(h, m, seg, f);
        return true;
    }

    /// <summary>
    /// The count is clamped to the buffer length. Decoding and draining happen under the lock;
    /// delivery happens after it is released.
    /// </summary>
    private void AoBlocoAudio(float[] b, int n)
    {
        List<TcDisparo> lista;
        lock (lk)
        {
            if (ltc == null)
                return;
            ltc.Processar(b.AsSpan(0, Math.Min(n, b.Length)));
            lista = Pegar();
        }
        Entregar(lista, "ltc");
    }

    /// <summary>
    /// Set as the decoder's AoQuadro. It records the frame, then passes it to the engine together
    /// with the decoder's speed, the jump flag and the frame time, adding any fires to pendentes.
    /// </summary>
    private void AoQuadroLtc(LtcQuadro q, LtcDecodificador dec)
    {
        Atualizar(q.Agora, q.Taxa, q.Reverso, q.FimSegundos);
        pendentes.AddRange(motor.Quadro(q.Agora, q.Taxa, q.Reverso, dec.Velocidade, q.Salto, q.FimSegundos));
    }

    /// <summary>
    /// Every byte of the message carries the same time stamp t, already shifted onto relogio()'s
    /// base by Ligar.
    /// </summary>
    private void AoMidi(byte[] msg, double t)
    {
        List<TcDisparo> lista;
        lock (lk)
        {
            if (mtc == null)
                return;
            foreach (byte by in msg)
                mtc.Byte(by, t);
            lista = Pegar();
        }
        Entregar(lista, "mtc");
    }

    /// <summary>
    /// MTC passes speed 1.0 and no jump flag to the engine.
    /// </summary>
    private void AoQuadroMtc(MtcQuadro q)
    {
        Atualizar(q.Agora, q.Taxa, q.Reverso, q.TSeg);
        pendentes.AddRange(motor.Quadro(q.Agora, q.Taxa, q.Reverso, 1.0, false, q.TSeg));
    }

    /// <summary>
    /// A locate is recorded as a forward frame. The offset is refreshed before Pousar so the engine
    /// places its reference with the current offset.
    /// </summary>
    private void AoPosicionarMtc(MtcQuadro q)
    {
        Atualizar(q.Tempo, q.Taxa, false, q.TSeg);
        motor.OffsetQuadros = OffsetEmQuadros(q.Taxa);
        motor.Pousar(q.Tempo, q.Taxa, q.TSeg);
        Anotar("locate", "localizou em " + q.Tempo.Texto(q.Taxa));
    }

    /// <summary>
    /// The offset is converted at the frame's own rate on every call, so a change of rate or a
    /// MudarOffset takes effect on the next frame.
    /// </summary>
    private void Atualizar(TcTempo agora, TcTaxa tx, bool rev, double t)
    {
        ultimoAgora = agora;
        ultimaTaxa = tx;
        ultimoReverso = rev;
        ultimoT = t;
        quadros++;
        motor.OffsetQuadros = OffsetEmQuadros(tx);
    }

    private long OffsetEmQuadros(TcTaxa tx)
    {
        // Counted like the cue and frame indices it is added to: at 25 fps, 00:00:01:05 is 1*25+5
        // = 30 frames (-30 if negative); in drop frame the skipped labels are left out too.
        long q = Timecode.Quadros(offsetTempo, tx);
        return offsetNegativo ? -q : q;
    }

    /// <summary>
    /// Returns null when nothing fired. Otherwise it returns a copy and clears pendentes, so
    /// Entregar can walk the list outside the lock.
    /// </summary>
    private List<TcDisparo> Pegar()
    {
        if (pendentes.Count == 0)
            return null;
        var lista = pendentes.ToList();
        pendentes.Clear();
        return lista;
    }

    /// <summary>
    /// Each fire is sent on its own, with the owner read fresh every time. A refusal is counted and
    /// logged. An event refusal also disarms the engine, but the fires already in this list are
    /// still attempted.
    /// </summary>
    private void Entregar(List<TcDisparo> l, string fonte)
    {
        if (l == null)
            return;
        foreach (var disparo in l)
        {
            // Two frames late at 25 fps gives 2·1000/25 = 80 ms; at 29.97 it gives about 66.7 ms.
            double atrasoMs = disparo.AtrasoQuadros * 1000.0 / Timecode.FpsReal(ultimaTaxa);
            // An empty cue label falls back to the cue's address.
            string nome = disparo.Deixa.Rotulo.Length > 0 ? disparo.Deixa.Rotulo : disparo.Deixa.Endereco;
            string dono;
            lock (lk) dono = donoDeixas;
            string recusa = entrega.Enviar(disparo.Deixa.Mensagem(), "tc:" + fonte, dono, out string destino);
            if (recusa != null)
            {
                Interlocked.Increment(ref recusadas);
                Anotar("recusada", $"{disparo.Deixa.Tempo} {nome}: {recusa}");
                if (EntregaMesa.EhRecusaDeEvento(recusa))
                {
                    lock (lk) motor.Armar(false);
                    Anotar("armar", "DESARMADAS: a lista é de outro evento");
                }
            }
            else
            {
                Interlocked.Increment(ref disparosEnviados);
                Anotar("disparo", $"{disparo.Deixa.Tempo} {nome} → {destino} (percebida {atrasoMs:0.#} ms depois do tempo da deixa)");
            }
        }
    }

    /// <summary>
    /// Entries are stamped in UTC; Status converts the stamp to Unix milliseconds.
    /// </summary>
    private void Anotar(string tipo, string texto)
    {
        diario.Enqueue(new Linha(DateTime.UtcNow, tipo, texto));
        while (diario.Count > MaxDiario)
            diario.TryDequeue(out _);
    }

    /// <summary>
    /// Builds the whole snapshot under lk, so the clock, counters and cue figures belong to the
    /// same moment.
    /// </summary>
    public object Status()
    {
        lock (lk)
        {
            bool on = ligado;
            string estado = "desligado";
            TcMedida medida = TcMedida.Vazia;
            TcSemaforo semaforo = TcSemaforo.Indefinido;
            object contadores = new { };
            double nivel = 0;
            double velocidade = 0;
            bool reverso = false;
            double agoraSeg = relogio();
            // LTC state, checked in order: no signal, searching until a good frame arrives,
            // reverse, locked, otherwise syncing.
            if (on && ltc != null)
            {
                medida = ltc.Medida;
                semaforo = TcJitter.Classificar(medida, TcJitter.LtcVerdeMs, TcJitter.LtcAmareloMs, 20);
                velocidade = ltc.Velocidade;
                nivel = ltc.NivelPico;
                estado = ltc.SemSinal ? "sem sinal"
                    : ltc.QuadrosOk == 0 ? "procurando o sinal"
                    : ultimoReverso ? "marcha à ré"
                    : ltc.Travado ? "travado"
                    : "sincronizando";
                reverso = ultimoReverso;
                contadores = new
                {
                    quadros = ltc.QuadrosOk,
                    invalidos = ltc.QuadrosInvalidos,
                    perdidos = ltc.QuadrosPerdidos,
                    saltos = ltc.Saltos,
                    reentradas = ltc.Reentradas,
                    suspeitos = ltc.Suspeitos,
                    bitsRejeitados = ltc.BitsRejeitados,
                    repetidos = ltc.Repetidos,
                };
            }
            else if (on && mtc != null)
            {
                medida = mtc.Medida;
                semaforo = TcJitter.Classificar(medida, TcJitter.MtcVerdeMs, TcJitter.MtcAmareloMs, 20);
                velocidade = 1.0;
                // The last MTC frame time is compared with relogio(); a frame at 10.2 s read at
                // 10.8 s is 0.6 s old, which counts as no signal.
                bool semSinal = double.IsNaN(ultimoT) || agoraSeg - ultimoT > 0.5;
                // "Searching" only while no full cycle has completed and no frame time has been
                // seen.
                estado = mtc.CiclosCompletos == 0 && double.IsNaN(ultimoT) ? "procurando o sinal"
                    : semSinal ? "sem sinal"
                    : mtc.Reverso ? "marcha à ré"
                    : "travado";
                reverso = mtc.Reverso;
                contadores = new
                {
                    ciclos = mtc.CiclosCompletos,
                    descartados = mtc.CiclosDescartados,
                    pecasPerdidas = mtc.PecasPerdidas,
                    paradas = mtc.Paradas,
                    fullFrames = mtc.FullFrames,
                };
            }
            // MTC limits are reported only for an MTC source; LTC limits are used otherwise,
            // including when switched off.
            bool ehMtc = fonteNome == "mtc";
            // The clock shows dashes until the first frame; the log comes newest first.
            return new
            {
                ok = true,
                on,
                fonte = fonteNome,
                estado,
                podeLigar = podeLigar(),
                armado = motor.Armado,
                evento = donoDeixas,
                eventoAtual = entrega.EventoAtual(),
                relogio = ultimoAgora.HasValue ? ultimoAgora.Value.Texto(ultimaTaxa) : "--:--:--:--",
                taxa = ultimaTaxa.ToString(),
                reverso,
                velocidade = Math.Round(velocidade, 3),
                nivel = Math.Round(nivel, 3),
                offset = offsetTexto,
                medida = new
                {
                    amostras = medida.Amostras,
                    mediaMs = medida.MediaMs,
                    desvioMs = medida.DesvioMs,
                    p99Ms = medida.P99Ms,
                    maxMs = medida.MaxMs,
                    derivaPpm = medida.DerivaPpm,
                },
                semaforo = semaforo.ToString().ToLowerInvariant(),
                limites = new
                {
                    verdeMs = ehMtc ? TcJitter.MtcVerdeMs : TcJitter.LtcVerdeMs,
                    amareloMs = ehMtc ? TcJitter.MtcAmareloMs : TcJitter.LtcAmareloMs,
                    aCalibrar = true,
                },
                contadores,
                deixas = new
                {
                    total = motor.Total,
                    disparadas = motor.Disparadas,
                    enviadas = Interlocked.Read(ref disparosEnviados),
                    recusadas = Interlocked.Read(ref recusadas),
                    ignoradas = motor.Ignoradas,
                    perdidas = motor.Perdidas,
                    saltos = motor.Saltos,
                },
                acoes = entrega.Acoes,
                convencoes = Convencoes,
                diario = diario.ToArray()
                    .OrderByDescending(l => l.Quando)
                    .Select(l => new
                    {
                        ms = new DateTimeOffset(l.Quando, TimeSpan.Zero).ToUnixTimeMilliseconds(),
                        tipo = l.Tipo,
                        texto = l.Texto,
                    })
                    .ToArray(),
            };
        }
    }

    /// <summary>
    /// Canal is used only for LTC, and Offset goes through ParseOffset.
    /// </summary>
    public sealed record Config(string Fonte, string Dispositivo, int Canal, string Offset);

    /// <summary>
    /// Erro is a short key such as "canal", "fonte", "offset", "dispositivo" or "abrir", empty on
    /// success; ErroTexto is the message shown to the user.
    /// </summary>
    public sealed record Resultado(bool Ok, string Erro, string ErroTexto);

    public sealed record Linha(DateTime Quando, string Tipo, string Texto);

    /// <summary>
    /// Default when no audio card is given. It lists nothing and Abrir always fails with a message,
    /// so Ligar returns "abrir".
    /// </summary>
    private sealed class PlacaAudioNenhuma : IPlacaAudio
    {
        public IReadOnlyList<TcDispositivo> Listar() => Array.Empty<TcDispositivo>();

        public (IFonteAudio, string) Abrir(string id, int canal) => (null, "sem captura de áudio nesta versão");
    }

    /// <summary>
    /// MIDI counterpart of PlacaAudioNenhuma: it lists nothing and never opens a port.
    /// </summary>
    private sealed class PlacaMidiNenhuma : IPlacaMidi
    {
        public IReadOnlyList<TcDispositivo> Listar() => Array.Empty<TcDispositivo>();

        public (IFonteMidi, string) Abrir(string id) => (null, "sem entrada MIDI nesta versão");
    }
}
