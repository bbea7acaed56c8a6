namespace DorveFen;

/// <summary>
/// O motor da agenda: cada entrada tem uma hora do dia no fuso LOCAL, e o par
/// (entrada, dia local) é resolvido no máximo uma vez.
///
/// Atraso: uma ocorrência percebida mais de ToleranciaSeg depois da hora é
/// perdida em vez de disparar.
///
/// Puro e testável: instante entra por parâmetro, não há relógio nem I/O aqui.
/// </summary>
public sealed class AgMotor
{
    /// <summary>Uma ocorrência percebida com atraso só executa até isto; mais
    /// velha que isto é PERDIDA.</summary>
    public const double ToleranciaSeg = 30;
    /// <summary>Rajada: mais que isto no mesmo segundo = algo errado. O excesso
    /// não dispara e é contado como perdido.</summary>
    public const int MaxPorSegundo = 20;

    readonly TimeZoneInfo tz;
    DateTimeOffset? ant;
    DateTimeOffset? pausadoAte;
    AgEntrada[] entradas = Array.Empty<AgEntrada>();
    /// <summary>
    /// The (Id, local day) pair is what limits each occurrence to once per day. Skipped, paused,
    /// ignored and lost occurrences are stored here too.
    /// </summary>
    readonly HashSet<(int Id, DateOnly Dia)> resolvidas = new();
    readonly Queue<DateTimeOffset> janela = new();

    public TimeZoneInfo Fuso => tz;
    public bool Armado { get; private set; }
    /// <summary>Entradas na ordem de CHEGADA (o quanto importa é o instante, não a posição).</summary>
    public IReadOnlyList<AgEntrada> Entradas => entradas;
    /// <summary>Hora UTC em que a pausa global termina (null = sem pausa).</summary>
    public DateTimeOffset? PausadoAte => pausadoAte;

    public long Disparadas { get; private set; }
    public long Perdidas { get; private set; }
    public long Ignoradas { get; private set; }
    public long Pausadas { get; private set; }
    public long Puladas { get; private set; }
    public long SaltosRelogio { get; private set; }

    public AgMotor(TimeZoneInfo? fuso = null) => tz = fuso ?? TimeZoneInfo.Local;

    /// <summary>Carrega as entradas. Zera as resoluções, a âncora do relógio e os contadores.</summary>
    public void Definir(IEnumerable<AgEntrada> lista)
    {
        // Clearing resolvidas lets reloaded entries fire again today if their time is still ahead.
        // Armed state, pause and SaltosRelogio are kept.
        entradas = lista.ToArray();
        resolvidas.Clear();
        ant = null;
        Disparadas = Perdidas = Ignoradas = Pausadas = Puladas = 0;
    }

    /// <summary>Arma ou desarma. Mudar o estado reancora o relógio (o próximo
    /// tick só marca o ponto de partida); desarmar também cancela a pausa.</summary>
    public void Armar(bool on)
    {
        // Only a real change reanchors, so arming twice keeps pending occurrences due.
        if (Armado != on) { Armado = on; ant = null; }
        if (!on) pausadoAte = null;
    }

    /// <summary>Pausa global até o instante informado (null = retomar já).</summary>
    public void PausarAte(DateTimeOffset? instante) => pausadoAte = instante?.ToUniversalTime();

    /// <summary>As próximas `n` ocorrências ainda não resolvidas depois de `agora`,
    /// em ordem de instante. Começa por ontem e olha dez dias.</summary>
    public IReadOnlyList<(AgEntrada E, DateTimeOffset Quando)> Proximas(DateTimeOffset agora, int n)
    {
        agora = agora.ToUniversalTime();
        var lista = new List<(AgEntrada, DateTimeOffset)>();
        var d0 = AgTempo.DiaLocal(agora, tz).AddDays(-1);
        // An entry whose next valid day lies beyond these ten days is not listed.
        for (var i = 0; i < 10; i++)
        {
            var dia = d0.AddDays(i);
            foreach (var e in entradas)
            {
                if (!e.ValeNoDia(dia) || resolvidas.Contains((e.Id, dia))) continue;
                var q = AgTempo.Instante(dia, e.Segundos, tz);
                if (q > agora) lista.Add((e, q));
            }
        }
        return lista.OrderBy(x => x.Item2).ThenBy(x => x.Item1.Id).Take(n).ToList();
    }

    /// <summary>Pula um horário pontualmente: a próxima ocorrência passa a contar
    /// como resolvida e nunca dispara.</summary>
    public Evento? PularProxima(DateTimeOffset agora)
    {
        var lista = Proximas(agora, 1);
        if (lista.Count == 0) return null;
        var (e, q) = lista[0];
        // Once marked, Tick treats the pair as handled and yields no event for it.
        resolvidas.Add((e.Id, AgTempo.DiaLocal(q, tz)));
        Puladas++;
        return new Evento(Tipo.Pulada, e, q, 0, $"{e.Nome}: ocorrência de {Local(q)} pulada pelo operador");
    }

    string Local(DateTimeOffset utc) => TimeZoneInfo.ConvertTime(utc, tz).ToString("yyyy-MM-dd HH:mm:ss");

    /// <summary>Um tick no instante UTC dado. Resolve o que passou entre o tick
    /// anterior e este, em ordem de instante (e de Id no empate).</summary>
    public IReadOnlyList<Evento> Tick(DateTimeOffset agoraUtc)
    {
        var b = agoraUtc.ToUniversalTime();
        var ev = new List<Evento>();
        // The first tick after construction, Definir or an arm change only anchors. Nothing before
        // it is resolved.
        if (ant is not { } a) { ant = b; return ev; }

        // Pairs already in resolvidas stay there, so replaying the interval after the clock goes
        // back fires nothing.
        if (b < a)
        {
            // Relógio andou para trás. Não dispara NADA e só reancora.
            SaltosRelogio++;
            ev.Add(new Evento(Tipo.Relogio, null, b, 0, $"o relógio voltou {(a - b).TotalSeconds:0.#} s: nada dispara de novo"));
            ant = b; return ev;
        }
        // A gap over 3 s is only reported; the interval is still resolved below. After a 120 s
        // jump, an occurrence 20 s before b fires and one 60 s before is lost.
        if ((b - a).TotalSeconds > 3)
        {
            // Hora acertada pra frente na mão, NTP corrigindo um desvio, wake de
            // sleep prolongado ou PC travado: o que passou de ToleranciaSeg se perde.
            SaltosRelogio++;
            ev.Add(new Evento(Tipo.Relogio, null, b, 0, $"o relógio andou {(b - a).TotalSeconds:0.#} s de uma vez (PC suspenso, travado ou hora acertada): o que passou de {ToleranciaSeg:0} s se perde"));
        }

        var d0 = AgTempo.DiaLocal(a, tz).AddDays(-1);
        var d1 = AgTempo.DiaLocal(b, tz).AddDays(1);
        // The scan covers at most 401 days. Older occurrences produce no event at all, not even
        // Perdida.
        if (d1.DayNumber - d0.DayNumber > 400) d0 = d1.AddDays(-400);   // proteção: ant antigo demais

        var dispar = new List<(AgEntrada E, DateOnly Dia, DateTimeOffset Q)>();
        for (var d = d0; d <= d1; d = d.AddDays(1))
            foreach (var e in entradas)
            {
                if (!e.ValeNoDia(d)) continue;
                var q = AgTempo.Instante(d, e.Segundos, tz);
                // The window is (a, b]. An occurrence exactly at a was handled by the previous
                // tick.
                if (q > a && q <= b && !resolvidas.Contains((e.Id, d))) dispar.Add((e, d, q));
            }
        foreach (var (e, dia, q) in dispar.OrderBy(x => x.Q).ThenBy(x => x.E.Id))
        {
            // The pair is marked before its outcome is decided, so ignored, paused, lost and fired
            // occurrences all use up that day.
            resolvidas.Add((e.Id, dia));
            var atraso = (b - q).TotalSeconds;
            // Agenda desarmada e pausa global vêm ANTES da tolerância de atraso.
            if (!Armado)
            { Ignoradas++; ev.Add(new Evento(Tipo.Ignorada, e, q, atraso, $"{e.Nome}: {Local(q)} passou com a agenda desarmada")); continue; }
            // The check is strict, so an occurrence exactly at the pause end still fires.
            if (pausadoAte is { } p && q < p)
            { Pausadas++; ev.Add(new Evento(Tipo.Pausada, e, q, atraso, $"{e.Nome}: {Local(q)} caiu na pausa e não volta")); continue; }

            if (atraso > ToleranciaSeg)
            { Perdidas++; ev.Add(new Evento(Tipo.Perdida, e, q, atraso, $"{e.Nome}: {Local(q)} perdida (percebida {atraso:0} s depois; o limite é {ToleranciaSeg:0} s)")); continue; }

            // Anti-rajada POR SEGUNDO: o que já explodiu antes de b sai da janela;
            // contagem >= MaxPorSegundo em (b-1s, b] significa que já houve tantos
            // disparos no mesmo segundo.
            while (janela.Count > 0 && (b - janela.Peek()).TotalSeconds >= 1) janela.Dequeue();
            if (janela.Count >= MaxPorSegundo)
            { Perdidas++; ev.Add(new Evento(Tipo.Perdida, e, q, atraso, $"{e.Nome}: {Local(q)} perdida (mais de {MaxPorSegundo} disparos no mesmo segundo)")); continue; }
            janela.Enqueue(b);
            Disparadas++;
            ev.Add(new Evento(Tipo.Disparo, e, q, atraso, $"{e.Nome}: {Local(q)} → {e.AcaoId} (percebida {atraso:0.#} s depois da hora)"));
        }

        // The pause clears itself at the first tick that reaches its end.
        if (pausadoAte is { } pp && b >= pp) pausadoAte = null;
        // Pruning starts only past 4000 keys. Pairs older than five days before d0 are then
        // forgotten.
        if (resolvidas.Count > 4000) resolvidas.RemoveWhere(k => k.Dia < d0.AddDays(-5));
        ant = b;
        return ev;
    }

    public enum Tipo { Disparo, Perdida, Pausada, Ignorada, Pulada, Relogio }
    public sealed record Evento(Tipo Tipo, AgEntrada? Entrada, DateTimeOffset Instante, double AtrasoSeg, string Texto);
}
