/*
 * Register addresses for the Classic protocol, with helpers that work out per-port and
 * per-receiver addresses from a base address plus a fixed step, and test-pattern codes that
 * translate between user-facing names and the byte written to PadraoTeste.
 */
namespace DorveFen.Nova.Classic;

/// <summary>Endereços de registro do protocolo Classic.</summary>
public static class Reg
{
    public const uint Modelo = 0x02;
    public const uint TamanhoPacoteFlag = 0x06;
    public const uint TamanhoPacote = 0x07;
    public const uint Serie = 0x16;

    public const uint Nome = 0x14000000;
    public const uint LarguraEntrada = 0x02000024;
    public const uint AlturaEntrada = 0x02000026;
    public const uint SinalEntrada = 0x0200004D;
    public const uint FonteAtiva = 0x0200004F;
    public const uint PeriodoQuadro = 0x0200001C;
    public const uint EntradasQtd = 0x13010000;
    public const uint EntradasLista = 0x13010001;
    /// <summary>
    /// Also used as the 32-address step between ports in QtdReceptoras.
    /// </summary>
    public const int TamEntrada = 32;
    public const uint ReceptorasPorPorta = 0x03100000;
    public const uint ReceptorasPorPorta8 = 0x03100200;
    public const uint PosicaoReceptora = 0x03000000;
    /// <summary>Bloco de processamento de vídeo.</summary>
    public const uint BlocoVideo = 0x02200000;
    /// <summary>
    /// Every offset below, up to TrocaJanela at +238, falls inside this 249-long block; ModoEscala
    /// shares the block's start address.
    /// </summary>
    public const int TamanhoBlocoVideo = 249;
    public const uint ModoEscala = 0x02200000;
    public const uint JanelaPrincipal = 0x02200000 + 13;
    public const uint FontePrincipalPro = 0x02200000 + 34;
    public const uint EfeitoCanal = 0x02200000 + 41;
    public const uint AplicarTodos = 0x02200000 + 42;
    public const uint FontePrincipal = 0x02200000 + 45;
    /// <summary>Imagem de dentro (PIP) do canal principal.</summary>
    public const uint PipLigado = 0x02200000 + 48;
    public const uint PipFonte = 0x02200000 + 49;
    public const uint PipTransparencia = 0x02200000 + 50;
    public const uint JanelaPip = 0x02200000 + 51;
    public const uint PipRecorteLigado = 0x02200000 + 59;
    public const uint PipRecorte = 0x02200000 + 60;
    public const uint PipLayout = 0x02200000 + 68;
    public const uint TrocaJanela = 0x02200000 + 238;

    public const uint BrilhoGlobal = 0x02000001;
    public const uint Preto = 0x02000100;
    public const uint PadraoTeste = 0x02000101;
    public const uint Congelar = 0x02000102;
    public const uint Temperatura = 0x0A000000;
    public const uint Tensao = 0x0A000003;

    public static uint AreaPorta(int porta)
    {
        // Ports 0–3, 4–7, 8–15 and 16 and up each start from their own base, with 9 addresses per
        // port; for example, port 5 gives 0x020000B0 + 9 = 0x020000B9.
        return porta < 8 ? (porta < 4 ? 0x02000050u + 9u * (uint)porta : 0x020000B0u + 9u * (uint)(porta - 4))
           : porta < 16 ? 0x02000130u + 9u * (uint)(porta - 8)
           : 0x02010140u + 9u * (uint)(porta - 16);
    }

    /// <summary>
    /// Port 8 and above restart from ReceptorasPorPorta8; for example, port 9 gives 0x03100200 + 32
    /// = 0x03100220.
    /// </summary>
    public static uint QtdReceptoras(int porta) =>
        porta < 8 ? ReceptorasPorPorta + TamEntrada * (uint)porta : ReceptorasPorPorta8 + TamEntrada * (uint)(porta - 8);

    /// <summary>
    /// Each port gets a 0x1000 block and each receiver 4 addresses; for example, port 1, index 2
    /// gives 0x03000000 + 0x1000 + 8 = 0x03001008.
    /// </summary>
    public static uint Posicao(int porta, int indice) => PosicaoReceptora + 0x1000u * (uint)porta + 4u * (uint)indice;
}

/// <summary>Padrões de teste (registro PadraoTeste).</summary>
public static class PadroesTeste
{
    /// <summary>
    /// Both values mean normal output: Nome reports either as "off", and Valor only ever returns
    /// Normal0.
    /// </summary>
    public const byte Normal0 = 0, Normal1 = 1;
    public const byte Vermelho = 2, Verde = 3, Azul = 4, Branco = 5, LinhasH = 6, LinhasV = 7, Diagonal = 8, Degrade = 9, Envelhecimento = 10;

    public static readonly string[] Suportados = ["off", "vermelho", "verde", "azul", "branco", "linhas-h", "linhas-v", "diagonal", "degrade"];

    /// <summary>
    /// Input is trimmed and lowercased first, so " RED " gives 2; null, empty or "normal" give 0;
    /// anything unrecognised gives null.
    /// </summary>
    public static byte? Valor(string? tipo) =>
        (tipo ?? "").Trim().ToLowerInvariant() switch
        {
            "off" or "normal" or "desligado" or "" => Normal0,
            "red" or "vermelho" => Vermelho,
            "verde" or "green" => Verde,
            "azul" or "blue" => Azul,
            "branco" or "white" => Branco,
            "linhas-h" or "barras-h" => LinhasH,
            "linhas-v" or "barras-v" => LinhasV,
            "diagonal" => Diagonal,
            "gradiente" or "degrade" => Degrade,
            "aging" or "envelhecimento" => Envelhecimento,
            _ => null,
        };

    /// <summary>
    /// Codes outside 0–10 keep the number in the text; for example, 12 gives "desconhecido(12)".
    /// </summary>
    public static string Nome(int v) => v switch { 0 or 1 => "off", 2 => "vermelho", 3 => "verde", 4 => "azul", 5 => "branco", 6 => "linhas-h", 7 => "linhas-v", 8 => "diagonal", 9 => "degrade", 10 => "envelhecimento", _ => $"desconhecido({v})" };
}
