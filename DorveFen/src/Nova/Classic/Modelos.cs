namespace DorveFen.Nova.Classic;

/// <summary>O que uma placa classica declara: o id por USB, que e o que serve de chave, o nome, a linha de
/// firmware e o numero de portas.</summary>
public sealed record ModeloClassico(ushort Id, string Nome, string Linha, int Portas);

/// <summary>A tabela das 11 placas classicas, pelo id 25xxx que declaram.</summary>
public static class Modelos
{
    public const string LinhaProUsb = "pro-usb";

    public static IReadOnlyList<ModeloClassico> Todos => lista;

    private static readonly ModeloClassico[] lista =
    [
        new(25105, "VX400", "classica", 4),
        new(25102, "VX600", "classica", 6),
        new(25100, "VX1000", "classica", 10),
        new(25099, "VX16s", "classica", 16),
        new(25112, "VC2", "vc", 2),
        new(25113, "VC4", "vc", 4),
        new(25141, "VC4S", "vc", 4),
        new(25118, "VC6", "vc", 6),
        new(25109, "VC10", "vc", 10),
        new(25134, "VC16", "vc", 16),
        new(25114, "VC24", "vc", 24),
    ];

    /// <summary>
    /// Null when no classic entry has this id. The listed ids are distinct, so the first match is
    /// the only one.
    /// </summary>
    public static ModeloClassico? Achar(ushort id) => lista.FirstOrDefault(m => m.Id == id);

    /// <summary>Pelo id que a placa declara por USB: primeiro a tabela classica; os ids da serie Pro vem da
    /// tabela da Pro, com a linha trocada para <see cref="LinhaProUsb"/>.</summary>
    public static ModeloClassico? AcharUsb(ushort id)
    {
        var classico = Achar(id);
        // The classic table wins. An id in neither table returns null without consulting the Pro
        // table.
        if (classico is not null || !EhPro(id)) return classico;
        var pro = Suportados.PorId(id);
        // A Pro id that Suportados lacks still yields null. The queried id is kept, and Linha
        // marks entries reached this way.
        return pro is null ? null : new ModeloClassico(id, pro.Nome, LinhaProUsb, pro.Portas);
    }

    /// <summary>Os ids da serie Pro tratados pelo caminho classico por USB.</summary>
    private static readonly HashSet<ushort> pro = [25127, 25128, 25163, 25162, 25129, 25130, 25131, 25143, 25132];

    public static bool EhPro(ushort id) => pro.Contains(id);
}
