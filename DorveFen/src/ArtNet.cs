namespace DorveFen;

/// <summary>
/// Decodificação do Art-Net — o protocolo em que a Pixera 2.0 (e a maior parte dos servidores de vídeo de LED)
/// saem para mandar para a grade: pacotes UDP em 6454, cabeçalho ASCII "Art-Net\0", e dentro do ArtDmx o número
/// do Universo e os canais de 512 bytes. Só leitura: nada aqui escreve na rede nem no LED.
/// </summary>
public static class ArtNet {
    public const int Porta = 6454;
    public const int OpDmx = 0x5000;     // 20480 = ArtDmx
    public const int OpPoll = 0x2000;    // 8192 = ArtPoll (o DorveFen não responde a ele)

    private static readonly byte[] Cabecalho = { 0x41, 0x72, 0x74, 0x2D, 0x4E, 0x65, 0x74, 0x00 }; // "Art-Net\0"

    /// <summary>
    /// Lê um pacote: ArtDmx → o quadro (o resto fica null e <paramref name="motivo"/> diz por quê);
    /// ArtPoll ou outro OpCode → null com o motivo (uma tela que só manda Poll é "vista", mas não tem cena).
    /// <para>O campo "Universe" de 15 bits (SubNet + Universe) vira o <c>Universo</c>, e o Sequence do pacote
    /// vira o <c>Sequencia</c> do quadro para o detector de travado não estranhar a repetição entre quadros.</para>
    /// </summary>
    public static DmxQuadro? Ler(ReadOnlySpan<byte> p, out string motivo) {
        motivo = "";
        try {
            // The header is checked first, so any other UDP payload is refused before the OpCode
            // is read. Ten bytes is the least that holds the header plus the OpCode.
            if (p.Length < 10 || !p[..8].SequenceEqual(Cabecalho)) { motivo = "não é Art-Net (cabeçalho)"; return null; }
            int opCode = p[8] | (p[9] << 8);             // little-endian, como o byte stream do Art-Net
            if (opCode == OpPoll) { motivo = "ArtPoll (o DorveFen não responde)"; return null; }
            if (opCode != OpDmx) { motivo = "OpCode 0x" + opCode.ToString("X4") + " ignorado (só ArtDmx)"; return null; }
            // 18 bytes reach through the Length field. A shorter ArtDmx has no length to check.
            if (p.Length < 18) { motivo = "ArtDmx curto demais"; return null; }
            int proto = (p[10] << 8) | p[11];            // ProtVerHi/ProtVerLo — big-endian
            if (proto < 14) { motivo = "versão do protocolo " + proto + " (< 14)"; return null; }
            int sequencia = p[12];                       // 0 = não usado; 1–255 = a ordem dos pacotes
            // Bytes menos e mais significativos do endereço (SubUni, Net): Universe = os dois juntos, 15 bits.
            int universo = ((p[15] & 0x7F) << 8) | p[14];
            int len = (p[16] << 8) | p[17];               // depois do SubUni e do Net vem o Length, big-endian
            if (len < 1 || len > 512) { motivo = "comprimento DMX fora de 1–512"; return null; }
            // Bytes after the declared length are ignored, not rejected.
            if (18 + len > p.Length) { motivo = "pacote menor que o comprimento declarado"; return null; }
            // The channels are copied out of the span, so the frame does not depend on the receive
            // buffer. A sequence of 0 becomes -1, meaning no ordering.
            return new DmxQuadro("artnet", universo, p.Slice(18, len).ToArray(), "", 100, sequencia == 0 ? -1 : sequencia);
        } catch (Exception ex) { motivo = "pacote ilegível: " + ex.Message; return null; }
    }
}
