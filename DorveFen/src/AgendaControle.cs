/*
 * Runs a schedule engine behind one operator switch. It can be on or off and armed or disarmed. It
 * installs CSV lists that have been checked against the current state's catalog, keeps the
 * accepted list on disk, and, on a one-second timer or on external Tick calls, hands each due
 * entry to EntregaMesa. The lock lk guards the on flag, the timer, the engine and the list owner.
 * The sent and refused counters use Interlocked, and the journal is a bounded concurrent queue.
 * Ligar must come first: until then Tick does nothing and arming is ignored, and Status reports a
 * snapshot of all of it.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Timer = System.Threading.Timer;

namespace DorveFen;

/// <summary>
/// A agenda como gesto de operador, na área experimental.
///
/// A agenda não chuta a página: comando que o evento não tem apenas se recusa.
/// No começo nada armada.
/// </summary>
public sealed class AgendaControle : IDisposable
{
    /// <summary>
    /// Returned by Ligar as the refusal message whenever podeLigar answers false.
    /// </summary>
    public const string TextoCanal = "Agenda só no canal de teste, com \"Recursos em teste\" ligado";

    /// <summary>
    /// Caps both the journal length and the length of the origin name built by Origem.
    /// </summary>
    public const int MaxDiario = 40;

    /// <summary>
    /// Read again on every Previa so each CSV is checked against the catalog of the state at that
    /// moment.
    /// </summary>
    private readonly Func<string> lerEstado;
    private readonly EntregaMesa entrega;
    private readonly Action<string> log;
    private readonly Func<bool> podeLigar;
    /// <summary>
    /// Injectable clock, UtcNow by default; pauses, ticks and Status all use it so tests can move
    /// time.
    /// </summary>
    private readonly Func<DateTimeOffset> relogio;
    /// <summary>
    /// When null, nothing is loaded or saved.
    /// </summary>
    private readonly string? arquivo;
    /// <summary>
    /// When false, no timer is created and Tick must be called from outside.
    /// </summary>
    private readonly bool comTimer;
    private readonly AgMotor motor;
    private readonly object lk = new();
    private Timer? timer;
    private bool ligado;
    private readonly ConcurrentQueue<Linha> diario = new();
    /// <summary>
    /// Empty until Instalar; Carregar does not restore it, so a list loaded from disk starts with
    /// no owner.
    /// </summary>
    private string donoLista = "";
    /// <summary>
    /// Changed with Interlocked outside lk, so Status reads them with Interlocked.Read.
    /// </summary>
    private long enviadas, recusadas;

    public AgendaControle(
        Func<string> lerEstado,
        Action<string, string, string, string> enfileirar,
        Action<string>? log = null,
        Func<bool>? podeLigar = null,
        Func<DateTimeOffset>? relogio = null,
        TimeZoneInfo? fuso = null,
        string? arquivo = null,
        bool comTimer = true)
    {
        this.lerEstado = lerEstado;
        entrega = new EntregaMesa(lerEstado, enfileirar);
        this.log = log ?? (_ => { });
        this.podeLigar = podeLigar ?? (() => true);
        this.relogio = relogio ?? (() => DateTimeOffset.UtcNow);
        this.arquivo = arquivo;
        this.comTimer = comTimer;
        motor = new AgMotor(fuso);
        // Runs before any caller can reach the object, so the engine is filled without taking lk.
        Carregar();
    }

    public bool Ligado { get { lock (lk) return ligado; } }

    public bool Armado { get { lock (lk) return motor.Armado; } }

    public int Total { get { lock (lk) return motor.Entradas.Count; } }

    public (bool ok, string mensagem) Ligar()
    {
        // Checked before the lock, so a refusal leaves the state untouched.
        if (!podeLigar())
        {
            log("agenda: recusada (só no canal de teste)");
            return (false, TextoCanal);
        }
        lock (lk)
        {
            // A second call is a no-op and does not restart the timer or disarm.
            if (ligado) return (true, "");
            ligado = true;
            motor.Armar(false);
            if (comTimer)
            {
                // First fires after one second, then every second; exceptions from Tick are
                // swallowed so the callback never throws.
                timer = new Timer(_ => { try { Tick(); } catch { } }, null, 1000, 1000);
            }
        }
        Anotar("sistema", "agenda ligada; começa DESARMADA (só vale com o DorveFen aberto e a tela Evento carregada)");
        log("agenda: ligada, desarmada");
        return (true, "");
    }

    public void Desligar()
    {
        Timer? t;
        lock (lk)
        {
            // The timer is taken and cleared under lk but disposed after release; a callback
            // already running then sees ligado false and returns.
            t = timer;
            timer = null;
            // The timer is cleared even when already off, and the early return skips the journal
            // and log entries.
            if (!ligado) return;
            ligado = false;
            motor.Armar(false);
            motor.PausarAte(null);
        }
        t?.Dispose();
        Anotar("sistema", "agenda desligada");
        log("agenda: desligada");
    }

    /// <summary>
    /// Calling it again after Desligar only reaches the early return.
    /// </summary>
    public void Dispose() => Desligar();

    /// <summary>
    /// Arma ou desarma. Só arma quando a lista confere: a tela atual tem de ser
    /// o evento dono da lista, do contrário o armar recusa e diz por quê.
    /// </summary>
    public string? Armar(bool on)
    {
        // Only arming is checked against the list owner, and the check runs outside lk; disarming
        // is always allowed.
        if (on)
        {
            string dono;
            lock (lk) dono = donoLista;
            var motivo = entrega.Conferir(dono);
            if (motivo != null)
            {
                Anotar("armar", "NÃO armou: " + motivo);
                return motivo;
            }
        }
        lock (lk)
        {
            // Arming while off returns null without arming and without a journal entry, so null
            // does not prove the engine is armed.
            if (!ligado && on) return null;
            motor.Armar(on);
        }
        Anotar("armar", on ? "agenda ARMADA: as ocorrências vão para a Mesa na hora" : "agenda desarmada");
        return null;
    }

    /// <summary>
    /// Parses only: nothing is installed or saved.
    /// </summary>
    public AgImportacao Previa(string csv) => AgCsv.Ler(csv, Osc.CatalogoDoEstado(lerEstado()));

    /// <summary>Instala uma lista já conferida. Troca a agenda e guarda em disco.</summary>
    public int Instalar(string csv, string dono)
    {
        var imp = Previa(csv);
        var boas = imp.Validas;
        lock (lk)
        {
            // Only valid rows reach the engine; a null owner is stored as empty.
            motor.Definir(boas);
            donoLista = dono ?? "";
        }
        // Saves the raw CSV, invalid rows included, when at least one row is valid; with none, the
        // saved file is deleted.
        Guardar(boas.Count > 0 ? csv : "");
        Anotar("lista", $"lista trocada: {boas.Count} entradas");
        return boas.Count;
    }

    public string ExportarCsv()
    {
        lock (lk) return AgCsv.Exportar(motor.Entradas);
    }

    public void Limpar()
    {
        lock (lk)
        {
            motor.Definir(Array.Empty<AgEntrada>());
            donoLista = "";
        }
        Guardar("");
        Anotar("lista", "lista apagada");
    }

    private void Carregar()
    {
        try
        {
            if (arquivo == null || !File.Exists(arquivo)) return;
            // Parsed with a null catalog, unlike Previa; any read or parse failure leaves the list
            // empty.
            var imp = AgCsv.Ler(File.ReadAllText(arquivo), null);
            motor.Definir(imp.Validas);
        }
        catch { }
    }

    private void Guardar(string csv)
    {
        if (arquivo == null) return;
        try
        {
            // An empty string means delete the saved list.
            if (csv.Length == 0)
            {
                if (File.Exists(arquivo)) File.Delete(arquivo);
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(arquivo)!);
            // Written as UTF-8 without a byte-order mark.
            File.WriteAllText(arquivo, csv, new UTF8Encoding(false));
        }
        catch (Exception e) { log("agenda: não consegui guardar a lista: " + e.Message); }
    }

    public void PausarPor(int minutos)
    {
        // The duration is clamped to 1–1440 minutes: PausarPor(0) pauses 1 minute and
        // PausarPor(5000) pauses 1440.
        lock (lk) motor.PausarAte(relogio().AddMinutes(Math.Clamp(minutos, 1, 1440)));
        Anotar("pausa", $"agenda pausada por {Math.Clamp(minutos, 1, 1440)} min: as ocorrências desse período se perdem");
    }

    public void Retomar()
    {
        lock (lk) motor.PausarAte(null);
        Anotar("pausa", "pausa cancelada");
    }

    public void PularProxima()
    {
        AgMotor.Evento? ev;
        lock (lk) ev = motor.PularProxima(relogio());
        Anotar("pulada", ev?.Texto ?? "nada para pular");
    }

    public void Tick()
    {
        AgMotor.Evento[] evs;
        lock (lk)
        {
            if (!ligado) return;
            // Events are copied under lk, then delivered outside it, so a slow delivery does not
            // block the other methods.
            evs = motor.Tick(relogio()).ToArray();
        }
        foreach (var e in evs)
        {
            switch (e.Tipo)
            {
                case AgMotor.Tipo.Disparo:
                    string dono;
                    // The owner is read again for each firing because Instalar or Limpar may
                    // change it between events.
                    lock (lk) dono = donoLista;
                    // The origin is "ag:" plus the cleaned entry name, capped at 40 characters by
                    // Origem.
                    var motivo = entrega.Enviar(e.Entrada!.Mensagem(), "ag:" + Origem(e.Entrada.Nome), dono, out _);
                    if (motivo != null)
                    {
                        Interlocked.Increment(ref recusadas);
                        Anotar("recusada", e.Entrada.Nome + ": " + motivo);
                        // Only refusals caused by the event disarm; any other refusal counts as
                        // refused but keeps the agenda armed.
                        if (EntregaMesa.EhRecusaDeEvento(motivo))
                        {
                            // A tela saiu do evento: a lista é de outro, e a agenda se desarma.
                            lock (lk) motor.Armar(false);
                            Anotar("armar", "agenda DESARMADA: a lista é de outro evento");
                        }
                    }
                    else
                    {
                        Interlocked.Increment(ref enviadas);
                        Anotar("disparo", e.Texto);
                    }
                    break;
                case AgMotor.Tipo.Perdida: Anotar("perdida", e.Texto); break;
                case AgMotor.Tipo.Pausada: Anotar("pausada", e.Texto); break;
                case AgMotor.Tipo.Ignorada: Anotar("ignorada", e.Texto); break;
                case AgMotor.Tipo.Relogio: Anotar("relogio", e.Texto); break;
            }
        }
    }

    private static string Origem(string nome)
    {
        // Drops control characters and colons, then trims: "  Abertura:\tGeral " becomes
        // "AberturaGeral".
        var limpo = new string(nome.Where(c => !char.IsControl(c) && c != ':').ToArray()).Trim();
        return limpo.Length <= MaxDiario ? limpo : limpo[..MaxDiario];
    }

    // ----- diário -----

    /// <summary>Uma linha do diário: quando, o quê e o detalhe.</summary>
    public sealed record Linha(DateTime Quando, string Tipo, string Texto);

    private void Anotar(string tipo, string texto)
    {
        // Timestamps are UTC; concurrent writers can briefly push the queue past 40 before it is
        // trimmed back.
        diario.Enqueue(new Linha(DateTime.UtcNow, tipo, texto));
        // Oldest lines are dequeued first until 40 remain.
        while (diario.Count > MaxDiario && diario.TryDequeue(out _)) { }
    }

    /// <summary>Estado para a UI da agenda.</summary>
    public object Status()
    {
        // Everything is read under lk, including the podeLigar and EventoAtual calls, so the
        // snapshot is consistent.
        lock (lk)
        {
            var agora = relogio();
            var tz = motor.Fuso;
            // Display times use the engine's time zone, while the countdowns use raw instants.
            var hj = TimeZoneInfo.ConvertTime(agora, tz);
            // Up to five upcoming firings; emSeg rounds, so 90.4 seconds away shows 90.
            var proximas = motor.Proximas(agora, 5).Select(p => new
            {
                nome = p.Item1.Nome,
                acao = p.Item1.AcaoId,
                quando = TimeZoneInfo.ConvertTime(p.Item2, tz).ToString("yyyy-MM-dd HH:mm:ss"),
                emSeg = (long)Math.Round((p.Item2 - agora).TotalSeconds),
                dias = AgCsv.DiasTexto(p.Item1),
            }).ToArray();
            // An anonymous object meant for serialization; the journal is sorted newest first,
            // with times as Unix milliseconds taken from the UTC timestamps.
            return new
            {
                ok = true,
                on = ligado,
                armado = motor.Armado,
                podeLigar = podeLigar(),
                evento = donoLista,
                eventoAtual = entrega.EventoAtual(),
                agora = hj.ToString("yyyy-MM-dd HH:mm:ss"),
                fuso = tz.DisplayName,
                fusoId = tz.Id,
                pausadoAte = motor.PausadoAte is { } pa ? TimeZoneInfo.ConvertTime(pa, tz).ToString("yyyy-MM-dd HH:mm:ss") : null,
                entradas = motor.Entradas.Select(e => new
                {
                    id = e.Id,
                    nome = e.Nome,
                    hora = e.HoraTexto,
                    dias = AgCsv.DiasTexto(e),
                    acao = e.AcaoId,
                    valor = e.Valor,
                    ativa = e.Ativa,
                }).ToArray(),
                total = motor.Entradas.Count,
                proximas,
                contadores = new
                {
                    disparadas = motor.Disparadas,
                    enviadas = Interlocked.Read(ref enviadas),
                    recusadas = Interlocked.Read(ref recusadas),
                    perdidas = motor.Perdidas,
                    ignoradas = motor.Ignoradas,
                    pausadas = motor.Pausadas,
                    puladas = motor.Puladas,
                    saltosRelogio = motor.SaltosRelogio,
                },
                acoes = entrega.Acoes,
                diario = diario.ToArray().OrderByDescending(l => l.Quando)
                    .Select(l => new { ms = new DateTimeOffset(l.Quando, TimeSpan.Zero).ToUnixTimeMilliseconds(), tipo = l.Tipo, texto = l.Texto })
                    .ToArray(),
            };
        }
    }
}
