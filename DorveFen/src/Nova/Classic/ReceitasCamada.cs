namespace DorveFen.Nova.Classic;

/// <summary>Uma receita pronta de camada: tamanho e posição da camada + os dois blocos de bytes.</summary>
/// <param name="W">Largura da camada, em pixels.</param>
/// <param name="H">Altura.</param>
/// <param name="X">Posição horizontal, em pixels.</param>
/// <param name="Y">Posição vertical.</param>
/// <param name="Bloco">O bloco de janelas, em hex.</param>
/// <param name="Bloco2">O segundo bloco, em hex.</param>
/// <param name="Origem">De onde a receita saiu.</param>
public sealed record ReceitaCamada(int W, int H, int X, int Y, string Bloco, string Bloco2, string Origem)
{
    /// <summary>O bloco de janelas como array de bytes.</summary>
    public byte[] BytesBloco() => Convert.FromHexString(Bloco);

    /// <summary>O segundo bloco como array de bytes.</summary>
    public byte[] BytesBloco2() => Convert.FromHexString(Bloco2);
}

/// <summary>Banco das receitas de camada da VX1000, com o leitor e as conferências que a troca usa.</summary>
public static class ReceitasCamada
{
    /// <summary>O segundo bloco de uma gravação do V-Can, em hex.</summary>
    public const string Bloco2Gravacao =
        "0000000000FF0000000000000000000000000000000000050000000500000000000000000000006400000001000000000000000000000000000000001400D007000000000000000000000000000000000002000000020000000000FF000F02000000020000000000FF00000000000000000000000000000000000000000000000000000000FF0000000000000000000000000000000000050000000500000000000000000000006400000001000000000000000000000000000000001400D007000000000000000000000000000000000002000000020000000000FF000F02000000020000000000FF00000000000000000000000000000000000000000000000000000000FF0000000000000000000000000000000000050000000500000000000000000000006400000001000000000000000000000000000000001400D007000000000000000000000000000000000002000000020000000000FF000F02000000020000000000FF0000000000000000000000000000000000000000000000";

    /// <summary>O mínimo de uma camada: 16 × 16 px.</summary>
    public const int Min = 16;
    /// <summary>O máximo de largura da camada na VX1000, em pixels.</summary>
    public const int MaxW = 4092;
    /// <summary>O máximo de altura.</summary>
    public const int MaxH = 3981;
    /// <summary>A posição mínima da camada na VX1000.</summary>
    public const int PosMin = -4096;
    /// <summary>A posição máxima da camada na VX1000.</summary>
    public const int PosMax = 8192;

    /// <summary>Procura a receita deste tamanho e posição.</summary>
    /// <param name="w">Largura.</param>
    /// <param name="h">Altura.</param>
    /// <param name="x">Posição horizontal.</param>
    /// <param name="y">Posição vertical.</param>
    /// <returns>A receita validada, ou nulo se não há receita para esse tamanho e posição.</returns>
    public static ReceitaCamada? Para(int w, int h, int x, int y) =>
        Todas.FirstOrDefault(r => r.W == w && r.H == h && r.X == x && r.Y == y);

    /// <summary>A lista das validadas, para a mensagem de erro e as dicas.</summary>
    public static string Lista => string.Join(", ",
        Todas.Select(r => $"{r.W}×{r.H} em {r.X},{r.Y}"));

    /// <summary>Se o nome da fonte já foi confirmado: a 48, as 97/98 e as 105/106.</summary>
    /// <param name="c">O valor do byte da fonte.</param>
    public static bool NomeConfirmado(int c) => c is 48 or 97 or 98 or 105 or 106;

    /// <summary>O nome de uma das fontes da VX1000; as não confirmadas saem como "a confirmar".</summary>
    /// <param name="c">O valor do byte da fonte.</param>
    public static string NomeEntrada(int c) => c switch
    {
        105 => "DVI (1)",
        106 => "DVI (2)",
        _ => NomeConfirmado(c) ? Fontes.Nome(c) : $"Entrada 0x{c:X2} (nome a confirmar)",
    };

    /// <summary>Confere o tamanho e a posição da camada contra os limites da VX1000.</summary>
    /// <param name="w">Largura.</param>
    /// <param name="h">Altura.</param>
    /// <param name="x">Posição horizontal.</param>
    /// <param name="y">Posição vertical.</param>
    /// <returns>O motivo da recusa, ou nulo se o tamanho e a posição cabem.</returns>
    public static string? ValidarLimites(int w, int h, int x, int y)
    {
        // All limits are inclusive: 16×16 passes and 15×16 fails. The size checks run first, so a
        // 10×5000 request reports the minimum rather than the maximum.
        if (w < Min || h < Min)
            return $"Tamanho mínimo da camada: {Min} × {Min} px (pedido {w}×{h}).";
        if (w > MaxW || h > MaxH)
            return $"Tamanho máximo da camada na VX1000: {MaxW} de largura e {MaxH} de altura (pedido {w}×{h}).";
        // X and Y share the same range, so a position of 8192 passes and 8193 fails.
        if (x < PosMin || x > PosMax || y < PosMin || y > PosMax)
            return $"Posição da camada fora da faixa da VX1000: X e Y de {PosMin} a {PosMax} px (pedido {x},{y}).";

        return null;
    }

    /// <summary>
    /// BitConverter reads in the machine's byte order, which matches P32 on little-endian hosts.
    /// </summary>
    private static int I32(byte[] b, int i) => BitConverter.ToInt32(b, i);
    private static void P32(byte[] b, int i, int v)
    {
        // Writes low byte first (little-endian). For example, 336 (0x150) becomes 50 01 00 00.
        b[i] = (byte)v;
        b[i + 1] = (byte)(v >> 8);
        b[i + 2] = (byte)(v >> 16);
        b[i + 3] = (byte)(v >> 24);
    }

    /// <summary>
    /// A janela 1 (a principal) lida do bloco: posição e tamanho.
    /// </summary>
    public static JanelaVideo Janela1(byte[] b) => new(I32(b, 29), I32(b, 33), I32(b, 21), I32(b, 25));

    /// <summary>
    /// Quantas janelas o bloco tem: a principal + as PIPs que estão ligadas.
    /// </summary>
    public static byte Contagem(byte[] b) => (byte)(1 + b[64] + b[112]);

    /// <summary>
    /// O que o console não aceita num bloco de janelas, ou nulo se ele é coerente: 160 bytes, nem todos zerados,
    /// cabeçalho 03, "ligada" de cada janela 00 ou 01, a contagem coerente com as PIPs ligadas e a janela 1
    /// dentro dos limites da VX1000.
    /// </summary>
    /// <param name="b">O bloco.</param>
    /// <returns>O motivo da recusa, ou nulo.</returns>
    public static string? Incoerente(byte[] b)
    {
        // A null block is reported as having 0 bytes.
        if (b is null || b.Length != 160)
            return $"bloco com {b?.Length ?? 0} bytes (esperava {160})";
        // This is checked before the header, so an empty read gets its own message instead of
        // "cabeçalho 00".
        if (b.All(x => x == 0))
            return "bloco todo zerado";
        // 3 is the fixed number of windows in the block: the principal plus the two PIPs.
        if (b[0] != 3)
            return $"cabeçalho {b[0]:X2} (esperava 03 = 3 janelas)";

        // Min is 16, which is also the offset of the principal window's "ligada" byte, so this
        // tuple checks byte 16. Changing Min would move this check to a different byte.
        foreach (var (off, rotulo) in new[] { (Min, "principal"), (64, "PIP 1"), (112, "PIP 2") })
        {
            if (b[off] > 1)
                return $"{rotulo} com \"ligada\" = {b[off]:X2} (esperava 00 ou 01)";
        }

        // The header's second byte must equal 1 + b[64] + b[112]. The loop above has already
        // limited each flag to 0 or 1, so the count is 1 to 3. With PIP 1 on and PIP 2 off it is
        // 2.
        if (b[1] != Contagem(b))
            return $"cabeçalho 03 {b[1]:X2} (esperava 03 {Contagem(b):X2} = 1 + PIPs ligados)";

        // The window is only read once the length is known to be 160, so the offsets up to 36 are
        // in range.
        var j = Janela1(b);
        if (ValidarLimites(j.W, j.H, j.X, j.Y) is { } motivo)
            return "camada principal " + Txt(j) + ": " + motivo;

        return null;
    }

    /// <summary>
    /// Sobrescreve a posição e o tamanho na janela 1 do bloco lido do console e recalcula o cabeçalho
    /// pelas PIPs — que ficam no lugar.
    /// </summary>
    /// <param name="lido">O bloco de 160 bytes lido do console.</param>
    /// <param name="alvo">A camada desejada.</param>
    /// <param name="ligada">Se informado, o estado "ligada" da janela 1 (byte 16).</param>
    /// <param name="fonte">Se informado, o byte da fonte da janela 1 (byte 20).</param>
    public static byte[] ComCamada(byte[] lido, JanelaVideo alvo, bool? ligada = null, int? fonte = null)
    {
        // The result is built on a copy, so the caller's block stays exactly as read. That copy
        // can still be compared afterwards, for example with PipsIguais.
        var b = (byte[])lido.Clone();
        // These are the same offsets Janela1 reads: X at 21, Y at 25, W at 29 and H at 33, each
        // four bytes.
        P32(b, 21, alvo.X);
        P32(b, 25, alvo.Y);
        P32(b, 29, alvo.W);
        P32(b, 33, alvo.H);

        // When null, the "ligada" byte read from the console is kept as it was.
        if (ligada is { } l)
            b[16] = (byte)(l ? 1 : 0);

        // The cast keeps only the low byte, so 489 (0x1E9) would be written as 0xE9.
        if (fonte is { } f)
            b[20] = (byte)f;

        // Contagem only reads bytes 64 and 112, which this method never writes. The header is
        // therefore rebuilt from the PIPs as they were read, so the result passes the count check
        // in Incoerente.
        b[1] = Contagem(b);

        return b;
    }

    /// <summary>Compara o que o console devolveu com o que mandamos: o cabeçalho, a flag "ligada" da janela 1
    /// (byte 16) e a janela principal (os bytes 20–36).</summary>
    public static bool Confere(byte[] esperado, byte[] lido)
        => lido is { Length: 160 } && esperado.Length == 160
           && lido[0] == esperado[0]
           && lido[Min] == esperado[Min]
           && lido.AsSpan(20, 17).SequenceEqual(esperado.AsSpan(20, 17));

    /// <summary>
    /// Como <see cref="Confere"/>, mas sem a fonte (byte 20): o cabeçalho, a flag "ligada" da janela 1 (byte 16)
    /// e os bytes 21–36.
    /// </summary>
    public static bool ConfereSemFonte(byte[] esperado, byte[] lido)
        => lido is { Length: 160 } && esperado.Length == 160
           && lido[0] == esperado[0]
           && lido[16] == esperado[16]
           && lido.AsSpan(21, 16).SequenceEqual(esperado.AsSpan(21, 16));

    /// <summary>O byte de fonte com o nome e o valor (ex.: <c>0x60</c>).</summary>
    public static string NomeHex(int c) => FontesVx1000.Contains(c) ? $"{NomeEntrada(c)} (0x{c:X2})" : $"0x{c:X2} (não é uma das 8 da VX1000)";

    /// <summary>
    /// Se os dois blocos têm as mesmas PIPs (bytes 64–84 e 112–132).
    /// </summary>
    public static bool PipsIguais(byte[] a, byte[] b)
        => a.Length == 160 && b.Length == 160
           && a.AsSpan(64, 21).SequenceEqual(b.AsSpan(64, 21))
           && a.AsSpan(112, 21).SequenceEqual(b.AsSpan(112, 21));

    /// <summary>Os bytes 16–36 em hex, para conferência à mão.</summary>
    public static string Hex16a36(byte[] b) => Convert.ToHexString(b, Min, 21);

    /// <summary>Os bytes 16–63 em hex, para conferência à mão.</summary>
    public static string Hex16a63(byte[] b) => Convert.ToHexString(b, Min, 48);

    /// <summary>Para mensagens.</summary>
    public static string Txt(JanelaVideo j) => $"{j.W}×{j.H} em {j.X},{j.Y}";

    /// <summary>As receitas validadas.</summary>
    public static readonly IReadOnlyList<ReceitaCamada> Todas =
    [
        new ReceitaCamada(336, 168, 0, 0,
            "0301FC0200004C000000BA05000033010100000061000000000000000050010000A80000000000000000000000000000000000000000000000000000000000640001020169640000003200000020030000580200000072007200690000000000000000000000000000000000000000640002020269C8000000640000002003000058020000000000000000000000000000000000000000000000000000000064",
            Bloco2Gravacao,
            "gravação do V-Can 5e949058-usbvcan, 2ª escrita (t 34,7 s)"),
    ];

    /// <summary>As fontes de entrada que a VX1000 aceita.</summary>
    public static readonly IReadOnlyList<int> FontesVx1000 = [97, 98, 105, 106, 48, 233, 234, 224];
}
