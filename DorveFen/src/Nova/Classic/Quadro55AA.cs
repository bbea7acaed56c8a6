namespace DorveFen.Nova.Classic;

/// <summary>
/// Um quadro 55 AA do protocolo que o produto da NovaStar fala com o receptor, já lido:
/// os campos do cabeçalho e o corpo (`Dados`). Operação 0 = leitura.
/// </summary>
public sealed class Quadro55AA
{
    public bool EhResposta { get; init; }
    public byte Ack { get; init; }
    public byte Sequencia { get; init; }
    public byte Origem { get; init; }
    public byte Destino { get; init; }
    public byte Tipo { get; init; }
    public byte Porta { get; init; }
    public ushort Receptora { get; init; }
    public byte Operacao { get; init; }
    public byte Reservado { get; init; }
    public uint Endereco { get; init; }
    public ushort Comprimento { get; init; }
    /// <summary>
    /// Any operation other than 0 counts as not a read.
    /// </summary>
    public bool EhLeitura => Operacao == 0;
    /// <summary>
    /// Empty when the initializer leaves it unset, so a frame without a body has zero-length Dados.
    /// </summary>
    public byte[] Dados { get; init; } = Array.Empty<byte>();
}
