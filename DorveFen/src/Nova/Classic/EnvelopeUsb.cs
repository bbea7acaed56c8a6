using System.Buffers.Binary;

namespace DorveFen.Nova.Classic;

/// <summary>
/// O envelope em volta dos quadros 55 AA no USB (como o armazenamento em massa): antes de cada
/// transferência vai um CBW de 31 bytes ("USBC"), e depois dela volta um CSW de 13 bytes ("USBS").
/// </summary>
public static class EnvelopeUsb
{
    public const int TamanhoCbw = 31;
    public const int TamanhoCsw = 13;

    /// <summary>O CBW de uma transferência: etiqueta, quantos bytes vêm e em que sentido.</summary>
    public static byte[] Cbw(uint etiqueta, int tamanho, bool entrada)
    {
        var b = new byte[TamanhoCbw];
        b[0] = (byte)'U'; b[1] = (byte)'S'; b[2] = (byte)'B'; b[3] = (byte)'C';
        BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(4), etiqueta);
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(8), tamanho);
        b[12] = entrada ? (byte)0x80 : (byte)0x00;
        return b;
    }

    /// <summary>Se os dados começam com o CSW ("USBS").</summary>
    public static bool EhCsw(byte[] d) =>
        d.Length >= TamanhoCsw && d[0] == 'U' && d[1] == 'S' && d[2] == 'B' && d[3] == 'S';

    /// <summary>Etiqueta e situação do CSW (0 = ok).</summary>
    public static (uint Etiqueta, byte Situacao) LerCsw(byte[] d) =>
        (BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(4)), d[12]);
}
