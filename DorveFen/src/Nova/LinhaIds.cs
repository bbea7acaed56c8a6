namespace DorveFen.Nova;

/// <summary>O nome de cada linha de aparelhos no <see cref="Aparelho.Linha"/>.</summary>
public static class LinhaIds
{
    public const string Pro = "pro";
}
