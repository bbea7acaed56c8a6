using System;

namespace DorveFen;

/// <summary>
/// Tela cheia que ninguém pediu: quando o tile está em tela cheia, o DorveFen pergunta à página e,
/// se a espera de <see cref="EsperaMs"/> acabar com o tile ainda em tela cheia, força a saída.
/// Sem WinForms: o estado, o aviso à página, a saída forçada e o disparo atrasado chegam como
/// funções — assim roda em teste, sem janela.
/// </summary>
public sealed class SaidaTelaCheia
{
    /// <summary>Quanto esperar pela página antes de forçar a saída da tela cheia.</summary>
    public const int EsperaMs = 700;

    private readonly Func<bool> emTelaCheia;            // o tile ESTÁ em tela cheia agora?
    private readonly Action avisarPagina;               // pergunta à página do tile
    private readonly Action forcarSaida;                // tira o tile da tela cheia
    private readonly Action<int, Action> agendar;       // dispara depois de N ms
    private readonly Func<long> relogioMs;
    private readonly Action<string>? log;

    private bool esperando;
    private long desde;

    /// <summary>Quantas vezes a espera de <see cref="EsperaMs"/> forçou a saída da tela cheia.</summary>
    public int Forcamentos { get; private set; }

    public SaidaTelaCheia(
        Func<bool> emTelaCheia,
        Action avisarPagina,
        Action forcarSaida,
        Action<int, Action> agendar,
        Func<long>? relogioMs = null,
        Action<string>? log = null)
    {
        this.emTelaCheia = emTelaCheia;
        this.avisarPagina = avisarPagina;
        this.forcarSaida = forcarSaida;
        this.agendar = agendar;
        // By default, milliseconds from TickCount64, which never goes backwards with the wall
        // clock.
        this.relogioMs = relogioMs ?? (() => Environment.TickCount64);
        this.log = log;
    }

    /// <summary>Só a janela principal atende; a de verificação não.</summary>
    public static bool DeveAtender(bool janelaPrincipal, bool verificacao) => janelaPrincipal && !verificacao;

    /// <summary>Se o tile está em tela cheia, avisa a página e agenda a saída forçada. Pedidos
    /// repetidos em menos de 2,1 s não abrem outra espera.</summary>
    public bool Pedir(string origem)
    {
        if (!emTelaCheia()) return false;
        long now = relogioMs();
        // While a wait is open, repeats within 2.1 s report true without asking the page again.
        // Once the scheduled callback clears esperando, the next request opens a new wait.
        if (esperando && now - desde < 2100) return true;
        esperando = true;
        desde = now;
        // A failing page notice is only logged. The forced exit is still scheduled.
        try { avisarPagina(); } catch (Exception ex) { log?.Invoke("tela cheia: aviso à página falhou: " + ex.Message); }
        agendar(EsperaMs, () =>
        {
            // A wait already ended by an earlier callback does nothing here.
            if (!esperando) return;
            esperando = false;
            if (!emTelaCheia()) return;        // já saiu da tela cheia
            Forcamentos++;
            log?.Invoke("tela cheia: saída forçada pelo " + origem + " (a página não respondeu)");
            // Exceptions from forcarSaida are not caught here; they reach whatever runs the
            // scheduled action.
            forcarSaida();
        });
        return true;
    }
}
