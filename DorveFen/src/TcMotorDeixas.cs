using System;
using System.Collections.Generic;
using System.Linq;

namespace DorveFen;

/// <summary>Deixa que deve disparar agora e quantos quadros atrasada.</summary>
public readonly record struct TcDisparo(Deixa Deixa, long AtrasoQuadros);

/// <summary>
/// Corre a linha do tempo de um LTC e diz quais deixas disparar em cada batida.
/// Os tempos que não avançam não passam do último disparo — no caso do LTC é só
/// leitura repetida.
/// </summary>
public sealed class TcMotorDeixas
{
    /// <summary>Segundos sem LTC até tratar o quadro seguinte como retomada.</summary>
    public const double LimiteSemSinalSeg = 0.5;

    /// <summary>Mais deixas que isto num segundo e as seguintes ficam de fora.</summary>
    public const int MaxPorSegundo = 20;

    /// <summary>Quadros de recuo que a retomada aplica.</summary>
    public const int RecuoNoPouso = 3;

    private Deixa[] lista = Array.Empty<Deixa>();
    private long[] idx = Array.Empty<long>();
    private TcTaxa idxTaxa = TcTaxa.F25;
    private readonly Queue<double> janela = new();
    private bool idxValido;
    private bool temPrev;
    private bool recuoPendente;
    private long prev;
    private double prevT;
    private TcTaxa prevTaxa;

    /// <summary>
    /// Desarmado, as deixas que passam não disparam e contam em "Ignoradas".
    /// </summary>
    public bool Armado { get; private set; }

    public int Total => lista.Length;

    public void Definir(IEnumerable<Deixa> deixas)
    {
        // Cues sharing a time keep their line order.
        lista = deixas.OrderBy(d => (d.Tempo.H * 60 + d.Tempo.M) * 60 + d.Tempo.S)
                      .ThenBy(d => d.Tempo.F).ThenBy(d => d.Linha).ToArray();
        idxValido = false;
        Reiniciar();
        Ignoradas = Perdidas = 0;   // indicadores, não condição de parada
        Disparadas = 0;
    }

    /// <summary>Deixas na ordem que o motor usa para disparar.</summary>
    public IReadOnlyList<Deixa> Lista => lista;

    /// <summary>Se o estado muda, vale o novo e recomeça do LTC.</summary>
    public void Armar(bool on)
    {
        if (Armado != on)
        {
            Armado = on;
            Reiniciar();
        }
    }
    public long Disparadas { get; private set; }
    public long Ignoradas { get; private set; }
    public long Perdidas { get; private set; }
    public long Saltos { get; private set; }

    /// <summary>Desloca o LTC para o corpo da peça.</summary>
    public long OffsetQuadros { get; set; }

    /// <summary>Zera a referência; a próxima leitura vira o ponto.</summary>
    public void Reiniciar()
    {
        temPrev = false;
        recuoPendente = false;
    }

    /// <summary>LTC ausente: zera a referência; a próxima leitura recua alguns
    /// quadros para que a deixa no ponto de retomada caia.</summary>
    public void SemSinal()
    {
        temPrev = false;
        recuoPendente = true;
    }

    /// <summary>Põe a referência um quadro antes do tempo dado, para que a deixa
    /// nesse tempo dispare na próxima batida.</summary>
    public void Pousar(TcTempo tempo, TcTaxa tx, double tSeg)
    {
        if (!Timecode.Valido(tempo, tx))
        {
            return;
        }                     // quadro fora da hora do dia: não pousa

        long total = Timecode.QuadrosPorDia(tx);
        // The reference sits one frame before the target, wrapped into the day. Frame 0 with no
        // offset becomes total-1, and the next pass with diff 1 fires it.
        prev = Mod(Timecode.Quadros(tempo, tx) + OffsetQuadros - 1, total);
        prevT = tSeg;
        prevTaxa = tx;
        temPrev = true;
    }

    private static long Mod(long a, long m)
    {
        a %= m;
        return a < 0 ? a + m : a;
    }

    /// <summary>
    /// Uma passada no motor. Em reverso ou fora da velocidade nominal não dispara
    /// e recua na retomada. Devolve as deixas cobertas desde o quadro anterior.
    /// </summary>
    public IReadOnlyList<TcDisparo> Quadro(TcTempo agora, TcTaxa tx,
                                           bool reverso, double velocidade,
                                           bool pouso, double tSeg)
    {
        if (!Timecode.Valido(agora, tx))
        {
            return Array.Empty<TcDisparo>();
        }         // quadro fora da hora do dia: ignora

        long total = Timecode.QuadrosPorDia(tx);
        long atual = Mod(Timecode.Quadros(agora, tx) + OffsetQuadros, total);

        if (reverso || velocidade < 0.9 || velocidade > 1.1)
        {
            temPrev = false;
            recuoPendente = true;
            return Array.Empty<TcDisparo>();
        }

        if (!idxValido || idxTaxa != tx)
        {
            Calcular(tx);
        }

        bool salto = false, recuar = false;
        if (!temPrev || prevTaxa != tx)
        {
            // Primeiro quadro: não há o que cobrar do passado; recua se pendente.
            salto = true;
            recuar = recuoPendente || pouso;
        }
        else if (pouso || tSeg - prevT > LimiteSemSinalSeg)
        {
            salto = true;           // retomada: só dispara do ponto dela em diante
            recuar = true;          // com um recuo leve
        }
        else
        {
            // This is the shortest signed distance across midnight, in (-total/2, total/2]. Going
            // from the day's last frame to frame 0 reads as +1, not as a jump back.
            long diff = Mod(atual - prev, total);
            if (diff > total / 2)
            {
                diff -= total;
            }

            if (diff == 0)           // repetido: nada muda
            {
                // A held timecode refreshes prevT, so it never trips the LimiteSemSinalSeg
                // resumption.
                prevT = tSeg;        // mantém vivo
                return Array.Empty<TcDisparo>();
            }

            // A forward step of up to one nominal second counts as play and sweeps every frame it
            // skipped. A backward step or a longer one resumes instead.
            if (diff < 0 || diff > Timecode.Nominal(tx))
            {
                salto = true;         // regressão ou salto fora da janela: retoma
                recuar = true;
            }
        }

        if (salto)
        {
            if (temPrev)
            {
                // This only counts when a reference existed. The first frame after Reiniciar,
                // SemSinal or a stop is not a jump.
                Saltos++;
            }

            // A resumption rewinds the reference by RecuoNoPouso frames. With 3, the window covers
            // atual-2 through atual, so a cue on the landing frame still fires, up to 2 frames
            // late.
            prev = recuar ? Mod(atual - RecuoNoPouso, total) : atual;
            prevTaxa = tx;
            temPrev = true;
            recuoPendente = false;
        }

        long delta = Mod(atual - prev, total);

        var disparar = new List<TcDisparo>();

        for (int i = 0; i < lista.Length; i++)
        {
            if (idx[i] < 0)       // invalida: nunca dispara
            {
                continue;
            }

            // Cues fire in the window (prev, atual]. A cue exactly at prev has ini 0 because the
            // previous pass already covered it.
            long ini = Mod(idx[i] - prev, total);

            // A janela é em quadros e inclui o destino.
            if (ini < 1 || ini > delta)
            {
                continue;
            }

            if (!Armado)
            {
                Ignoradas++;
                continue;
            }

            // This is a sliding one-second window of fire times. A cue over MaxPorSegundo is
            // dropped and counted, not postponed.
            while (janela.Count > 0 && tSeg - janela.Peek() >= 1)
            {
                janela.Dequeue();
            }

            if (janela.Count >= MaxPorSegundo)
            {
                Perdidas++;
                continue;
            }

            janela.Enqueue(tSeg);
            Disparadas++;
            disparar.Add(new TcDisparo(lista[i], Mod(atual - idx[i], total)));
        }

        // The reference advances even past cues skipped while disarmed or over the cap, so those
        // cues are never retried.
        prev = atual;
        prevT = tSeg;
        return disparar;
    }

    private void Calcular(TcTaxa tx)
    {
        // A cue whose time does not fit this rate gets -1 and is skipped at firing.
        idx = lista.Select(d => Timecode.Valido(d.Tempo, tx) ? Timecode.Quadros(d.Tempo, tx) : -1L).ToArray();
        idxTaxa = tx;
        idxValido = true;
    }
}
