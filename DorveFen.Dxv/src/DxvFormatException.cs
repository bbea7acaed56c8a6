namespace DorveFen.Dxv;

/// <summary>Quadro DXV estruturalmente inválido (cabeçalho, seção de textura ou plano).</summary>
public sealed class DxvFormatException : Exception
{
    /// <summary>
    /// DxvApi passes this message on as the text of the last error.
    /// </summary>
    public DxvFormatException(string msg) : base(msg)
    {
    }
}
