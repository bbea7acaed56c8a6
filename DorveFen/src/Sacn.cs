using System.Net;
using System.Net.Sockets;

namespace DorveFen;

/// <summary>
/// Recepção E1.31 (sACN) em multicast, porta 5568. Cada universo tem o seu grupo
/// `239.255.u_hi.u_lo`. O identificador "ASC-E1.17\0\0\0" nos bytes 4..15 separa o sACN de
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
    /// Lê um pacote de dados E1.31 → o quadro; qualquer outra coisa → null com o motivo. Camadas:
    /// raiz (identificador em 4, vetor 4 em 18, CID em 22..37), enquadramento (vetor 2 em 40,
    /// prioridade em 108, sequência em 111, opções em 112, universo em 113) e DMP (vetor 2 em 117,
    /// contagem em 123 = canais + 1, código de início em 125, canais a partir de 126).
    /// </summary>
    public static DmxQuadro? Ler(ReadOnlySpan<byte> p, out string motivo)
    {
        motivo = "";
        if (p.Length < 126 || !p.Slice(4, IdAcn.Length).SequenceEqual(IdAcn)) { motivo = "não é sACN (identificador ACN)"; return null; }
        if (U32(p, 18) != 4) { motivo = "vetor da raiz não é dado E1.31"; return null; }
        if (U32(p, 40) != 2) { motivo = "não é pacote de dados (sincronismo ou descoberta)"; return null; }
        // Opção 7 = pré-visualização: não é a saída, não comanda nada.
        if ((p[112] & 0x80) != 0) { motivo = "pacote de pré-visualização ignorado"; return null; }
        int universo = U16(p, 113);
        if (universo < 1 || universo > 63999) { motivo = "universo " + universo + " fora de 1–63999"; return null; }
        if (p[117] != 2) { motivo = "vetor DMP inválido"; return null; }
        int canais = U16(p, 123) - 1;                 // a contagem inclui o código de início
        if (canais < 1 || canais > MaxDados) { motivo = "comprimento DMX fora de 1–512"; return null; }
        if (126 + canais > p.Length) { motivo = "pacote menor que o comprimento declarado"; return null; }
        if (p[125] != 0) { motivo = "código de início 0x" + p[125].ToString("X2") + " ignorado (só DMX)"; return null; }
        return new DmxQuadro("sacn", universo, p.Slice(126, canais).ToArray(), Convert.ToHexString(p.Slice(22, 16)), p[108], p[111]);
    }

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
