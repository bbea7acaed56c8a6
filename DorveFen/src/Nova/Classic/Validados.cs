namespace DorveFen.Nova.Classic;

/// <summary>
/// As combinações processadora + receptoras em que um recurso ("camada", "giro") já foi conferido
/// no aparelho. Fora delas o recurso só anda com os Recursos em teste ligados.
/// </summary>
public static class Validados
{
    /// <summary>(processadora, modelo da receptora, recursos). Nenhuma conferida ainda.</summary>
    private static readonly (string Proc, string Rx, string[] Recursos)[] combinacoes = [];

    /// <summary>Os recursos validados para a processadora com estas receptoras: todas as
    /// receptoras têm de estar numa combinação validada; sem receptoras lidas, nenhum.</summary>
    public static IReadOnlyList<string> Recursos(string proc, IReadOnlyList<string>? rx)
    {
        if (rx is null || rx.Count == 0) return Array.Empty<string>();
        IEnumerable<string>? comuns = null;
        foreach (var r in rx)
        {
            var deste = combinacoes.Where(c => c.Proc.Equals(proc, StringComparison.OrdinalIgnoreCase) &&
                                               c.Rx.Equals(r, StringComparison.OrdinalIgnoreCase))
                                   .SelectMany(c => c.Recursos);
            comuns = comuns is null ? deste.ToList() : comuns.Intersect(deste).ToList();
        }
        return (comuns ?? []).Distinct().ToList();
    }

    /// <summary>O aviso quando a combinação não tem o recurso validado.</summary>
    public static string? Aviso(string proc, IReadOnlyList<string>? rx) =>
        Recursos(proc, rx).Count > 0 ? null
        : rx is null || rx.Count == 0
            ? $"As receptoras da {proc} ainda não foram lidas: camada e giro só com os Recursos em teste ligados."
            : $"A combinação {proc} + {TextoRx(rx)} ainda não foi conferida no aparelho: camada e giro só com os Recursos em teste ligados.";

    /// <summary>Os modelos das receptoras em texto; "?" quando não foram lidos.</summary>
    public static string TextoRx(IReadOnlyList<string>? rx) => rx is null || rx.Count == 0 ? "?" : string.Join("+", rx);
}
