namespace DorveFen.Nova.Classic;

/// <summary>
/// Mapeia o indexado em 0 do código a um rótulo de exibição UMA VEZ só, na
/// borda. "porta 1" e "receptora 1" são coisas diferentes (qual cabo da placa
/// contra qual posição na corrente). G1..Gn nomeia gabinetes.
/// </summary>
public static class Rotulo
{
    /// <summary>
    /// Takes a zero-based index; 0 shows as "porta 1".
    /// </summary>
    public static string Porta(int porta) => $"porta {porta + 1}";

    public static string Receptora(int ordem) => $"receptora {ordem + 1}";

    /// <summary>
    /// Rx(0, 2) gives "porta 1, receptora 3".
    /// </summary>
    public static string Rx(int porta, int ordem) => Porta(porta) + ", " + Receptora(ordem);

    /// <summary>Nomeia a ordem do plano/gabinete pelo rótulo do operador G1..Gn.</summary>
    public static string Gabinete(int ordemPlano) => $"G{ordemPlano + 1}";

    /// <summary>
    /// Sizes are shown unchanged, with no +1, joined by the multiplication sign × rather than the
    /// letter x.
    /// </summary>
    public static string Tamanho(int w, int h) => $"{w}×{h}";
}
