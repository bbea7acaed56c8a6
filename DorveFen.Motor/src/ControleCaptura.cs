/*
 * Filters the capture state decided elsewhere: on each pause it closes the DDA for a wait that
 * doubles, then reopens it and holds "pausada" until a measurement arrives, and on the third pause
 * it switches the session to snapshot for good. Passo is called repeatedly with a time in seconds
 * from one clock. Eventos collects (kind, text) entries.
 */
using System.Globalization;

namespace DorveFen.Motor;

/// <summary>Controla a captura contínua da tela (DDA): fecha numa pausa, reabre com
/// espera crescente pra medir o Resolume e, depois de três pausas, passa a seguir
/// só pela foto.</summary>
public sealed class ControleCaptura
{
    public const double EsperaInicialS = 30;
    public const double EsperaMaxS = 240;
    public const int PausasMax = 3;
    public const string AvisoTres = "Resolume perdeu fluidez 3 vezes: a comparação seguiu só pela foto";

    public string ModoPedido { get; private set; } = "captura";
    public bool SnapshotForcado { get; private set; }
    public int Pausas { get; private set; }
    public bool Medindo { get; private set; }
    /// <summary>
    /// With PausasMax 3, only two closures happen: 30 s, then 60 s. The third pause forces snapshot
    /// before any 120 s wait.
    /// </summary>
    public double EsperaS = EsperaInicialS;
    /// <summary>
    /// -1 means open. Otherwise it is the absolute time, on the agoraS clock, when the DDA reopens.
    /// </summary>
    public double ReabreEm { get; private set; } = -1;
    public readonly List<(string, string)> Eventos = new();

    public bool Fechada => ReabreEm >= 0;
    public string Modo => ModoPedido == "snapshot" || SnapshotForcado ? "snapshot" : "captura";

    public bool DdaAberta(bool pausaUsuario) => Modo == "captura" && !Fechada && !pausaUsuario;

    public void Pedir(string modo)
    {
        var novo = modo == "snapshot" ? "snapshot" : "captura";
        if (novo == ModoPedido) return;
        ModoPedido = novo;
        if (novo == "snapshot")
        {
            // Clears any pending reopen and measurement. Pausas and EsperaS keep their values.
            ReabreEm = -1;
            Medindo = false;
            Eventos.Add(("modo", "modo só snapshot: DDA fechada, qps do Resolume não medido"));
            return;
        }
        Eventos.Add(("modo", SnapshotForcado
            ? "captura pedida, mas a sessão segue só pela foto (3 pausas)"
            : "modo captura da tela: DDA aberta (captura contínua)"));
    }

    /// <summary>Aplica o estado decidido e devolve (estado, motivo) efetivos.</summary>
    public (string, string) Passo(double agoraS, string estado, string motivo, bool medido)
    {
        // In snapshot mode, requested or forced, the decided state passes through unchanged.
        if (Modo != "captura") return (estado, motivo);
        var ci = CultureInfo.InvariantCulture;
        if (Fechada)
        {
            if (agoraS < ReabreEm)
                return ("pausada", string.Format(ci, "DDA fechada (pausa {0} de {1}): reabre em {2:0} s",
                    Pausas, PausasMax, ReabreEm - agoraS));
            // The reopening call still reports "pausada". Measurement continues over the following
            // calls.
            ReabreEm = -1;
            Medindo = true;
            Eventos.Add(("dda", string.Format(ci, "DDA reaberta para medir o Resolume (depois da pausa {0})", Pausas)));
            return ("pausada", "DDA reaberta: medindo o Resolume");
        }
        if (Medindo)
        {
            // While measuring, a non-paused state stays held as paused until medido. A "pausada"
            // state ends the measurement and counts as a new pause below.
            if (!medido && estado != "pausada") return ("pausada", "DDA reaberta: medindo o Resolume");
            Medindo = false;
        }
        if (estado != "pausada") return (estado, motivo);
        Pausas++;
        // SnapshotForcado makes Modo "snapshot", so every later call returns at the first check.
        if (Pausas >= PausasMax)
        {
            SnapshotForcado = true;
            Eventos.Add(("snapshot", AvisoTres + " (" + motivo + ")"));
            return (estado, motivo);
        }
        double espera = EsperaS;
        ReabreEm = agoraS + espera;
        EsperaS = Math.Min(EsperaMaxS, EsperaS * 2);
        Eventos.Add(("dda", string.Format(ci,
            "pausa {0} de {1}: DDA fechada (a saída do Resolume volta ao flip independente); reabre em {2:0} s — {3}",
            Pausas, PausasMax, espera, motivo)));
        return (estado, motivo);
    }
}
