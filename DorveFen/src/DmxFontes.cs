namespace DorveFen;

/// <summary>
/// Quem comanda cada universo (por protocolo e universo).
///
/// Regra: QUEM ESTÁ COMANDANDO, continua comandando — outra fonte só entra se trouxer prioridade
/// MAIOR ou o silêncio passar de 2,5 s. Da mesma fonte, um quadro com sequência igual ou pouco atrás
/// da última (até 19, em módulo 256) é descartado como fora de ordem.
/// </summary>
public sealed class DmxFontes
{
    /// <summary>
    /// Once a universe is silent longer than this, any source takes it, whatever its priority.
    /// </summary>
    public const long ExpiraMs = 2500;

    private readonly Dictionary<(string proto, int universo), Est> por = new();

    /// <summary>True se o quadro vem de quem tem a vez.</summary>
    public bool Aceita(DmxQuadro q, string fonte, long agoraMs, out string motivo)
    {
        motivo = "";
        lock (por)
        {
            var k = (q.Protocolo, q.Universo);
            if (!por.TryGetValue(k, out var e) || agoraMs - e.Visto > ExpiraMs)
            {
                // On a first frame or after expiry, the sender takes over and its sequence is
                // adopted unchecked.
                por[k] = new Est { Fonte = fonte, Prio = q.Prioridade, Seq = q.Sequencia, Visto = agoraMs };
                return true;
            }
            if (e.Fonte != fonte)
            {
                // The rival's priority must be strictly greater. At equal priority the current
                // holder keeps the universe.
                if (q.Prioridade > e.Prio)
                {
                    por[k] = new Est { Fonte = fonte, Prio = q.Prioridade, Seq = q.Sequencia, Visto = agoraMs };
                    return true;
                }
                motivo = "outra fonte já comanda este universo (prioridade " + e.Prio + ")";
                return false;
            }
            // A sequence of -1 means none. If either side has no sequence, the order check is
            // skipped.
            if (q.Sequencia >= 0 && e.Seq >= 0)
            {
                // The difference is wrapped to -128..127. Last 250, new 3 gives 9, accepted. Last
                // 10, new 5 gives -5, dropped. Last 10, new 200 gives -66, accepted.
                var d = unchecked((sbyte)(byte)(q.Sequencia - e.Seq));
                if (d <= 0 && d > -20) { motivo = "quadro fora de ordem"; return false; }
            }
            e.Seq = q.Sequencia;
            // The holder may lower its own priority, after which a rival only has to beat the new
            // value.
            e.Prio = q.Prioridade;
            e.Visto = agoraMs;
            return true;
        }
    }

    /// <summary>Solta todas as vagas na hora.</summary>
    public void Esquecer()
    {
        lock (por) por.Clear();
    }

    private sealed class Est { public string Fonte = ""; public int Prio; public int Seq = -1; public long Visto; }
}
