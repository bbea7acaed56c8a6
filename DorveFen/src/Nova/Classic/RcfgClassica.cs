using System.Text;
using System.Xml.Linq;

namespace DorveFen.Nova.Classic;

/// <summary>
/// O arquivo .rcfg das placas classicas: uma sequencia de blocos com
/// endereco e tamanho fixos.
/// </summary>
public static class RcfgClassica
{
    public const string Formato = "dorvefen-rcfg-classica";
    public const int Versao = 1;

    /// <summary>Bloco do .rcfg com a geometria do modulo.</summary>
    public const uint BlocoGabinete = 0x03004000;

    /// <summary>
    /// Each entry is an address and a size in bytes, in file order; the BlocoGabinete block is 2048
    /// bytes.
    /// </summary>
    public static readonly (uint Endereco, int Tamanho)[] Blocos =
    {
        (0x02000200, 512), (0x02000400, 512), (0x02000000, 512), (0x03000000, 384),
        (0x03000780, 68), (0x03000800, 2048), (0x03001000, 2048), (0x03001800, 2048),
        (0x03002000, 2048), (0x03002800, 2048), (0x03004000, 2048), (0x03004800, 2048),
        (0x03005000, 2048), (0x05000000, 2048), (0x06000200, 512), (0x06000000, 512),
        (0x0E000300, 256), (0x0E000200, 256), (0x0E000100, 256), (0x0E000000, 256),
        (0x0F000300, 256), (0x0F000200, 256), (0x0F000100, 256), (0x0F000000, 256),
        (0x10000000, 256), (0x13000000, 1024), (0x11000000, 1024), (0x1A000000, 256),
        (0x1B000400, 1024), (0x1B000000, 1024), (0x1C000000, 1024), (0x28000000, 256),
        (0x26000000, 256), (0x1B000000, 384), (0x16000000, 16),
    };

    /// <summary>Geometria do modulo. No .rcfg e um XML comprimido em LZMA.</summary>
    public sealed record Modulo(int Largura, int Altura, string Scan, string Decodificacao,
        int? Chip, int? Chips, int Modulos, int? DataGroup);

    /// <summary>Le a geometria de um bloco do .rcfg, como o de <see cref="BlocoGabinete"/>,
    /// ou null se nao bater.</summary>
    public static Modulo? LerModulo(byte[] bloco)
    {
        // A short block, or one not starting with 0x5D, returns null before decompression is
        // tried.
        if (bloco.Length < 14 || bloco[0] != 0x5D) return null;
        try
        {
            var xml = LzmaMini.Descomprimir(bloco, 65536);
            // A leading BOM character would make the XML parse fail.
            var doc = System.Xml.Linq.XDocument.Parse(System.Text.Encoding.UTF8.GetString(xml).TrimStart('\uFEFF'));
            // The match is on the local name only, so any XML namespace is ignored.
            var props = doc.Descendants().Where(e => e.Name.LocalName == "ModuleProperty").ToList();
            if (props.Count == 0) return null;
            // Geometry comes from the first ModuleProperty, and Modulos counts all of them.
            var p = props[0];
            // A missing element gives "", which makes Int return null.
            string V(string nome) => p.Descendants().FirstOrDefault(e => e.Name.LocalName == nome)?.Value ?? "";
            int? Int(string nome) => int.TryParse(V(nome), out var n) ? n : null;
            // A missing width or height becomes 0 and not null.
            return new Modulo(Int("ModulePixelCols") ?? 0, Int("ModulePixelRows") ?? 0,
                V("ScanType"), V("DecType"), Int("ChipCode"), Int("ChipNumber"),
                props.Count, Int("DataGroup"));
        }
        catch (Exception e) when (e is LzmaMini.ErroLzma or System.Xml.XmlException or ArgumentException)
        {
            // Only decompression, XML and argument errors become null; other exceptions propagate.
            return null;
        }
    }
}
