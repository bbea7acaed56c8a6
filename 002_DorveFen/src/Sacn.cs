using System.Net;
using System.Net.Sockets;

namespace DorveFen;

/// <summary>
/// Recepção E1.31 (sACN) em multicast, porta 5568. Cada universo tem o seu grupo
/// `239.255.u_hi.u_lo`. O identificador "ASC-E1.17\0\0\0" nos bytes 0..11 separa o sACN de
/// qualquer outro datagrama UDP na mesma porta.
/// </summary>
public static class Sacn
{
    public const int Porta = 5568;
    public const int MaxDados = 512;   // canais DMX por universo
    private static readonly byte[] IdAcn = { 65, 83, 67, 45, 69, 49, 46, 49, 55, 0, 0, 0 }; // "ASC-E1.17\0\0\0"

    /// <summary>Grupo multicast de um universo: 239.255.u_hi.u_lo.</summary>
    public static IPAddress Grupo(int universo) => new(new byte[] { 239, 255, (byte)(universo >> 8), (byte)(universo & 0xFF) });

    /// <summary>
    /// Big-endian (network order) read of two bytes. The caller must make sure i + 1 is inside the
    /// span.
    /// </summary>
    private static int U16(ReadOnlySpan<byte> p, int i) => (p[i] << 8) | p[i + 1];
    /// <summary>
    /// Big-endian read of four bytes, from i to i + 3.
    /// </summary>
    private static uint U32(ReadOnlySpan<byte> p, int i) => ((uint)p[i] << 24) | ((uint)p[i + 1] << 16) | ((uint)p[i + 2] << 8) | p[i + 3];
}
