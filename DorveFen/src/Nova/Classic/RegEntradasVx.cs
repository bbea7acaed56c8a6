namespace DorveFen.Nova.Classic;

/// <summary>
/// Registradores de entrada das receptoras VC31x: seletor da fonte, EDID por entrada
/// e sinal medido (da ativa e por entrada).
/// </summary>
public static class RegEntradasVx
{
    /// <summary>Seletor "list of signal resource" — 2 B = fonte | 0x07 (ver SufixoSeletor).</summary>
    public const uint Seletor = 0x1341_0000;
    /// <summary>EDID da entrada — base do bloco, 256 B.</summary>
    public const uint DadosEdid = 0x1340_0000;
    /// <summary>Tamanho da LEITURA do EDID, por entrada.</summary>
    public const int TamEdid = 256;
    /// <summary>Byte baixo fixo do seletor.</summary>
    public const byte SufixoSeletor = 0x07;
    /// <summary>Sinal medido da entrada ativa — 16 B.</summary>
    public const uint SinalMedido = 0x1304_1400;
    /// <summary>Tamanho do SinalMedido.</summary>
    public const int TamSinalMedido = 0x10;
    /// <summary>Sinal por entrada: 32 B = uma linha de 16 B para cada fonte.
    /// Layout da LINHA: [0] cód (a fonte), [6..8] LARGURA u16 LE e [8..10] ALTURA u16 LE.</summary>
    public const uint SinalPorEntrada = 0x1306_0010;
    /// <summary>
    /// Two 16 B rows, one per source. EdidVx.SinalPorEntrada steps by half of this size, so
    /// changing it also changes the row stride.
    /// </summary>
    public const int TamSinalPorEntrada = 0x20;
    public static readonly byte[] SeletorVcanFinal = { 0xE0, 0x07 };
}
