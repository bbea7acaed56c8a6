namespace DorveFen.Banco;

/// <summary>O servidor pediu pra esperar (429): tentar de novo daqui a <see cref="TenteEm"/> segundos.</summary>
public sealed class LimiteBanco(int tenteEm) : Exception("limite do servidor: tente em " + tenteEm + " s")
{
    public int TenteEm { get; } = tenteEm;
}
