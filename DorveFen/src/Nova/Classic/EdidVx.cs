namespace DorveFen.Nova.Classic;

/// <summary>
/// Leitura do EDID e do sinal medido por entrada das VC31.
/// 1) Seletor 2 B, onde o byte baixo repete o SUFIXO 07 e o byte alto é a fonte.
/// 2) EDID 256 B por entrada.
/// 3) Sinal medido: 16 B ([1..3]=W u16 LE, [3..5]=H, [5..7]=centi-Hz) e o bloco por fonte.
/// </summary>
public record EdidEntrada(int Codigo, string Estado, int W, int H, double Hz, double PixelMhz, string Nome, string? Erro = null);
public static class EdidVx
{
    static readonly byte[] Assinatura = { 0, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0 };
    /// <summary>
    /// 128 B covers the base block. The descriptor loop reads up to byte 125.
    /// </summary>
    public static bool EhEdid(byte[] d) => d is { Length: >= 128 } && d.AsSpan(0, 8).SequenceEqual(Assinatura);
    public static bool Zerado(byte[] d) => d != null && d.All(b => b == 0);
    /// <summary>
    /// Byte 1 must be the fixed 0x07 suffix, and byte 0 must be a known source code.
    /// </summary>
    public static bool SeletorValido(byte[] s) => s is { Length: 2 } && s[1] == RegEntradasVx.SufixoSeletor
        && ReceitasCamada.FontesVx1000.Contains(s[0]);
    public static EdidEntrada? Decodificar(int codigo, byte[] d)
    {
        if (!EhEdid(d)) return null;
        string nome = ""; EdidEntrada? det = null;
        for (int i = 0; i < 4; i++)
        {
            // Four 18 B descriptors start at byte 54. Their first two bytes are the pixel clock in
            // 10 kHz units, and zero marks a text descriptor.
            int o = 54 + 18 * i, clk = d[o] | d[o + 1] << 8;
            // Tag 0xFC holds the name: up to 13 characters, cut at 0x0A. Only the first name is
            // kept, and unprintable bytes become spaces.
            if (clk == 0) { if (d[o + 2] == 0 && d[o + 3] == 0xFC && nome == "") nome = new string(Enumerable.Range(o + 5, 13).Select(j => d[j]).TakeWhile(b => b != 0x0A).Select(b => b >= 32 && b < 127 ? (char)b : ' ').ToArray()).Trim(); continue; }
            if (det != null) continue; // vale o 1º bloco de tempo
            // These are 12-bit values: the low byte plus one nibble of byte 4 or byte 7.
            int hact = d[o + 2] | (d[o + 4] & 0xF0) << 4, hblk = d[o + 3] | (d[o + 4] & 0x0F) << 8;
            int vact = d[o + 5] | (d[o + 7] & 0xF0) << 4, vblk = d[o + 6] | (d[o + 7] & 0x0F) << 8;
            // Clock 14850 with totals 2200 × 1125 gives 60.00 Hz. A zero total gives 0.
            double hz = (hact + hblk) * (vact + vblk) == 0 ? 0 : Math.Round(clk * 10000.0 / ((hact + hblk) * (double)(vact + vblk)), 2);
            det = new EdidEntrada(codigo, "edid", hact, vact, hz, clk / 100.0, "");
        }
        // If there is a name but no timing descriptor, the result is still null.
        return det == null ? null : det with { Nome = nome };
    }
    public static string Texto(EdidEntrada e) => e.Estado switch
    {
        "edid" => $"{e.W}×{e.H}@{e.Hz:0.##}",
        "vazio" => "sem EDID", _ => "EDID não lido"
    };
    /// <summary>Sinal MEDIDO da entrada ativa: [1..3]=W u16 LE, [3..5]=H u16 LE,
    /// [5..7]=freq vertical em centi-Hz (5021 = 50,21 Hz).</summary>
    public static (int W, int H, double Hz)? SinalMedido(byte[]? s)
    {
        if (s is null || s.Length < 7) return null;
        int w = s[1] | s[2] << 8, h = s[3] | s[4] << 8, cent = s[5] | s[6] << 8;
        // A zero width or height means no signal, not a zero-size mode.
        return w <= 0 || h <= 0 ? null : (w, h, cent / 100.0);
    }
    /// <summary>Sinal por entrada (linhas de 16 B): [0] cód, [6..8] LARGURA u16 LE,
    /// [8..10] ALTURA u16 LE. Só entram fontes conhecidas com W e H maiores que zero.</summary>
    public static Dictionary<int, (int W, int H)> SinalPorEntrada(byte[]? s)
    {
        var r = new Dictionary<int, (int W, int H)>();
        // A trailing row shorter than 10 B is skipped. If a code repeats, the last row wins.
        for (int o = 0; s != null && o + 10 <= s.Length; o += RegEntradasVx.TamSinalPorEntrada / 2) // passo de 16 = 1 linha
            if (ReceitasCamada.FontesVx1000.Contains(s[o]) && (s[o + 6] | s[o + 7] << 8) > 0 && (s[o + 8] | s[o + 9] << 8) > 0)
                r[s[o]] = (s[o + 6] | s[o + 7] << 8, s[o + 8] | s[o + 9] << 8);
        return r; // ausente = sem sinal
    }
}
