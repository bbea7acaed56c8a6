/*
 * Parses the identification block read from the board's program register into a Programa record.
 * Bytes 4 to 7 give a binary version, and printable text from byte 8 on is matched by a regex that
 * pulls out an optional leading date, the model before "_FPGA" or "_MCU", and an optional "_V"
 * version suffix. The result is null when the buffer is too short or carries neither text nor
 * version.
 */
using System.Text.RegularExpressions;

namespace DorveFen.Nova.Classic;

/// <summary>
/// Identificacao do programa da placa, lida no registro 0x08000000: quatro bytes
/// de versao a partir do byte 4 e o texto do programa a partir do byte 8.
/// </summary>
public static class InfoReceptora
{
    public const uint RegPrograma = 0x08000000;
    public const int BytesPrograma = 256;

    public static Programa? Ler(byte[]? b)
    {
        // At least one text byte must follow the eight header bytes.
        if (b == null || b.Length < 9) return null;
        int fim = 8;
        while (fim < Math.Min(b.Length, 128) && b[fim] != 0 && b[fim] != 0xFF) fim++;
        var s = new System.Text.StringBuilder();
        for (int i = 8; i < fim; i++)
            if (b[i] >= 0x20 && b[i] < 0x7F) s.Append((char)b[i]);
        var texto = s.ToString().Trim();
        string? versao = (b[4] == 0 && b[5] == 0 && b[6] == 0 && b[7] == 0) ||
                         (b[4] == 0xFF && b[5] == 0xFF && b[6] == 0xFF && b[7] == 0xFF)
            ? null : $"V{b[4]}.{b[5]}.{b[6]}.{b[7]}";
        if (texto.Length == 0 && versao == null) return null;
        // [data ]modelo_FPGA|MCU[_Vversao]
        var m = ReTexto.Match(texto);
        string? modelo = m.Success ? m.Groups["modelo"].Value.Trim() : null;
        string? data = m.Success && m.Groups["data"].Success ? m.Groups["data"].Value : null;
        string? v = m.Success && m.Groups["v"].Success ? "V" + m.Groups["v"].Value : null;
        // The binary version wins over the text suffix: "2021-03-05 A8s_MCU_V4.6" with blank
        // version bytes gives model "A8s", date "2021-03-05" and firmware "V4.6".
        return new Programa(string.IsNullOrEmpty(modelo) ? null : modelo, versao ?? v, data, texto);
    }

    private static readonly Regex ReTexto = new(
        @"^(?:(?<data>\d{4}[.\-/]\d{1,2}[.\-/]\d{1,2})\s+)?(?<modelo>[A-Za-z0-9][A-Za-z0-9.\-+ ]*?)_(?:FPGA|MCU)(?![A-Za-z0-9])(?:_V(?<v>\d+(?:\.\d+)*))?",
        RegexOptions.CultureInvariant);

    public sealed record Programa(string? Modelo, string? Firmware, string? Data, string Texto);
}
