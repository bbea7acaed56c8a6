/*
 * Header of a vault encrypted in fixed-size blocks: format version, 65,536-byte default block,
 * length, region list and MAC string.
 */
namespace DorveFen.Banco;

/// <summary>
///Cabeçalho de um cofre cifrado por blocos.
/// </summary>
public sealed class CofreInfo
{
    public int V { get; set; } = 1;            // versão do formato do cofre
    public int Bloco { get; set; } = 65536;
    public long Tamanho { get; set; }
    public List<long[]> Regioes { get; set; } = new();
    public string Macs { get; set; } = "";
}
