namespace DorveFen;

/// <summary>
/// Taxa do timecode. Os valores são o código de taxa de dois bits do MTC (MtcLeitor converte
/// direto): 0 = 24, 1 = 25, 2 = 30 drop frame (29,97), 3 = 30. O nome vai para a página.
/// </summary>
public enum TcTaxa { F24 = 0, F25 = 1, F30Df = 2, F30 = 3 }

/// <summary>Um rótulo de timecode: horas, minutos, segundos e quadro.</summary>
public readonly record struct TcTempo(int H, int M, int S, int F)
{
    /// <summary>HH:MM:SS:FF; no drop frame, ';' antes dos quadros.</summary>
    public string Texto(TcTaxa taxa) => $"{H:00}:{M:00}:{S:00}{(Timecode.EhDf(taxa) ? ';' : ':')}{F:00}";

    public override string ToString() => $"{H:00}:{M:00}:{S:00}:{F:00}";
}

/// <summary>
/// Contas do timecode: rótulo ↔ número do quadro no dia. No drop frame (29,97) os rótulos 00 e 01
/// pulam no começo de cada minuto, menos nos minutos múltiplos de 10: 17982 quadros a cada 10
/// minutos, 2 589 408 no dia.
/// </summary>
public static class Timecode
{
    private const int DfDezMinutos = 17982;   // 10 min em 29,97: 10·1800 − 9·2
    private const int DfMinuto = 1798;        // um minuto que pula dois rótulos

    /// <summary>Quadros por segundo do rótulo: 24, 25 ou 30 (também 30 no drop frame).</summary>
    public static int Nominal(TcTaxa t) => t switch { TcTaxa.F24 => 24, TcTaxa.F25 => 25, _ => 30 };

    /// <summary>Quadros por segundo de relógio: 30000/1001 no drop frame.</summary>
    public static double FpsReal(TcTaxa t) => EhDf(t) ? 30000.0 / 1001.0 : Nominal(t);

    public static bool EhDf(TcTaxa t) => t == TcTaxa.F30Df;

    public static long QuadrosPorDia(TcTaxa t) => EhDf(t) ? 24L * 6 * DfDezMinutos : 86400L * Nominal(t);

    /// <summary>Rótulo dentro do dia e da taxa; no drop frame, 00 e 01 não existem no segundo 0 dos
    /// minutos fora dos múltiplos de 10.</summary>
    public static bool Valido(TcTempo t, TcTaxa tx)
    {
        if (t.H < 0 || t.H > 23 || t.M < 0 || t.M > 59 || t.S < 0 || t.S > 59 || t.F < 0 || t.F >= Nominal(tx)) return false;
        return !(EhDf(tx) && t.S == 0 && t.F < 2 && t.M % 10 != 0);
    }

    /// <summary>
    /// Número do quadro no dia. A conta não confere o rótulo: um rótulo que a taxa não tem cai no
    /// quadro que a fórmula dá (no drop frame, 00:01:00;00 vira 1798, o mesmo que 00:00:59;28).
    /// </summary>
    public static long Quadros(TcTempo t, TcTaxa tx)
    {
        long minutos = t.H * 60L + t.M;
        long q = (minutos * 60 + t.S) * Nominal(tx) + t.F;
        return EhDf(tx) ? q - 2 * (minutos - minutos / 10) : q;
    }

    /// <summary>Rótulo do quadro n, com n trazido para dentro do dia (negativo volta da meia-noite).</summary>
    public static TcTempo De(long n, TcTaxa tx)
    {
        long dia = QuadrosPorDia(tx);
        n %= dia;
        if (n < 0) n += dia;
        if (EhDf(tx))
        {
            // Põe de volta os rótulos pulados: 18 por bloco de 10 min, mais 2 por minuto já
            // começado depois do primeiro do bloco.
            long m = n % DfDezMinutos;
            n += 18 * (n / DfDezMinutos) + (m >= 2 ? 2 * ((m - 2) / DfMinuto) : 0);
        }
        int nom = Nominal(tx);
        int f = (int)(n % nom);
        long s = n / nom;
        return new TcTempo((int)(s / 3600), (int)(s / 60 % 60), (int)(s % 60), f);
    }

    /// <summary>O rótulo n quadros depois (ou antes), dando a volta à meia-noite.</summary>
    public static TcTempo Soma(TcTempo t, long n, TcTaxa tx) => De(Quadros(t, tx) + n, tx);
}
