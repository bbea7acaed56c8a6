/*
 * Builds and parses 55AA frames. Montar writes the 18-byte header, the data and a two-byte
 * checksum into one array. MontarLeitura and MontarEscrita check sizes for requests sent from the
 * PC, and MontarResposta mirrors a received request. TentarLer examines the start of a receive
 * buffer and tells the caller how many bytes to consume. LerLE and Hex decode payloads.
 */
namespace DorveFen.Nova.Classic;

/// <summary>
/// O pacote 55AA da Novastar, no formato da placa classica.
/// 
/// 20 bytes fixos mais dados: cabecalho 55 AA, erro, sequencia, origem e destino, tipo,
/// porta, receptora, operacao, endereco de 32 bits, tamanho, dados e checksum
/// somado. As respostas voltam com AA 55 e um byte de erro no lugar do 00.
/// </summary>
public static class Pacote55AA
{
    public const byte OpLer = 0, OpEscrever = 1;
    public const byte EnderecoPc = 254;        // quem pergunta
    public const byte TodasProcessadoras = 255;
    public const byte TodasPortas = 255;
    public const ushort TodasReceptoras = 0xFFFF;

    public const int TamanhoMinimo = 20;
    public const int MaxDadosPorPacote = 256;

    public const ushort SementeChecksum = 0x5555;

    public static ushort Checksum(ReadOnlySpan<byte> buf, int inicio, int qtd)
    {
        // The sum runs in an int and only its low 16 bits are kept, so overflow wraps; bytes 01 02
        // give 0x5558.
        int soma = SementeChecksum;
        for (int i = inicio; i < inicio + qtd; i++) soma += buf[i];
        return (ushort)soma;
    }

    public static byte[] MontarLeitura(byte seq, byte destino, TipoDestino tipo,
        byte porta, ushort receptora, uint endereco, int qtd)
    {
        // A read carries no data; the requested count travels only in the length field.
        if (qtd <= 0 || qtd > MaxDadosPorPacote)
            throw new ArgumentOutOfRangeException(nameof(qtd), "leitura de 1 a 256 bytes por pacote");
        return Montar(false, 0, seq, EnderecoPc, destino, (byte)tipo, porta, receptora,
            OpLer, endereco, (ushort)qtd, ReadOnlySpan<byte>.Empty);
    }

    public static byte[] MontarEscrita(byte seq, byte destino, TipoDestino tipo,
        byte porta, ushort receptora, uint endereco, ReadOnlySpan<byte> dados,
        int max = MaxDadosPorPacote)
    {
        // The max parameter defaults to MaxDadosPorPacote, and the caller may pass a different
        // limit.
        if (dados.Length == 0 || dados.Length > max)
            throw new ArgumentOutOfRangeException(nameof(dados), $"escrita de 1 a {max} bytes por pacote");
        return Montar(false, 0, seq, EnderecoPc, destino, (byte)tipo, porta, receptora,
            OpEscrever, endereco, (ushort)dados.Length, dados);
    }

    /// <summary>Resposta espelha o pedido: mesma sequencia, origem e destino trocados.</summary>
    public static byte[] MontarResposta(Quadro55AA pedido, byte ack, ReadOnlySpan<byte> dados)
    {
        // Origin and destination are swapped so the reply goes back to the sender, while operation
        // and address are copied unchanged.
        return Montar(true, ack, pedido.Sequencia, pedido.Destino, pedido.Origem, pedido.Tipo,
            pedido.Porta, pedido.Receptora, pedido.Operacao, pedido.Endereco,
            (ushort)dados.Length, dados);
    }

    private static byte[] Montar(bool resposta, byte ack, byte seq, byte origem,
        byte destino, byte tipo, byte porta, ushort receptora, byte op, uint endereco,
        ushort campoComprimento, ReadOnlySpan<byte> dados)
    {
        var p = new byte[TamanhoMinimo + dados.Length];
        // Requests start with 55 AA and responses with AA 55, which is how TentarLer tells them
        // apart.
        p[0] = resposta ? (byte)0xAA : (byte)0x55;
        p[1] = resposta ? (byte)0x55 : (byte)0xAA;
        p[2] = ack;
        p[3] = seq;
        p[4] = origem;
        p[5] = destino;
        p[6] = tipo;
        p[7] = porta;
        // Multi-byte fields are stored little-endian, low byte first.
        p[8] = (byte)receptora;
        p[9] = (byte)(receptora >> 8);
        p[10] = op;
        p[11] = 0;
        p[12] = (byte)endereco;
        p[13] = (byte)(endereco >> 8);
        p[14] = (byte)(endereco >> 16);
        p[15] = (byte)(endereco >> 24);
        // For a read this holds the requested count even though no data bytes follow.
        p[16] = (byte)campoComprimento;
        p[17] = (byte)(campoComprimento >> 8);
        dados.CopyTo(p.AsSpan(18));
        // The checksum covers byte 2 through the end of the data, leaving out the two header bytes
        // and the checksum itself; a 20-byte read sums bytes 2 to 17.
        var cs = Checksum(p, 2, p.Length - 4);
        p[p.Length - 2] = (byte)cs;
        p[p.Length - 1] = (byte)(cs >> 8);
        return p;
    }

    /// <summary>
    /// Tenta extrair um pacote do inicio do buffer. <c>usados</c> diz quanto andar
    /// quando vier <c>Completo</c>, <c>Lixo</c> ou <c>ChecksumErrado</c>. Num erro de
    /// checksum <c>q</c> fica nulo.
    /// </summary>
    public static Leitura TentarLer(ReadOnlySpan<byte> buf, out Quadro55AA? q, out int usados)
    {
        q = null; usados = 0;
        if (buf.Length < 2) return Leitura.Incompleto;
        bool pedido = buf[0] == 0x55 && buf[1] == 0xAA;
        bool resposta = buf[0] == 0xAA && buf[1] == 0x55;
        // An unrecognised start skips a single byte, so the caller can find the next header one
        // byte later.
        if (!pedido && !resposta) { usados = 1; return Leitura.Lixo; }
        if (buf.Length < TamanhoMinimo) return Leitura.Incompleto;

        byte op = buf[10];
        int comprimento = buf[16] | (buf[17] << 8);
        // A length above 4096 is treated as a false header and skipped in the same way.
        if (comprimento > 4096) { usados = 1; return Leitura.Lixo; }
        // Only read requests lack a payload; a reply to a read with length 4 has 4 data bytes,
        // giving total 24.
        int qtd = (pedido && op == OpLer) ? 0 : comprimento;
        int total = TamanhoMinimo + qtd;
        if (buf.Length < total) return Leitura.Incompleto;
        // This is set before the checksum test, so a frame that fails it is skipped as a whole.
        usados = total;

        ushort esperado = Checksum(buf, 2, total - 4);
        ushort recebido = (ushort)(buf[total - 2] | (buf[total - 1] << 8));
        if (esperado != recebido) return Leitura.ChecksumErrado;

        q = new Quadro55AA
        {
            EhResposta = resposta,
            Ack = buf[2],
            Sequencia = buf[3],
            Origem = buf[4],
            Destino = buf[5],
            Tipo = buf[6],
            Porta = buf[7],
            Receptora = (ushort)(buf[8] | (buf[9] << 8)),
            Operacao = op,
            Reservado = buf[11],
            Endereco = (uint)(buf[12] | (buf[13] << 8) | (buf[14] << 16) | (buf[15] << 24)),
            Comprimento = (ushort)comprimento,
            Dados = buf.Slice(18, qtd).ToArray()
        };
        return Leitura.Completo;
    }

    public enum Leitura { Completo, Incompleto, Lixo, ChecksumErrado }

    /// <summary>Motivo de uma placa ter recusado o pacote, pelo campo de erro da resposta.</summary>
    public static string TextoAck(byte ack) => ack switch
    {
        0 => "ok",
        1 => "tempo esgotado dentro do aparelho (placa não respondeu)",
        2 => "checksum do pedido rejeitado",
        3 => "checksum da resposta errado",
        4 => "comando desconhecido",
        255 => "pacote inválido",
        _ => "erro " + ack
    };

    /// <summary>Inteiro little-endian a partir de dados do <c>Quadro55AA.Dados</c>.</summary>
    public static uint LerLE(ReadOnlySpan<byte> d, int inicio = 0, int qtd = -1)
    {
        // By default this reads up to four bytes from inicio, or fewer if the payload is shorter;
        // bytes 34 12 give 0x1234.
        if (qtd < 0) qtd = Math.Min(4, d.Length - inicio);
        uint n = 0;
        for (int i = 0; i < qtd; i++) n |= (uint)d[inicio + i] << (8 * i);
        return n;
    }

    /// <summary>
    /// The output is uppercase hex with no separators.
    /// </summary>
    public static string Hex(ReadOnlySpan<byte> d) => Convert.ToHexString(d);
}
