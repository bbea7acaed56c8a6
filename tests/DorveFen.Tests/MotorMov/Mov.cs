using System.Buffers.Binary;
using System.Text;

namespace DorveFen.Tests.MotorMov;

/// <summary>Arquivos .mov escritos átomo por átomo: ftyp, mdat (a partir do byte 28) e moov.</summary>
static class Mov
{
    public const int Dados = 28;

    public static byte[] A(string tipo, params byte[][] partes)
    {
        byte[] corpo = [.. partes.SelectMany(p => p)];
        return [.. U32(8 + corpo.Length), .. Encoding.ASCII.GetBytes(tipo), .. corpo];
    }
    public static byte[] U32(long v) { var b = new byte[4]; BinaryPrimitives.WriteUInt32BigEndian(b, (uint)v); return b; }
    public static byte[] U16(int v) => [(byte)(v >> 8), (byte)v];
    static byte[] Z(int n) => new byte[n];
    static byte[] Tabela(string tipo, IEnumerable<long[]> linhas, bool b64 = false) =>
        A(tipo, [.. Z(4), .. U32(linhas.Count()), .. linhas.SelectMany(l => l.SelectMany(v => b64 ? [.. U32(v >> 32), .. U32(v)] : U32(v)))]);

    public static byte[] Video(string fourcc, int w, int h) => A(fourcc, Z(6), U16(1), Z(16), U16(w), U16(h), Z(50));
    public static byte[] Sowt(int canais, int bits, int taxa) => A("sowt", Z(6), U16(1), Z(8), U16(canais), U16(bits), Z(4), U32((long)taxa << 16));

    /// <summary>Uma trilha: stts em pares (quantas, duração), stsc em pares (1º chunk, amostras por chunk);
    /// o stsz conta <paramref name="tams"/> e só os escreve sem tamanho fixo.</summary>
    public static byte[] Trak(string hdlr, int escala, long duracao, byte[] entrada, (int n, int d)[] stts,
        (int primeiro, int porChunk)[] stsc, int tamFixo, int[] tams, long[] chunks, bool co64 = false, int inicio = -1)
    {
        var stbl = A("stbl", A("stsd", Z(4), U32(1), entrada),
            Tabela("stts", stts.Select(x => new long[] { x.n, x.d })),
            Tabela("stsc", stsc.Select(x => new long[] { x.primeiro, x.porChunk, 1 })),
            A("stsz", Z(4), U32(tamFixo), U32(tams.Length), tamFixo != 0 ? [] : [.. tams.SelectMany(t => U32(t))]),
            Tabela(co64 ? "co64" : "stco", chunks.Select(c => new[] { c }), co64));
        var mdia = A("mdia", A("mdhd", Z(12), U32(escala), U32(duracao), Z(4)), A("hdlr", Z(4), "mhlr"u8.ToArray(), Encoding.ASCII.GetBytes(hdlr), Z(13)),
            A("minf", stbl));
        var edts = inicio >= 0 ? A("edts", Tabela("elst", [[duracao, inicio, 0x10000]])) : [];
        return A("trak", A("tkhd", [0, 0, 0, 3], Z(80)), edts, mdia);
    }

    /// <summary>O arquivo: ftyp, mdat com <paramref name="dados"/>, moov com as trilhas.</summary>
    public static byte[] Arquivo(byte[] dados, params byte[][] traks) =>
        [.. A("ftyp", "qt  "u8.ToArray(), Z(4), "qt  "u8.ToArray()), .. A("mdat", dados), .. A("moov", traks)];
}
