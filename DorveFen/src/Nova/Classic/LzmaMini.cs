/*
 * Decodes a raw LZMA1 block. Descomprimir reads the properties byte, the dictionary size and the
 * 8-byte size header, checks them against `max`, and passes the rest to Dec. Dec's Rodar runs the
 * range decoder until the known size is reached or the end marker appears. Dec holds all decoder
 * state: input position, range coder registers, adaptive probabilities and the output list, which
 * is also the dictionary that back-references copy from. Malformed, cut or oversized input ends in
 * ErroLzma.
 */
namespace DorveFen.Nova.Classic;

/// <summary>
/// Descompressor LZMA1 (raw), só o decodificador. Com o tamanho conhecido, para no
/// tamanho. Sem ele, para no marcador de fim.
/// </summary>
public static class LzmaMini
{
    public sealed class ErroLzma : Exception { public ErroLzma(string m) : base(m) { } }

    // Constantes da LzmaDec.c.
    const int TopValue = 1 << 24, BitsModelo = 11, Total = 1 << BitsModelo, Mover = 5,
              Estados = 12, PosBitsMax = 4, EndPosModelIndex = 14, NumFullDistances = 128,
              AlignBits = 4, LenToPosStates = 4, MatchMinLen = 2;

    /// <summary>Descomprime um bloco raw LZMA1: 5 bytes de propriedades, 8 LE do tamanho
    /// descomprimido (-1 = desconhecido) e o fluxo. O tamanho não passa de `max`.</summary>
    public static byte[] Descomprimir(ReadOnlySpan<byte> src, int max = 1 << 20)
    {
        // Needs the 13 header bytes plus at least the first stream byte, which Dec requires to be
        // zero.
        if (src.Length < 5 + 8 + 1) throw new ErroLzma("bloco LZMA curto");
        if (src[0] >= 9 * 5 * 5) throw new ErroLzma("propriedades LZMA inválidas");
        // The properties byte packs (pb*5+lp)*9+lc, so 225 and above cannot be valid: for 0x5D
        // (93) this gives pb=2, lp=0, lc=3.
        int pb = src[0] / (9 * 5), lp = src[0] / 9 % 5, lc = src[0] % 9;
        uint dic = (uint)(src[1] | src[2] << 8 | src[3] << 16 | src[4] << 24);
        long tam = BitConverter.ToInt64(src.Slice(5, 8));
        bool conhecido = tam != -1;
        // A known size must be between 0 and max, so output never grows past the caller's limit.
        if (conhecido && (tam < 0 || tam > max))
            throw new ErroLzma($"tamanho LZMA fora do limite ({tam} B)");
        // The dictionary is raised to at least 4096. For an unknown size, max is the limit: a
        // stream that runs past it fails.
        return new Dec(src[13..].ToArray(), lc, lp, pb, Math.Max(dic, 4096), conhecido ? tam : max, conhecido).Rodar();
    }

    sealed class Dec
    {
        /// <summary>
        /// ip indexes the compressed bytes; code and range are the range coder registers, with
        /// range starting full.
        /// </summary>
        readonly byte[] e; int ip; uint code, range = 0xFFFFFFFF;
        readonly int lc, lp, pb;
        readonly uint dic;
        readonly long tam;
        readonly bool conhecido;
        readonly List<byte> saida = new();
        readonly ushort[] lit;
        // Probabilidades começam no meio.
        static ushort[] P(int n) { var a = new ushort[n]; Array.Fill(a, (ushort)(Total / 2)); return a; }
        /// <summary>
        /// Each array is an adaptive context indexed by state (0 to 11) and, where sized times 16,
        /// also by the position bits ps.
        /// </summary>
        readonly ushort[] isMatch = P(Estados * 16), isRep = P(Estados), isRepG0 = P(Estados),
            isRepG1 = P(Estados), isRepG2 = P(Estados), isRep0Long = P(Estados * 16),
            posSlot = P(LenToPosStates << 6),
            posDec = P(NumFullDistances - EndPosModelIndex + 1), align = P(1 << AlignBits);
        readonly Len len = new(), repLen = new();

        public Dec(byte[] e, int lc, int lp, int pb, uint dic, long tam, bool conhecido)
        { this.e = e; this.lc = lc; this.lp = lp; this.pb = pb; this.dic = dic; this.tam = tam; this.conhecido = conhecido; lit = P(0x300 << (lc + lp));
            // The stream starts with a zero byte, then four bytes seed code.
            if (Byte() != 0) throw new ErroLzma("fluxo LZMA corrompido (1º byte)");
            for (int i = 0; i < 4; i++) code = code << 8 | Byte();
            if (code == range) throw new ErroLzma("fluxo LZMA corrompido"); }

        byte Byte() { if (ip >= e.Length) throw new ErroLzma("fluxo LZMA cortado"); return e[ip++]; }
        /// <summary>
        /// Keeps range at or above 2^24 by shifting in another input byte, so the 11-bit
        /// probability multiply in Bit keeps its precision.
        /// </summary>
        void Normalizar() { if (range < TopValue) { range <<= 8; code = code << 8 | Byte(); } }
        /// <summary>
        /// Decodes one bit against p[i] and moves that probability 1/32 of the way toward the bit
        /// seen, so repeated bits become cheaper.
        /// </summary>
        int Bit(ushort[] p, int i)
        { uint n = p[i], b = (range >> BitsModelo) * n;
          int r;
          if (code < b) { n += (Total - n) >> Mover; range = b; r = 0; }
          else { n -= n >> Mover; code -= b; range -= b; r = 1; }
          p[i] = (ushort)n; Normalizar(); return r; }
        /// <summary>
        /// Reads n bits at a fixed one-half probability, used for the high bits of large distances.
        /// </summary>
        uint Diretos(int n)
        { uint r = 0;
          while (n-- > 0) { range >>= 1; code -= range; uint t = 0 - (code >> 31); code += range & t;
              if (code == range) throw new ErroLzma("fluxo LZMA corrompido"); Normalizar(); r = (r << 1) + (t + 1); }
          return r; }
        /// <summary>
        /// Walks a bit tree from the most significant bit; m starts at 1, so subtracting 1 &lt;&lt;
        /// bits removes that leading marker.
        /// </summary>
        int Arvore(ushort[] p, int ofs, int bits)
        { int m = 1; for (int i = 0; i < bits; i++) m = (m << 1) + Bit(p, ofs + m);
          return m - (1 << bits); }
        /// <summary>
        /// Same tree walk, but the decoded bits fill the value from the least significant end.
        /// </summary>
        int ArvoreRev(ushort[] p, int ofs, int bits)
        { int m = 1, s = 0;
          for (int i = 0; i < bits; i++) { int b = Bit(p, ofs + m); m = (m << 1) + b; if (b != 0) s |= 1 << i; }
          return s; }
        sealed class Len { public readonly ushort[] escolha = P(2), baixo = P(16 << 3), meio = P(16 << 3), alto = P(1 << 8); }
        /// <summary>
        /// Length codes 0 to 7 and 8 to 15 use trees chosen by ps, and 16 to 271 use one shared
        /// 8-bit tree; MatchMinLen is added afterwards.
        /// </summary>
        int LerLen(Len l, int ps)
        { if (Bit(l.escolha, 0) == 0) return Arvore(l.baixo, ps << 3, 3);
          if (Bit(l.escolha, 1) == 0) return 8 + Arvore(l.meio, ps << 3, 3);
          return 16 + Arvore(l.alto, 0, 8); }
        /// <summary>
        /// dist is one-based: Atras(1) is the last byte written.
        /// </summary>
        byte Atras(uint dist) => saida[saida.Count - (int)dist];
        uint Distancia(int l)
        { int ls = Math.Min(l, LenToPosStates - 1);
          int slot = Arvore(posSlot, ls << 6, 6);
          if (slot < 4) return (uint)slot;
          // Slots 4 and up mean a 2-or-3 prefix followed by limpos extra bits. Slot 9 gives limpos
          // 3 and d 24, and the reverse tree then adds 0 to 7, giving 24 to 31.
          int limpos = (slot >> 1) - 1; uint d = (uint)((2 | (slot & 1)) << limpos);
          if (slot < EndPosModelIndex)
              d += (uint)ArvoreRev(posDec, (int)d - slot, limpos);
          else
              d += (Diretos(limpos - AlignBits) << AlignBits) + (uint)ArvoreRev(align, 0, AlignBits);
          return d; }

        public byte[] Rodar()
        {
            uint rep0 = 0, rep1 = 0, rep2 = 0, rep3 = 0; int estado = 0;
            // With an unknown size tam equals max, so the loop ends at the end marker and fails past max.
            while (!conhecido || saida.Count < tam)
            {
                // With an unknown size a match can overshoot max; this rejects the output before
                // more is decoded.
                if (saida.Count > tam) throw new ErroLzma($"tamanho LZMA fora do limite (> {tam} B)");
                // is_match decide token (0, literal) ou casamento (1, tamanho+distancia);
                // is_rep e, dentro do rep, is_rep_G0/G1/G2/Long decidem qual distancia usar.
                int ps = saida.Count & ((1 << pb) - 1);
                if (Bit(isMatch, (estado << 4) + ps) == 0)
                {
                    int prev = saida.Count > 0 ? saida[^1] : 0;
                    var lit = this.lit;
                    // The literal table is chosen by the lp low position bits and the top lc bits
                    // of the previous byte. With lc 3, lp 0 and a previous byte of 0xE8, it starts
                    // at 0x300*7.
                    int i = 0x300 * ((((saida.Count & ((1 << lp) - 1)) << lc)) + (prev >> (8 - lc)));
                    int c = 1;
                    // States 7 and up follow a match, so the byte at rep0 guides decoding for as
                    // long as its bits agree with the decoded ones.
                    if (estado >= 7)
                    {
                        int m = Atras(rep0 + 1);
                        do
                        {
                            int mb = m >> 7 & 1;
                            m <<= 1;
                            int bit = Bit(lit, i + ((1 + mb) << 8) + c);
                            c = c << 1 | bit;
                            if (mb != bit) break;               // dessincronizou; volta à procura normal
                        } while (c < 0x100);
                    }
                    while (c < 0x100) c = c << 1 | Bit(lit, i + c);
                    { int v = c - 0x100; saida.Add((byte)v); estado = estado < 4 ? 0 : estado < 10 ? estado - 3 : estado - 6; continue; }
                }
                uint d; int l;
                if (Bit(isRep, estado) != 0)                // repetição de uma distância anterior
                {
                    if (saida.Count == 0) throw new ErroLzma("fluxo LZMA corrompido (repetição no início)");
                    if (Bit(isRepG0, estado) == 0)
                    {
                        if (Bit(isRep0Long, (estado << 4) + ps) == 0)
                        {
                            // Short repeat: one byte copied from rep0, with no length read.
                            estado = estado < 7 ? 9 : 11;   // repetição de 1 byte
                            saida.Add(Atras(rep0 + 1));
                            continue;
                        }
                        d = rep0;
                    }
                    else
                    {
                        if (Bit(isRepG1, estado) == 0) d = rep1;
                        else
                        {
                            if (Bit(isRepG2, estado) == 0) d = rep2;
                            else { d = rep3; rep3 = rep2; }
                            rep2 = rep1;
                        }
                        // The chosen distance becomes rep0 and those it passed shift down one
                        // place, so the four most recent distances are kept.
                        rep1 = rep0; rep0 = d;
                    }
                    l = LerLen(repLen, ps);
                    estado = estado < 7 ? 8 : 11;
                }
                else                                       // distância nova
                {
                    rep3 = rep2; rep2 = rep1; rep1 = rep0;
                    l = LerLen(len, ps);
                    estado = estado < 7 ? 7 : 10;
                    // The slot context is the length capped at 3, so it must be read after LerLen.
                    d = Distancia(l); rep0 = d;
                    // Marcador de fim.
                    if (d == uint.MaxValue) break;
                    // Rejects a distance outside the dictionary or beyond the bytes already
                    // written, which Atras would otherwise read before the buffer.
                    if (d >= dic || d >= (uint)saida.Count) throw new ErroLzma("fluxo LZMA corrompido (distância)");
                }
                l += MatchMinLen;
                // Copies byte by byte so overlapping matches (d less than l) repeat the bytes just
                // written; a known size cuts the copy short.
                for (int k = 0; k < l && (!conhecido || saida.Count < tam); k++) saida.Add(Atras(d + 1));
            }
            // An end marker before the stated size is an error.
            if (conhecido && saida.Count != tam) throw new ErroLzma("fluxo LZMA terminou antes do tamanho");
            return saida.ToArray();
        }
    }
}
