/*
 * Builds and vets register writes that rotate the image on VC30x receiving cards. PassoBloco
 * rewrites only the first byte of the rotation block read from the card. MontarCaminho2 replays
 * every block in BlocosCaminho2 with the values read from the card, changes only the rotation
 * byte, and inserts self-test and flag writes at fixed points. ProibidoGiro rejects any step that
 * is not an addressed receiver write, and Aplicar builds the one broadcast it lets through.
 */
namespace DorveFen.Nova.Classic;

/// <summary>
/// Giro / rotação da tela nas receptoras VC30x. Toda escrita do giro é endereçada por receptora;
/// para todas as receptoras só vai o comando de aplicar.
/// </summary>
public static class GiroClassico
{
    public const uint RegRotacao = 0x0200_009B;
    public const uint CabinetBaseInfo = 0x1600_0000;
    public const uint CabinetBaseInfoFlag = 0x0100_009D;
    public const byte ValorFlagCaminho2 = 0x05;
    public const uint SelfTestMode = 0x0200_0101;
    public const byte SelfTestInicio = 0x20;
    public const byte ValorAplicar = 0x00;
    public static readonly int[] Angulos = { 0, 90, 180, 270 };

    /// <summary>Mapeamento 0/90/180/270 ↔ 00/01/02/03.</summary>
    public static byte? Valor(int angulo) => angulo switch { 0 => 0x00, 90 => 0x01, 180 => 0x02, 270 => 0x03, _ => null };
    /// <summary>
    /// This is the inverse of Valor: 2 gives 180, and any value outside 0..3 gives null.
    /// </summary>
    public static int? Angulo(int valor) => valor is >= 0 and <= 3 ? valor * 90 : null;
    public const string Sentido = "↻ horário";
    public const string TextoConfirmacao = "Girar os gabinetes escolhidos: a imagem dessas placas muda na hora (não grava na memória)";
    public const string TextoConfirmacaoCaminho2 = "Caminho do NovaLCT: reescrever os parâmetros de cada placa escolhida com os valores lidos dela mesma, mais o comando 0x0100009D = 05";
    /// <summary>
    /// For 90 this yields "90° (↻ horário)"; zero gets no direction text.
    /// </summary>
    public static string Rotulo(int angulo) => angulo == 0 ? "0°" : $"{angulo}° ({Sentido})";

    public const string FormatoBackup = "dorvefen-backup-giro-classica";
    public const int TamBlocoRotacao = 100;
    public const string BlocoRotacaoCapturaHex = "00FF00000000000000005B075B075B075B070C00FFFFFFFF020005000508090A0B0C0D0E0F0607040502030001101112131415161718191A1B1C1D1E1F0001FF0C08000006FFFFFFFFFFFFFFFFC000AA01AA01AA01FFFFAAFFFF550055005500120000FF";
    public const string TextoPrecisaRcfg = "esta receptora precisa do arquivo de configuração (.rcfgx) para girar; envio de rcfg em pausa";
    public const string TextoPrecisaRcfgFrase = "Esta receptora precisa do arquivo de configuração (.rcfgx) para girar; envio de rcfg em pausa.";

    /// <summary>
    /// ProibidoGiro refuses any step that overlaps these ranges; each Tam is the byte count
    /// starting at Endereco.
    /// </summary>
    public static readonly (uint Endereco, int Tam, string Nome)[] DataGroups =
    {
        (0x0200_001B, 1, "PhysicalTotalDataGroupNum 0x0200001B"),
        (0x0200_001F, 2, "PointNumPerDrive 0x0200001F"),
        (0x0200_0022, 1, "LogicalTotalDataGroupNum 0x02000022"),
        (0x0200_01D6, 1, "0x020001D6 (16→8 junto com os data groups)"),
    };

    /// <summary>
    /// This list sets both what is read and the order of the writes in MontarCaminho2. The caller's
    /// map must hold every address listed here.
    /// </summary>
    public static readonly (uint Endereco, int Tam)[] BlocosCaminho2 =
    {
        (0x0200_04F4, 1), (0x0200_0501, 8), (0x0200_04FE, 3), (0x0200_044C, 1), (0x0200_0438, 6),
        (0x0200_04FC, 2), (0x0200_0000, 27), (0x0200_001C, 3), (0x0200_0021, 1), (0x0200_0023, 48),
        (0x0200_0054, 70), (0x0200_009B, 100), (0x0200_0130, 66), (0x0200_01D9, 1), (0x0200_018E, 4),
        (0x0200_019C, 1), (0x0200_01CA, 1), (0x0200_01A9, 1), (0x0200_01D8, 1), (0x0200_0192, 1),
        (0x0200_017C, 1), (0x0200_01F7, 2), (0x0200_01EA, 4), (0x0200_01FC, 1), (0x0200_01D3, 1),
        (0x0200_0105, 1), (0x0600_0387, 3), (0x1B00_0000, 384), (0x0600_03DE, 3), (0x0300_0800, 2048),
        (0x0200_0104, 1), (0x0600_03CA, 1), (0x0600_03D0, 3), (0x0E00_0000, 256), (0x0F00_0000, 256),
        (0x1000_0000, 256), (0x1A00_0000, 256), (0x0300_0000, 384), (0x0300_4000, 1197), (0x0300_2000, 16),
        (0x0300_5000, 16), (0x0300_0780, 68), (0x1600_0000, 16), (0x1C00_0100, 21), (0x2600_0000, 2),
        (0x0200_0176, 1), (0x0200_0100, 1), (0x0200_0102, 1), (0x0200_0106, 1), (0x0600_0200, 1),
    };

    /// <summary>
    /// Convert.FromHexString returns a new array on each call, so callers may change the result.
    /// </summary>
    public static byte[] BlocoRotacaoCaptura() => Convert.FromHexString(BlocoRotacaoCapturaHex);

    public static PassoEscrita PassoBloco(byte porta, ushort rx, byte valor, byte[] lido, string nome)
    {
        // The size must match exactly, so bytes 1..99 go back to the card unchanged.
        if (lido.Length != TamBlocoRotacao)
            throw new ArgumentException($"bloco 0x0200009B com {lido.Length} B (esperado {TamBlocoRotacao})");
        // The block is cloned so the caller's buffer keeps the value read from the card.
        var d = (byte[])lido.Clone();
        d[0] = valor;
        return new(TipoDestino.Receptora, porta, rx, RegRotacao, d,
            $"{nome} giro 0x0200009B = {valor:X2} (bloco de {TamBlocoRotacao} B lido da placa)", true, false, 1);
    }

    public static string? ProibidoGiro(PassoEscrita p)
    {
        if (p.Tipo != TipoDestino.Receptora) return "fora da receptora (o giro só escreve nas receptoras)";
        if (p.Endereco == 0x0100_0001 || p.Endereco == 0x0100_0011) return "gravação em flash";
        var proibido = GravadoresTela.Proibido(p);
        if (proibido != null) return proibido;
        // Data groups / contadores do gabinete não podem ser tocados pelo giro.
        ulong ini = p.Endereco, fim = ini + (ulong)p.Dados.Length;
        foreach (var (g, tam, nome) in DataGroups)
            if (ini < (ulong)g + (uint)tam && (ulong)g < fim)
                return "data group " + nome;
        // Para-todas-as-receptoras só o comando 0x01000012 (RecaculateParameter) com dado 00.
        bool broadcast = p.Porta == 0xFF || p.Receptora == 0xFFFF;
        if (broadcast && (p.Endereco != 0x01000012 || p.Dados.Length != 1 || p.Dados[0] != ValorAplicar))
            return "escrita para todas as receptoras (o giro só escreve endereçado por receptora; broadcast só o aplicar)";
        // The apply command, when sent to a single receiver, is refused.
        if (p.Endereco == 0x01000012 && !broadcast)
            return "aplicar endereçado (a captura manda para todas)";
        return null;
    }
    public static List<PassoEscrita> MontarCaminho2(byte porta, ushort rx, byte valor,
        IReadOnlyDictionary<uint, byte[]> lido, byte selfTestAntes)
    {
        PassoEscrita P(uint end, byte[] d, string oque, bool conf = false, int? confBytes = null) =>
            new(TipoDestino.Receptora, porta, rx, end, d, $"P{porta + 1}·{rx + 1} {oque}", conf, false, confBytes);
        var seq = new List<PassoEscrita>();
        foreach (var (end, tam) in BlocosCaminho2)
        {
            // A missing address throws KeyNotFoundException. Cloning leaves the caller's map
            // unchanged.
            var d = (byte[])lido[end].Clone();
            // Only the rotation block gets a new first byte, and only its step is built with conf
            // true and confBytes 1.
            if (end == RegRotacao)
            {
                d[0] = valor;
                seq.Add(P(end, d, $"giro 0x0200009B = {valor:X2} (+ {tam - 1} B lidos da placa)", true, 1));
            }
            else
                seq.Add(P(end, d, $"0x{end:X8} ({tam} B lidos da placa)"));
            // After the 0x060003DE block, self-test mode is set to 0x20 before the remaining
            // blocks.
            if (end == 0x0600_03DE)
                seq.Add(P(SelfTestMode, new byte[] { SelfTestInicio }, "SelfTestMode = 20 (como o NovaLCT)"));
            // The flag write comes directly after the 0x16000000 block.
            if (end == CabinetBaseInfo)
                seq.Add(P(CabinetBaseInfoFlag, new byte[] { ValorFlagCaminho2 }, "CabinetBaseInfoFlag 0x0100009D = 05"));
            // SelfTestMode + 1 is 0x02000102, which is in BlocosCaminho2. Right after that block,
            // self-test is cleared to 00 and then restored.
            if (end == SelfTestMode + 1)
            {
                seq.Add(P(SelfTestMode, new byte[] { 0x00 }, "SelfTestMode = 00"));
                // The restored value is 01 if the earlier value was 00 or 01; otherwise the
                // earlier value is kept, so 0x20 stays 0x20.
                seq.Add(P(SelfTestMode, new byte[]
                {
                    selfTestAntes == 0x00 || selfTestAntes == 0x01 ? (byte)0x01 : selfTestAntes
                }, "SelfTestMode = valor normal"));
            }
        }
        return seq;
    }
    /// <summary>
    /// new byte[1] holds a single zero byte, equal to ValorAplicar, so this step passes the
    /// broadcast rule in ProibidoGiro.
    /// </summary>
    public static PassoEscrita Aplicar() =>
        new(TipoDestino.Receptora, 0xFF, 0xFFFF, 0x01000012, new byte[1],
            "aplicar (RecaculateParameter 0x01000012 = 00)", false, true, null);
    public sealed record Pedido(int Porta, int Rx, int Angulo);
}
