using System;

namespace DorveFen;

public readonly record struct LtcQuadro(TcTempo Tempo, TcTaxa Taxa, bool Reverso,
                                        bool Travado, bool Salto,
                                        double FimAmostras, double FimSegundos)
{
    /// <summary>O que o codificador diz ser agora, ou seja, o próximo quadro.</summary>
    public TcTempo Agora => Reverso ? Tempo : Timecode.Soma(Tempo, 1, Taxa);
}

/// <summary>
/// Decodificador de Linear Timecode a partir de amostras de áudio.
/// Acompanha o envelope do sinal, detecta as bordas com histerese e valida a
/// palavra de sincronismo nos dois sentidos.
/// </summary>
public sealed class LtcDecodificador
{
    public const int TravarCom = 3;

    /// <summary>
    /// Pico a pico mínimo do envelope para tentar decodificar.
    /// </summary>
    public const double PisoPicoAPico = 0.02;

    public long QuadrosOk { get; private set; }
    /// <summary>Vezes que o sinal voltou depois de perdido.</summary>
    public long Reentradas { get; private set; }
    public long QuadrosInvalidos { get; private set; }
    public long QuadrosPerdidos { get; private set; }
    public long Saltos { get; private set; }
    public long BitsRejeitados { get; private set; }

    /// <summary>
    /// Quadros fora da janela esperada, guardados como candidatos a salto.
    /// </summary>
    public long Suspeitos { get; private set; }
    public long Repetidos { get; private set; }
    public bool Travado => travado && !perdeu;
    /// <summary>Sinal perdido.</summary>
    public bool SemSinal => perdeu;
    public TcTaxa Taxa => ultimaTaxa;
    public double PeriodoBitAmostras => periodo;
    /// <summary>Envelope positivo atual. Diagnóstico.</summary>
    public double NivelPico => Math.Max(0, (hi - lo) / 2);

    /// <summary>Tempo entre quadros, medido contra o período nominal.</summary>
    public TcMedida Medida => jitter.Medida(1.0 / Timecode.FpsReal(ultimaTaxa));

    /// <summary>Velocidade relativa à nominal: 1 no tempo real, 0 parado ou sem dado.</summary>
    public double Velocidade
    {
        get
        {
            var m = jitter.Medida(0);
            // This is the nominal period over the measured one: at 25 fps, a 40 ms mean gives 1.
            return (m.Amostras >= 4 && m.MediaMs > 0) ? 1.0 / (m.MediaMs / 1000.0 * Timecode.FpsReal(ultimaTaxa)) : 0;
        }
    }

    /// <summary>Intervalos entre bordas usados para estimar o período de bit.</summary>
    private const int Janela = 128;
    private readonly double fs;
    private readonly double aEnv;

    /// <summary>Chamado a cada quadro aceito.</summary>
    public Action<LtcQuadro>? AoQuadro;
    /// <summary>Chamado quando o sinal se perde.</summary>
    public Action? AoPerder;
    private readonly double[] janInt = new double[Janela];
    private readonly bool[] buf = new bool[80];
    private readonly TcJitter jitter = new(250);
    private long n;
    private double hi, lo;
    private int lado;
    private bool pend;
    private double x0, x1; private long n0, n1;
    private double ultimaBorda;
    private bool temBorda;
    private int ji, jcount;
    private int semQuadro;
    private double periodo;
    private bool curto;
    private int bitsValidos;

    private bool temUltimo, perdeu, ultimoRev;
    private bool travado;
    private TcTempo ultimo;
    private long ultimoIdx;
    private TcTaxa ultimaTaxa;
    private double ultimoFim;
    private int consecutivos;
    private long seqAbs;
    // Quadro rejeitado por salto, guardado: se o seguinte vier logo depois dele,
    // no mesmo sentido e na mesma taxa, foi salto real.
    private (TcTempo tempo, TcTaxa taxa, bool rev, double fim, long idx)? candidato;

    // Confirmação dupla de taxa: o período de bit sozinho não diferencia bem as taxas.
    private int maxF;
    private TcTaxa? taxaConf;
    private double periodoConf;
    public LtcDecodificador(int taxaDeAmostragem)
    {
        if (taxaDeAmostragem < 8000) throw new ArgumentOutOfRangeException(nameof(taxaDeAmostragem));
        fs = taxaDeAmostragem;
        aEnv = 1.0 / (0.100 * fs); // ~100 ms
    }

    public void Processar(ReadOnlySpan<float> amostras)
    {
        for (int i = 0; i < amostras.Length; i++)
            Amostra(amostras[i]);
        VerPerda();
    }

    private static readonly bool[] Sync =
    {
        false,false, true, true, true, true, true, true, true, true, true, true, true, true,false, true
    };

    private void Amostra(double x)
    {
        long i = n++;
        if (i == 0) { hi = lo = x; }
        // New peaks are taken at once and then decay toward the signal with about a 100 ms time
        // constant.
        if (x > hi) hi = x; else hi += (x - hi) * aEnv;
        if (x < lo) lo = x; else lo += (x - lo) * aEnv;
        double pp = hi - lo;
        if (pp < PisoPicoAPico)
        {
            // Sinal morto ou abaixo do mínimo decodificável: descarta o lado e a borda.
            lado = 0; temBorda = false; curto = false; bitsValidos = 0; return;
        }

        double meio = (hi + lo) * 0.5;
        // A crossing only counts once the signal passes the midline by 15% of peak to peak.
        double hist = pp * 0.15;

        if (lado == 0)
        {
            if (x > meio + hist) { lado = 1; pend = false; }
            else if (x < meio - hist) { lado = -1; pend = false; }
            return;
        }

        int lado2 = -lado;
        double nx = (x - meio) * lado2;

        if (nx <= 0) { x0 = x; n0 = i; pend = false; }
        else if (!pend) { x1 = x; n1 = i; pend = true; }

        if (nx > hist)
        {
            // The edge is placed by linear interpolation at the midline crossing, between the last
            // sample on the old side and the first past it, for a sub-sample position.
            double ponto = pend ? (n0 + (meio - x0) / (x1 - x0) * (n1 - n0)) : i;
            lado = lado2;
            pend = false;
            Borda(ponto);
        }
    }

    private void Borda(double t)
    {
        if (temBorda)
            Intervalo(t - ultimaBorda, t);
        ultimaBorda = t;
        temBorda = true;
    }

    private void Intervalo(double dt, double t)
    {
        janInt[ji] = dt;
        ji = (ji + 1) % Janela;
        if (jcount < Janela) jcount++;

        if (periodo <= 0)
        {
            if (jcount >= Janela) Estimar();
            return;
        }

        // The period is re-estimated after 300 edge intervals without an accepted frame.
        if (++semQuadro >= 300)
        {
            Estimar();
            semQuadro = 0;
            if (periodo <= 0) return;
        }

        double mult = dt / periodo;

        // In biphase mark, an interval near one bit period is a 0 and two near half a period make
        // a 1. A ratio outside 0.30–1.65 breaks the bit stream.
        if (mult < 0.30 || mult > 1.65)
        {
            Rejeitar();
            return;
        }

        // A full interval after an unpaired short one means the halves were misaligned, so the
        // bits gathered so far are dropped.
        if (mult >= 0.75)
        {
            if (curto)
            {
                curto = false;
                bitsValidos = 0;
                BitsRejeitados++;
            }
            periodo += (dt - periodo) * 0.08;
            Bit(false, t);
        }
        else
        {
            periodo += (2.0 * dt - periodo) * 0.04;
            if (curto)
            {
                curto = false;
                Bit(true, t);
            }
            else curto = true;
        }
    }

    private void Rejeitar()
    {
        BitsRejeitados++;
        curto = false;
        bitsValidos = 0;
    }

    /// <summary>
    /// The 128 intervals are sorted and the 32 shortest are averaged and doubled, since those are
    /// the half-bit intervals of 1 bits. At 48 kHz and 25 fps a bit is 48000/(80*25) = 24 samples,
    /// so the shortest sit near 12.
    /// </summary>
    private void Estimar()
    {
        var copia = (double[])janInt.Clone();
        Array.Sort(copia);
        int total = 32;
        double soma = 0;
        for (int k = 0; k < total; k++) soma += copia[k];
        double media = 2.0 * soma / total;
        // An implausible period is discarded. Setting jcount to half the window retries after 64
        // more intervals.
        if (media < 3 || media > fs / 200.0)
        {
            periodo = 0;
            jcount = Janela / 2;
            return;
        }
        periodo = media;
        curto = false;
        bitsValidos = 0;
        semQuadro = 0;
    }

    private void Bit(bool b, double t)
    {
        Array.Copy(buf, 1, buf, 0, 79);
        buf[79] = b;
        bitsValidos++;
        // The sync check waits for 80 bits since the last reset, so it never matches across stale
        // bits.
        if (bitsValidos < 80) return;

        bool ok = true, okRev = true;
        // Going forward, the sync word ends the 80-bit word. Played backwards, it arrives first
        // and bit-reversed.
        for (int i = 0; i < 16; i++)
        {
            if (buf[64 + i] != Sync[i]) ok = false;
            if (buf[i] != Sync[15 - i]) okRev = false;
        }

        if (ok) Palavra(false, t);
        else if (okRev) Palavra(true, t);
    }

    private bool B(int i, bool rev) => rev ? buf[79 - i] : buf[i];

    private int Campo(int ini, int len, bool rev)
    {
        int v = 0;
        for (int i = 0; i < len; i++)
            if (B(ini + i, rev)) v |= (1 << i);
        return v;
    }

    private void Palavra(bool rev, double fim)
    {
        int fu = Campo(0, 4, rev);
        int fd = Campo(8, 2, rev);
        int su = Campo(16, 4, rev);
        int sd = Campo(24, 3, rev);
        int mu = Campo(32, 4, rev);
        int md = Campo(40, 3, rev);
        int hu = Campo(48, 4, rev);
        int hd = Campo(56, 2, rev);
        bool df = B(10, rev);

        // These are BCD digits, least significant bit first. Combined values are checked again
        // below, since tens 2 and units 9 give hour 29.
        if (fu > 9 || su > 9 || mu > 9 || hu > 9 || fd > 2 || sd > 5 || md > 5 || hd > 2)
        {
            QuadrosInvalidos++;
            return;
        }

        var t = new TcTempo(hd * 10 + hu, md * 10 + mu, sd * 10 + su, fd * 10 + fu);
        if (t.H > 23 || t.M > 59 || t.S > 59) { QuadrosInvalidos++; return; }

        // Ao inverter o sentido, o maior F visto recomeça.
        if (temUltimo && rev != ultimoRev) maxF = 0;
        maxF = Math.Max(maxF, t.F);
        // Se o período mudou muito desde a confirmação, a taxa confirmada deixa de valer.
        if (taxaConf.HasValue && Math.Abs(periodo / periodoConf - 1) > 0.10)
        {
            taxaConf = null;
            maxF = t.F;
        }
        TcTaxa taxa;
        if (df)
            taxa = TcTaxa.F30Df;
        else
        {
            if (temUltimo && !perdeu)
            {
                // A wrap to F 0 reveals the frame count. Forward, 24 then 0 gives 25, and in
                // reverse 0 then 24 gives 25. Only 24, 25 and 30 confirm a rate.
                int passo = !rev
                    ? (t.F == 0 ? ultimo.F + 1 : 0)
                    : (ultimo.F == 0 ? t.F + 1 : 0);
                TcTaxa? deduzida = passo switch { 30 => TcTaxa.F30, 25 => TcTaxa.F25, 24 => TcTaxa.F24, _ => null };
                if (deduzida is { } nd)
                {
                    taxaConf = nd;
                    periodoConf = periodo;
                }
            }
            // Vale a taxa já confirmada; sem ela, estima pelo período.
            taxa = taxaConf ?? PorPeriodo();
        }

        if (!Timecode.Valido(t, taxa))
        {
            // Um F que não cabe na taxa confirmada a derruba.
            if (taxaConf.HasValue && t.F >= Timecode.Nominal(taxaConf.Value))
            {
                taxaConf = null;
                maxF = t.F;
            }
            QuadrosInvalidos++;
            return;
        }
        Aceitar(t, taxa, rev, fim);
    }

    private TcTaxa PorPeriodo()
    {
        // The rate is estimated from the bit period at 80 bits per frame. Rates that cannot hold
        // the highest F seen are excluded. A log ratio weighs speed-up and slow-down by the same
        // factor equally.
        double est = fs / (80.0 * periodo);
        double melhor = double.MaxValue;
        TcTaxa reg = maxF >= 25 ? TcTaxa.F25 : TcTaxa.F24;
        foreach (var (c, fps) in new[] { (TcTaxa.F24, 24.0), (TcTaxa.F25, 25.0), (TcTaxa.F30, 30.0) })
        {
            if (Timecode.Nominal(c) <= maxF) continue;
            double d = Math.Abs(Math.Log(est / fps));
            if (d < melhor) { melhor = d; reg = c; }
        }
        return reg;
    }

    /// <summary>
    /// This limit is in samples: the larger of half a second and 480 bit periods, which is six
    /// words. At 48 kHz and 25 fps it is max(24000, 11520) = 24000.
    /// </summary>
    private double LimitePerda => Math.Max(0.5 * fs, 480.0 * Math.Max(periodo, 1.0));

    private void Aceitar(TcTempo t, TcTaxa taxa, bool rev, double fim)
    {
        // A gap inside one audio block is caught here, because VerPerda only runs at the end of
        // each block.
        if (temUltimo && !perdeu && fim - ultimoFim > LimitePerda)
        {
            perdeu = true;
            travado = false;
            consecutivos = 0;
            jitter.Quebrar();
            AoPerder?.Invoke();
        }

        // Taxa recém-confirmada com outro número de quadros: reindexa o último quadro nela em vez de recomeçar.
        if (temUltimo && taxa != ultimaTaxa && taxaConf.HasValue && !perdeu
            && rev == ultimoRev && Timecode.Nominal(taxa) != Timecode.Nominal(ultimaTaxa)
            && Timecode.Valido(ultimo, taxa))
        {
            ultimaTaxa = taxa;
            ultimoIdx = Timecode.Quadros(ultimo, taxa);
        }

        if (!temUltimo || perdeu || rev != ultimoRev || taxa != ultimaTaxa)
        {
            // Primeiro quadro, volta do sinal, troca de sentido ou de taxa: recomeça.
            if (perdeu) Reentradas++;
            Reiniciar(t, taxa, rev, fim);
            Emitir(t, taxa, rev, false, false, fim);
            return;
        }

        long idx = Timecode.Quadros(t, taxa);
        long dia = Timecode.QuadrosPorDia(taxa);
        // This is the distance in the playback direction, brought into (-dia/2, dia/2]. C# % keeps
        // the dividend's sign, hence the correction.
        long diff = (idx - ultimoIdx) * (rev ? -1 : 1) % dia;
        if (diff < 0) diff += dia;
        if (diff > dia / 2) diff -= dia;

        // A held timecode refreshes ultimoFim, so it never counts as loss.
        if (diff == 0)
        {
            Repetidos++;
            ultimoFim = fim;
            bitsValidos = 0;
            return;
        }

        if (diff >= 1 && diff <= Timecode.Nominal(taxa))
        {
            if (diff > 1) QuadrosPerdidos += diff - 1;
            candidato = null;
            consecutivos++;
            travado = consecutivos >= TravarCom;
            seqAbs += diff;
            jitter.Adicionar(fim / fs, seqAbs);
            ultimo = t;
            ultimoIdx = idx;
            ultimoFim = fim;
            semQuadro = 0;
            // A whole new word must arrive before the next sync check.
            bitsValidos = 0;
            Emitir(t, taxa, rev, travado, false, fim);
            return;
        }

        // Fora da janela: se este quadro vem logo depois do candidato, foi salto real;
        // senão, este vira o candidato.
        if (candidato is { } cd && cd.rev == rev && cd.taxa == taxa)
        {
            long d = (idx - cd.idx) * (rev ? -1 : 1) % dia;
            if (d < 0) d += dia;
            if (d == 1)
            {
                Saltos++;
                Reiniciar(t, taxa, rev, fim);
                // This lets the next in-window frame restore the lock at once.
                consecutivos = TravarCom - 1;
                Emitir(t, taxa, rev, false, true, fim);
                return;
            }
        }

        candidato = (t, taxa, rev, fim, idx);
        Suspeitos++;
    }

    private void Reiniciar(TcTempo t, TcTaxa taxa, bool rev, double fim)
    {
        temUltimo = true;
        perdeu = false;
        ultimo = t;
        ultimoIdx = Timecode.Quadros(t, taxa);
        ultimaTaxa = taxa;
        ultimoRev = rev;
        ultimoFim = fim;
        consecutivos = 1;
        travado = false;
        candidato = null;
        jitter.Quebrar();
        seqAbs = 0;
        semQuadro = 0;
        bitsValidos = 0;
        maxF = t.F;
    }

    private void Emitir(TcTempo t, TcTaxa taxa, bool rev, bool trav, bool salto, double fim)
    {
        QuadrosOk++;
        AoQuadro?.Invoke(new LtcQuadro(t, taxa, rev, trav, salto, fim, fim / fs));
    }

    private void VerPerda()
    {
        if (temUltimo && !perdeu && n - ultimoFim > LimitePerda)
        {
            perdeu = true;
            travado = false;
            consecutivos = 0;
            jitter.Quebrar();
            AoPerder?.Invoke();
        }
    }
}
