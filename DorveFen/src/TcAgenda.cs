namespace DorveFen;

/// <summary>Uma entrada da agenda: uma mensagem (endereco + valor) que dispara a uma hora do dia, numa data única ou
/// nos dias da semana escolhidos, opcionalmente dentro de uma gama de datas.
/// <para>"Ativa" suspende temporariamente sem apagar.</para></summary>
public sealed record AgEntrada(
    int Id,
    int Linha,
    string Nome,
    bool Ativa,
    int Segundos,                                  // segundos desde a meia-noite, em hora local
    int DiasSemana,                                // bit 0 = domingo .. bit 6 = sábado; data explícita sobrepõe
    DateOnly? Data,                                // data única
    DateOnly? De,                                  // gama de datas, inclusive
    DateOnly? Ate,
    IReadOnlyList<DateOnly> Excecoes,              // dias excluídos
    string Endereco,
    string Valor,
    string AcaoId)
{
    public const int TodosOsDias = 0b1111111;           // domingo .. sábado

    /// <summary>
    /// Numeric values are parsed with the invariant culture so that "1.5" is sent as a double.
    /// Anything else is sent as text, and an empty value sends no arguments.
    /// </summary>
    public Osc.Mensagem Mensagem() => new(Endereco,
        Valor.Length == 0 ? [] :
        double.TryParse(Valor, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double d) ? new object[] { d } : [Valor]);

    public string HoraTexto => $"{Segundos / 3600:00}:{Segundos / 60 % 60:00}:{Segundos % 60:00}";

    public bool ValeNoDia(DateOnly dia)
    {
        if (!Ativa || Excecoes.Contains(dia)) return false;
        // A single date overrides both the weekday bits and the date range.
        if (Data is { } ed) return dia == ed;
        if (De is { } a && dia < a) return false;
        if (Ate is { } d && dia > d) return false;
        // DayOfWeek numbers Sunday as 0, which matches bit 0, so Monday checks bit 1.
        return (DiasSemana >> (int)dia.DayOfWeek & 1) != 0;
    }
}

/// <summary>Tempo da agenda: converte dia + hora local num fuso horário para UTC. Horas inexistentes (passagem de hora)
/// avançam até ao primeiro minuto válido; horas ambíguas usam a primeira ocorrência.</summary>
public static class AgTempo
{
    public static DateTimeOffset Instante(DateOnly dia, int segundos, TimeZoneInfo tz)
    {
        // The clamp keeps the time inside the given day, so it never rolls over to the next date.
        DateTime local = dia.ToDateTime(TimeOnly.MinValue).AddSeconds(Math.Clamp(segundos, 0, 86_399));
        if (tz.IsInvalidTime(local))
        {
            // Hora inexistente: avança ao primeiro instante válido.
            var avancado = new DateTime(local.Year, local.Month, local.Day, local.Hour, local.Minute, 0, DateTimeKind.Unspecified);
            // Seconds are dropped and the time steps forward one minute at a time, for at most a
            // day, so a gap ending at 02:00 turns 01:30:20 into 02:00:00.
            for (int i = 0; i < 1440 && tz.IsInvalidTime(avancado); i++) avancado = avancado.AddMinutes(1);
            local = avancado;
        }
        // An ambiguous hour has two offsets, and the larger one gives the earlier UTC instant,
        // which is the first occurrence. For example, with offsets +1h and 0, 01:30 becomes 00:30
        // UTC.
        TimeSpan offset = tz.IsAmbiguousTime(local) ? tz.GetAmbiguousTimeOffsets(local).Max() : tz.GetUtcOffset(local);
        return new DateTimeOffset(local, offset).ToUniversalTime();
    }

    public static DateOnly DiaLocal(DateTimeOffset utc, TimeZoneInfo tz) => DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(utc, tz).DateTime);
}

/// <summary>Resultado da validação de uma linha do CSV: Ok, Aviso (válida mas notável) ou Erro.</summary>
public sealed record AgLinhaCsv(int Numero, string Texto, TcSituacaoLinha Situacao, string Motivo, AgEntrada? Entrada = null);

public sealed record AgImportacao(IReadOnlyList<AgLinhaCsv> Linhas, string Separador, bool TemCabecalho)
{
    /// <summary>Entradas das linhas válidas, incluindo as que têm aviso.</summary>
    public IReadOnlyList<AgEntrada> Validas => Linhas.Where(l => l.Entrada is not null && l.Situacao != TcSituacaoLinha.Erro).Select(l => l.Entrada!).ToList();
    public int Erros => Linhas.Count(l => l.Situacao == TcSituacaoLinha.Erro);
    public int Avisos => Linhas.Count(l => l.Situacao == TcSituacaoLinha.Aviso);
}
