/*
 * Decodes one DXV frame into the planes of a DxvFrameBuffer. ReadHeader accepts either a 12-byte
 * header that starts with a four-byte format tag, or an older 4-byte header that packs flag bits
 * and the payload length into one word. Decode then uses the format and compression to choose a
 * path: raw copy, LZF, or reconstruction driven by control codes. In that last path, Bc1Words and
 * Bc3Words rebuild 32-bit words, while SingleStream and DualStream rebuild 8-byte HQ elements
 * through Element. Every read goes through Reader, which throws DxvFormatException when input runs
 * out. The opcode buffers are instance fields reused across calls.
 */
using System.Buffers.Binary;
using System.Runtime.CompilerServices;

namespace DorveFen.Dxv;

/// <summary>
/// Decodificador DXV. Lê o cabeçalho do quadro (novo, de 12 bytes com tag,
/// ou antigo, de 4 bytes) e preenche os planos da textura: BC1, BC3
/// pré-multiplicado, ou HQ YCoCg (com ou sem alfa) a partir de fluxos de
/// opcodes por elemento.
/// </summary>
public sealed partial class DxvDecoder
{
    private const uint TagDxt1 = 0x44585431; // "DXT1": BC1 plano
    private const uint TagDxt5 = 0x44585435; // "DXT5": BC3 pre-multiplicado
    private const uint TagYcg6 = 0x59434736; // "YCG6": YCoCg
    private const uint TagYg10 = 0x59473130; // "YG10": YCoCg + alpha

    /// <summary>Lê o cabeçalho de um quadro, novo ou antigo.</summary>
    public static DxvFrameHeader ReadHeader(ReadOnlySpan<byte> packet)
    {
        // Four bytes are needed to read the first little-endian word, which decides between the
        // two header styles.
        if (packet.Length < 4) throw new DxvFormatException("quadro curto");

        uint first = Le32(packet, 0);
        DxvTextureFormat format;
        int nblocks, chunks;
        DxvCompression compression;
        switch (first)
        {
            // ---- cabeçalho novo de 12 bytes ----
            case TagDxt1: format = DxvTextureFormat.Bc1; break;
            case TagDxt5: format = DxvTextureFormat.Bc3Premultiplied; break;
            case TagYcg6: format = DxvTextureFormat.HqYCoCg; break;
            case TagYg10: format = DxvTextureFormat.HqYCoCgAlpha; break;
            // Any first word that is not one of the four tags is parsed as an old header: the top
            // byte holds flags and the low 24 bits hold the body length.
            default:
                // ---- cabeçalho antigo de 4 bytes ----
                int code = (int)(first >> 24);
                // The low nibble minus one. For example, code 0x02 gives fmt 1, which selects BC1
                // even without bit 0x20, while code 0x00 gives -1.
                int fmt = (code & 15) - 1;
                // The old header can only yield Raw or Lzf, so old frames never reach the opcode
                // decoders below.
                compression = (code & 0x80) != 0 ? DxvCompression.Raw : DxvCompression.Lzf;
                // Bit 0x40 is tested first, so code 0x61 becomes Bc3Premultiplied even though bit
                // 0x20 is also set.
                if ((code & 0x40) != 0) format = DxvTextureFormat.Bc3Premultiplied;
                else if ((code & 0x20) != 0 || fmt == 1) format = DxvTextureFormat.Bc1;
                else throw new DxvFormatException($"cabeçalho DXV desconhecido 0x{first:X8}");
                // The length must match exactly. A 1028-byte packet needs a low field of 0x000400.
                if ((int)(first & 0xFFFFFF) != packet.Length - 4)
                    throw new DxvFormatException("tamanho do quadro não confere (cabeçalho antigo)");
                // The old header stores fmt in the block-count slot, reports zero chunks, sets the
                // old flag and a 4-byte header size.
                return new DxvFrameHeader(format, compression, fmt, 0, true, 4);
        }

        // In the new layout, byte 4 is the block count plus one, byte 5 is the chunk count, byte 6
        // is nonzero for raw, and bytes 8 to 11 give the body length. Byte 7 is not read.
        if (packet.Length < 12) throw new DxvFormatException("cabeçalho curto");
        // A stored 0 gives -1 here.
        nblocks = packet[4] - 1;
        chunks = packet[5];
        compression = packet[6] != 0 ? DxvCompression.Raw : DxvCompression.Lz;
        // The length is compared as a signed int, so a stored value of 2^31 or more turns negative
        // and can never match.
        if ((int)Le32(packet, 8) != packet.Length - 12)
            throw new DxvFormatException("tamanho do quadro não confere");
        return new DxvFrameHeader(format, compression, nblocks, chunks, false, 12);
    }

    /// <summary>
    /// Decodifica um quadro e preenche o buffer na textura codificada
    /// (múltiplo de 4).
    /// </summary>
    public unsafe DxvFrameHeader Decode(ReadOnlySpan<byte> packet, int codedWidth, int codedHeight,
        DxvFrameBuffer dst)
    {
        // Prepare runs before any write so that Plane0Size, Plane1Size and HasPlane1 describe this
        // frame's format and coded size.
        DxvFrameHeader header = ReadHeader(packet);
        dst.Prepare(header.Format, codedWidth, codedHeight);
        ReadOnlySpan<byte> body = packet[header.HeaderBytes..];

        switch (header.Compression)
        {
            case DxvCompression.Raw:
            {
                // The raw body must hold Plane0Size plus Plane1Size bytes back to back; any
                // trailing bytes are ignored.
                if (body.Length < dst.Plane0Size + dst.Plane1Size)
                    throw new DxvFormatException("quadro sem compressão incompleto");
                body[..dst.Plane0Size].CopyTo(dst.Plane0);
                if (dst.HasPlane1)
                    body.Slice(dst.Plane0Size, dst.Plane1Size).CopyTo(dst.Plane1);
                return header;
            }
            case DxvCompression.Lzf:
                // LZF writes only into Plane0, and zero-fills up to Plane0Size if the stream ends
                // early.
                Lzf.Decompress(body, dst.Plane0, dst.Plane0Size);
                return header;
        }

        // ---- fluxo comprimido ----
        fixed (byte* data = &body.GetPinnableReference())
        fixed (byte* plane0 = dst.Plane0)
        fixed (byte* plane1 = dst.Plane1)
        {
            // The Reader keeps raw pointers into the pinned body, which stay valid only inside
            // this fixed block.
            var rd = new Reader(data, body.Length);
            switch (header.Format)
            {
                case DxvTextureFormat.Bc1:
                    // Plane0Size is in bytes, so dividing by 4 gives the count of 32-bit words.
                    Bc1Words((uint*)plane0, dst.Plane0Size / 4, ref rd);
                    break;
                case DxvTextureFormat.Bc3Premultiplied:
                    Bc3Words((uint*)plane0, dst.Plane0Size / 4, ref rd);
                    break;
                case DxvTextureFormat.HqYCoCg:
                    // One HQ element per 4x4 block; for example, 64x32 gives 128 blocks. Grow only
                    // ever enlarges, so buffers from a larger earlier frame are kept.
                    int blocks = codedWidth * codedHeight / 16;
                    Grow(ref _ops0, blocks);
                    Grow(ref _ops1, blocks / 2);
                    Grow(ref _ops2, blocks / 2);
                    // Order matters: each stream call leaves rd at the end of its opcode tables,
                    // which is where the next stream's header begins.
                    SingleStream(ref rd, plane0, dst.Plane0Size, _ops0);
                    DualStream(ref rd, plane1, dst.Plane1Size, _ops1, _ops2);
                    break;
                case DxvTextureFormat.HqYCoCgAlpha:
                    int blocksA = codedWidth * codedHeight / 16;
                    Grow(ref _ops0, blocksA);
                    Grow(ref _ops3, blocksA);
                    Grow(ref _ops1, blocksA / 2);
                    Grow(ref _ops2, blocksA / 2);
                    // With alpha, plane 0 also interleaves two streams, using _ops0 and _ops3 for
                    // its two opcode lists.
                    DualStream(ref rd, plane0, dst.Plane0Size, _ops0, _ops3);
                    DualStream(ref rd, plane1, dst.Plane1Size, _ops1, _ops2);
                    break;
            }
        }
        return header;
    }

    // ------------------------------------------------------------------
    // Auxiliares gerais.
    // ------------------------------------------------------------------
    private static void Grow(ref byte[] a, int n)
    {
        // A fresh array replaces the old one without copying; existing contents are not kept.
        if (a.Length < n) a = new byte[n];
    }

    /// <summary>
    /// Builds the value byte by byte, so the result is little-endian whatever the host byte order.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static uint Le32(ReadOnlySpan<byte> b, int p) =>
        (uint)b[p] | ((uint)b[p + 1] << 8) | ((uint)b[p + 2] << 16) | ((uint)b[p + 3] << 24);

    // ==================================================================
    // Fluxo de palavras DXT1.
    // ==================================================================
    private static unsafe void Bc1Words(uint* w, int total, ref Reader rd)
    {
        // Below two words nothing is written; the first two words, one 8-byte BC1 block, are
        // always literal.
        if (total < 2) return;
        w[0] = rd.U32();
        w[1] = rd.U32();
        int pos = 2;
        Control ctl = default;
        while (pos + 2 <= total)
        {
            // Each pass fills two words. A nonzero distance copies a whole pair from that many
            // words back.
            int dist = ctl.Distance(ref rd, 2, pos);
            if (dist != 0)
            {
                w[pos] = w[pos - dist];
                w[pos + 1] = w[pos + 1 - dist];
                pos += 2;
            }
            else
            {
                // A zero code splits the pair: each word gets its own code and is either copied or
                // read as a literal 32-bit value.
                for (int i = 0; i < 2; i++)
                {
                    int d = ctl.Distance(ref rd, 2, pos);
                    w[pos] = d != 0 ? w[pos - d] : rd.U32();
                    pos++;
                }
            }
        }
    }

    /// <summary>
    /// Returns first unchanged unless it equals trigger; in that case it keeps adding 16-bit values
    /// while each is 0xFFFF. For example, 255 with trigger 255, then 0xFFFF and 3, gives 65793.
    /// </summary>
    private static int Extended(ref Reader rd, int first, int trigger)
    {
        int n = first;
        if (first == trigger)
        {
            uint more;
            do { more = rd.U16(); n += (int)more; } while (more == 0xFFFF);
        }
        return n;
    }

    // ==================================================================
    // Fluxo de palavras DXT5 premultiplicado.
    // ==================================================================
    private static unsafe void Bc3Words(uint* w, int total, ref Reader rd)
    {
        // The first four words, one 16-byte BC3 block, are literal. After that, pos advances in
        // halves: two words of alpha, then two words of colour.
        if (total < 4) return;
        for (int i = 0; i < 4; i++) w[i] = rd.U32();
        // run counts how many upcoming alpha halves are still owed as copies of the previous
        // block's alpha.
        int pos = 4, run = 0;
        Control ctl = default;
        while (pos + 2 <= total)
        {
            // A pending run copies alpha from 4 words back without consuming a control code.
            if (run > 0)
            {
                run--;
                w[pos] = w[pos - 4];
                w[pos + 1] = w[pos - 3];
                pos += 2;
            }
            else
            {
                // Checks that at least one byte remains before the control read; the U8/U16/U32
                // checks cover the reads after it.
                if (rd.Left < 1) throw new DxvFormatException("fim inesperado (DXT5)");
                switch (ctl.Next(ref rd))
                {
                    case 0: // valor menor repetido com passo 16
                    {
                        // Count is the byte plus one, extended when that sum hits 256. Whole
                        // 16-byte blocks are copied from the block before, stopping at the texture
                        // end, and continue skips the colour step since both halves are done.
                        int n = Extended(ref rd, rd.U8() + 1, 256);
                        while (n > 0)
                        {
                            if (pos + 4 > total) break;
                            w[pos] = w[pos - 4];
                            w[pos + 1] = w[pos - 3];
                            w[pos + 2] = w[pos - 2];
                            w[pos + 3] = w[pos - 1];
                            pos += 4;
                            n--;
                        }
                        continue;
                    }
                    case 1: // alfa (BC4) igual ao bloco anterior
                        // The byte is extended at 255, and this block's alpha is copied now. For
                        // example, a byte of 3 also copies alpha into the next three blocks
                        // through run.
                        run = Extended(ref rd, rd.U8(), 255);
                        w[pos] = w[pos - 4];
                        w[pos + 1] = w[pos - 3];
                        pos += 2;
                        break;
                    case 2: // alfa copiado de 8 + 4*delta palavras atrás
                        // A delta of 0 means 8 words back, two blocks earlier. Steps of 4 words
                        // keep the source on an alpha half.
                        int nb = 8 + 4 * (int)rd.U16();
                        if (nb > pos) throw new DxvFormatException("referência antes do início (DXT5)");
                        w[pos] = w[pos - nb];
                        w[pos + 1] = w[pos + 1 - nb];
                        pos += 2;
                        break;
                    default:
                        // Code 3 reads the 8 alpha bytes as two literal words.
                        w[pos] = rd.U32();
                        w[pos + 1] = rd.U32();
                        pos += 2;
                        break;
                }
            }
            // After an alpha half there must be room for the matching colour half.
            if (pos + 2 > total) throw new DxvFormatException("textura estourada (DXT5)");
            // The colour half uses the BC1 scheme but with step 4, so distances land on the colour
            // halves of earlier blocks.
            int dist = ctl.Distance(ref rd, 4, pos);
            if (dist != 0)
            {
                w[pos] = w[pos - dist];
                w[pos + 1] = w[pos + 1 - dist];
                pos += 2;
            }
            else
            {
                for (int i = 0; i < 2; i++)
                {
                    int d = ctl.Distance(ref rd, 4, pos);
                    w[pos] = d != 0 ? w[pos - d] : rd.U32();
                    pos++;
                }
            }
        }
    }

    // ==================================================================
    // Tabela de frequências, hash e elementos HQ.
    // ==================================================================
    private static int ReadFrequencies(ref Reader rd, Span<int> freq)
    {
        // Reads counts that must add up to exactly 1024, across at most 256 entries. The low two
        // bits of the first word are dropped, leaving 30 bits, and the buffer is refilled 16 bits
        // at a time whenever fewer than 16 remain.
        freq.Clear();
        ulong bits = rd.U32() >> 2;
        int left = 30, width = 10, remaining = 1024, n = 0;
        while (remaining > 0)
        {
            if (n >= 256) throw new DxvFormatException("tabela de frequências longa demais");
            // Each count is width bits wide; width starts at 10.
            int f = (int)(bits & ((1u << width) - 1));
            if (f > remaining) throw new DxvFormatException("tabela de frequências inválida");
            remaining -= f;
            bits >>= width;
            left -= width;
            freq[n++] = f;
            if (left < 16)
            {
                if (rd.Left <= 0) throw new DxvFormatException("tabela de frequências curta");
                bits |= (ulong)rd.U16() << left;
                left += 16;
            }
            // The field shrinks once the remainder fits in fewer bits. For example, after 600 of
            // 1024 the remainder is 424, which is below 512, so width drops to 9.
            if (width > 0 && remaining < (1 << (width - 1))) width--;
        }
        while (n > 0 && freq[n - 1] == 0) n--;
        if (n == 0) throw new DxvFormatException("tabela de frequências vazia");
        // If 16 or more buffered bits were never used, the last 16-bit read was not needed, so two
        // bytes are handed back to the reader.
        if (left >= 16) rd.Pos -= 2;
        return n;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static int Hash(uint v) => (int)(2654435761u * v >> 24); // hash multiplicativo de 8 bits

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe uint Ends(byte* p) => Unsafe.ReadUnaligned<ushort>(p);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe uint Tri(byte* p) => p[0] | ((uint)p[1] << 8) | ((uint)p[2] << 16);

    // Escrita de 3 bytes = exatamente um RGB de 3 bytes.
    private static unsafe void Put3(byte* d, byte* s)
    {
        d[0] = s[0];
        d[1] = s[1];
        d[2] = s[2];
    }

    /// <summary>
    /// Writes the low byte first, so the value is stored little-endian.
    /// </summary>
    private static unsafe void Put16(byte* d, uint v)
    {
        d[0] = (byte)v;
        d[1] = (byte)(v >> 8);
    }

    /// <param name="stride">8 fluxo simples, 16 fluxo duplo</param>
    private static unsafe void Element(ref Reader rd, ref ElemStream st, byte* basep, byte* d, int stride)
    {
        // An element is 8 bytes: bytes 0 and 1 are endpoints, then two 3-byte groups at offsets 2
        // and 5. prev is the same stream's previous element: stride 8 for one stream, 16 when
        // another stream's element sits between. Callers start after a literal first element, so
        // prev is inside the plane.
        byte* prev = d - stride;
        // A pending repeat consumes neither an opcode nor input.
        if (st.Repeat > 0)
        {
            // Repete o elemento anterior do mesmo fluxo.
            *(ulong*)d = *(ulong*)prev;
            st.Repeat--;
            return;
        }

        // Opcodes above 17 fall to default and leave the destination bytes as they were.
        if (st.Op >= st.OpCount) throw new DxvFormatException("opcodes acabaram");
        int op = st.Ops[st.Op++];
        switch (op)
        {
            default: // demais opcodes: nada a escrever
                return;

            case 0: // repete o anterior e agenda n + 3 repeticoes
            {
                // The byte is extended at 255. This element copies prev, and n + 3 more follow;
                // for example, n = 2 gives five further copies.
                int n = Extended(ref rd, rd.U8(), 255);
                *(ulong*)d = *(ulong*)prev;
                st.Repeat = n + 3;
                return;
            }
            case 1: *(ulong*)d = *(ulong*)prev; return; // anterior menos 8 ou 16

            case 2: // copia de uma referencia anterior
            {
                // Copies all 8 bytes from a back reference and records the result in both
                // histories.
                byte* backp = Back(ref rd, basep, d, stride);

                *(ulong*)d = *(ulong*)backp;
                RememberEnds(ref st, basep, d);
                RememberTri(ref st, basep, d + 2);
                return;
            }
            // Code 3 reads all 8 bytes as literals.
            case 3: *(uint*)d = rd.U32(); *(uint*)(d + 4) = rd.U32(); RememberEnds(ref st, basep, d); RememberTri(ref st, basep, d + 2); return;

            case 4: // tri-byte do historico em d+2
            {
                // The history index is read before the new fields; the read order is fixed by the
                // stream layout.
                byte* majorp = FromTri(ref st, basep, rd.U8());
                Put16(d, rd.U16()); // bits 15..0
                Put3(d + 2, majorp); // bits 23..0
                Put16(d + 5, rd.U16()); // bits 15..0
                d[7] = rd.U8();
                RememberEnds(ref st, basep, d);
                return;
            }
            case 5: // tri-byte do historico em d+5
            {
                // New endpoints and bytes 2 to 4 come from input, and bytes 5 to 7 come from the
                // history.
                byte* majorp = FromTri(ref st, basep, rd.U8());
                Put16(d, rd.U16()); // bits 15..0
                Put16(d + 2, rd.U16()); // bits 31..16
                d[4] = rd.U8();
                Put3(d + 5, majorp); // bits 23..0
                RememberEnds(ref st, basep, d);
                RememberTri(ref st, basep, d + 2);
                return;
            }
            case 6: // dois tri-bytes do historico
            {
                // Two history indexes are read before the 16-bit endpoints.
                byte* major1p = FromTri(ref st, basep, rd.U8());
                byte* major2p = FromTri(ref st, basep, rd.U8());
                Put16(d, rd.U16()); // bits 15..0
                Put3(d + 2, major1p); // bits 23..0
                Put3(d + 5, major2p); // bits 23..0
                RememberEnds(ref st, basep, d);
                return;
            }
            case 7: // novo bits 15..0; resto vem da referencia
            {
                // New endpoints are followed by bytes 2 to 7 taken from the back reference.
                byte* backp = Back(ref rd, basep, d, stride);

                Put16(d, rd.U16()); // bits 15..0
                *(ushort*)(d + 2) = *(ushort*)(backp + 2);
                *(uint*)(d + 4) = *(uint*)(backp + 4);
                RememberEnds(ref st, basep, d);
                RememberTri(ref st, basep, d + 2);
                return;
            }
            case 8: // endpoints do historico; resto novo
            {
                // Endpoints come from the Ends2 history through FromEnds; bytes 2 to 7 are
                // literal.
                byte* majorp = FromEnds(ref st, basep, rd.U8());
                Put16(d, Ends(majorp)); // bits 15..0
                Put16(d + 2, rd.U16());
                *(uint*)(d + 4) = rd.U32();
                RememberTri(ref st, basep, d + 2);
                return;
            }
            case 9: // endpoints do historico, tri-byte do historico em d+2
            {
                byte* majorp = FromEnds(ref st, basep, rd.U8());
                byte* triMajorp = FromTri(ref st, basep, rd.U8()); // bits 23..0
                Put16(d, Ends(majorp));
                Put3(d + 2, triMajorp);
                Put16(d + 5, rd.U16());
                d[7] = rd.U8();
                RememberTri(ref st, basep, d + 2);
                return;
            }
            case 10: // endpoints do historico, tri-byte do historico em d+5
            {
                byte* majorp = FromEnds(ref st, basep, rd.U8());
                byte* triMajorp = FromTri(ref st, basep, rd.U8()); // bits 23..0
                Put16(d, Ends(majorp));
                Put16(d + 2, rd.U16());
                d[4] = rd.U8();
                Put3(d + 5, triMajorp);
                RememberTri(ref st, basep, d + 2);
                return;
            }
            case 11: // endpoints e dois tri-bytes do historico
            {
                // Only history is used here, so only the index bytes are consumed from input.
                byte* majorp = FromEnds(ref st, basep, rd.U8());
                byte* major1p = FromTri(ref st, basep, rd.U8());
                byte* major2p = FromTri(ref st, basep, rd.U8());
                Put16(d, Ends(majorp));
                Put3(d + 2, major1p);
                Put3(d + 5, major2p);
                return;
            }
            case 12: // endpoints do historico; resto vem da referencia
            {
                // The history index byte precedes the 16-bit back distance in the stream.
                byte* majorp = FromEnds(ref st, basep, rd.U8());
                byte* backp = Back(ref rd, basep, d, stride);

                Put16(d, Ends(majorp));
                *(ushort*)(d + 2) = *(ushort*)(backp + 2);
                *(uint*)(d + 4) = *(uint*)(backp + 4);
                RememberTri(ref st, basep, d + 2);
                return;
            }
            case 13: // endpoints do anterior; resto novo
                // Opcodes 13 to 17 mirror 8 to 12, but take the endpoints from prev instead of the
                // Ends2 history.
                Put16(d, Ends(prev));
                Put16(d + 2, rd.U16());
                *(uint*)(d + 4) = rd.U32();
                RememberTri(ref st, basep, d + 2);
                return;
            case 14: // endpoints do anterior; tri-byte do historico em d+2
            {
                byte* triMajorp = FromTri(ref st, basep, rd.U8()); // bits 23..0
                Put16(d, Ends(prev));
                Put3(d + 2, triMajorp);
                Put16(d + 5, rd.U16());
                d[7] = rd.U8();
                RememberTri(ref st, basep, d + 2);
                return;
            }
            case 15: // mesmo caso, tri-byte em d+5
            {
                byte* triMajorp = FromTri(ref st, basep, rd.U8()); // bits 23..0
                Put16(d, Ends(prev));
                Put16(d + 2, rd.U16());
                d[4] = rd.U8();
                Put3(d + 5, triMajorp);
                RememberTri(ref st, basep, d + 2);
                return;
            }
            case 16: // endpoints do anterior; dois tri-bytes do historico
            {
                byte* major1p = FromTri(ref st, basep, rd.U8());
                byte* major2p = FromTri(ref st, basep, rd.U8());
                Put16(d, Ends(prev));
                Put3(d + 2, major1p);
                Put3(d + 5, major2p);
                return;
            }
            case 17: // endpoints do anterior; resto vem da referencia
            {
                byte* backp = Back(ref rd, basep, d, stride);
                Put16(d, Ends(prev));
                *(ushort*)(d + 2) = *(ushort*)(backp + 2);
                *(uint*)(d + 4) = *(uint*)(backp + 4);
                RememberTri(ref st, basep, d + 2);
                return;
            }
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe byte* Back(ref Reader rd, byte* basep, byte* d, int stride)
    {
        // fluxo de referencia
        long back = (long)stride * (rd.U16() + 1);
        // The reference may reach the plane start but not go before it.
        if (back > d - basep) throw new DxvFormatException("referência antes do início (HQ)");
        return d - back;
    }

    // 32 bits LE codedsize; dados flush no final.
    private unsafe void SingleStream(ref Reader rd, byte* plane, int size, byte[] ops)
    {
        // Layout: a U32 byte offset from headerPos to the opcode table, a U32 opcode count, then
        // element data. The reader jumps ahead to load the opcodes, returns to decode elements,
        // and finally moves to opEnd so the next stream starts after this one's opcodes.
        int headerPos = rd.Pos;
        int streamBytes = (int)rd.U32();
        int opCount = (int)rd.U32();
        // The offset must cover the 8 header bytes and stay within the remaining input.
        if (streamBytes < 8 || streamBytes - 8 > rd.Left)
            throw new DxvFormatException("posição dos opcodes inválida");
        int end = rd.Pos;
        rd.Pos = headerPos + streamBytes;
        ReadOpcodes(ref rd, ops, opCount);
        int opEnd = rd.Pos;
        rd.Pos = end;

        var st = new ElemStream { Ops = ops, OpCount = opCount };
        // O primeiro elemento vem literal.
        *(uint*)plane = rd.U32();
        *(uint*)(plane + 4) = rd.U32();
        RememberEnds(ref st, plane, plane);
        RememberTri(ref st, plane, plane + 2);

        for (byte* cur = plane + 8; cur < plane + size; cur += 8)
            Element(ref rd, ref st, plane, cur, 8);

        rd.Pos = opEnd;
    }

    private unsafe void DualStream(ref Reader rd, byte* plane, int size, byte[] opsA, byte[] opsB)
    {
        // The dual header is 12 bytes: the opcode offset, then the A and B opcode counts. The A
        // table comes first and B follows directly after it.
        int headerPos = rd.Pos;
        int streamBytes = (int)rd.U32();
        int countA = (int)rd.U32();
        int countB = (int)rd.U32();
        if (streamBytes < 12 || streamBytes - 12 > rd.Left)
            throw new DxvFormatException("posição dos opcodes inválida");
        int end = rd.Pos;
        rd.Pos = headerPos + streamBytes;
        ReadOpcodes(ref rd, opsA, countA);
        ReadOpcodes(ref rd, opsB, countB);
        int opEnd = rd.Pos;
        rd.Pos = end;

        var stA = new ElemStream { Ops = opsA, OpCount = countA };
        var stB = new ElemStream { Ops = opsB, OpCount = countB };

        // The first 16 bytes hold the first element of each stream, and each element seeds its own
        // stream's histories.
        for (int i = 0; i < 4; i++) *(uint*)(plane + 4 * i) = rd.U32();
        RememberEnds(ref stA, plane, plane);
        RememberTri(ref stA, plane, plane + 2);
        RememberEnds(ref stB, plane, plane + 8);
        RememberTri(ref stB, plane, plane + 10);

        // Each 16-byte slot holds an A element then a B element. The loop stops once fewer than 16
        // bytes remain.
        for (byte* cur = plane + 16; cur + 16 <= plane + size; cur += 16)
        {
            Element(ref rd, ref stA, plane, cur, 16);
            Element(ref rd, ref stB, plane, cur + 8, 16);
        }

        rd.Pos = opEnd;
    }

    // ------------------------------------------------------------------
    private byte[] _ops0 = [], _ops1 = [], _ops2 = [], _ops3 = [];

    /// <summary>
    /// A cursor over pinned bytes. Pos may be reassigned directly by the stream decoders to jump,
    /// and every typed read checks bounds against Length first.
    /// </summary>
    internal struct Reader
    {
        public readonly unsafe byte* Base;
        public readonly int Length;
        public int Pos;

        public unsafe Reader(byte* b, int len)
        {
            Base = b;
            Length = len;
            Pos = 0;
        }

        public int Left => Length - Pos;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe byte U8()
        {
            if (Pos >= Length) Fail();
            return Base[Pos++];
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe uint U16()
        {
            if (Pos + 2 > Length) Fail();
            // ReadUnaligned uses host byte order, unlike the explicit little-endian Le32.
            uint v = Unsafe.ReadUnaligned<ushort>(Base + Pos);
            Pos += 2;
            return v;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe uint U32()
        {
            if (Pos + 4 > Length) Fail();
            uint v = Unsafe.ReadUnaligned<uint>(Base + Pos);
            Pos += 4;
            return v;
        }

        private static void Fail() => throw new DxvFormatException("fim inesperado dos dados do quadro");
    }

    /// <summary>Fluxo de controle: pares de bits LSB primeiro.</summary>
    private struct Control
    {
        /// <summary>
        /// _bits holds one 32-bit word, and _left counts its unused 2-bit codes, 16 per word. A new
        /// word is read from the same Reader only when needed, so control words are interleaved
        /// with literal data in the input.
        /// </summary>
        private uint _bits;
        private int _left;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public uint Next(ref Reader rd)
        {
            if (_left == 0)
            {
                _bits = rd.U32();
                _left = 16;
            }
            uint v = _bits & 3;
            _bits >>= 2;
            _left--;
            return v;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int Distance(ref Reader rd, int step, int pos)
        {
            // Code 0 means no copy, 1 means step, 2 reads a byte b for (b + 2) × step, and 3 reads
            // v for (v + 258) × step. For example, with step 4, code 2 and b = 1 give 12 words
            // back.
            int d = Next(ref rd) switch
            {
                0 => 0,
                1 => step,
                2 => (int)(rd.U8() + 2) * step,
                _ => (int)(rd.U16() + 258) * step,
            };
            // A distance equal to pos is allowed, and points at word 0.
            if (d > pos) throw new DxvFormatException("referência antes do início");
            return d;
        }
    }

    // Estado por fluxo:
    // Ops/OpCount = lista decodificada de indices de opcode mais op = ponteiro de leitura;
    // Repeat = conta explicita restante antes de continuar;
    // Ends2/Tri3 = tabelas de 256 posicoes usadas por RememberEnds/RememberTri.

    /// <summary>Estado por fluxo do HQ (um ou dois por slot de 16).</summary>
    private unsafe struct ElemStream
    {
        /// <summary>
        /// Op is the next index into Ops, and Repeat counts pending copies of the previous element.
        /// </summary>
        public int Op, Repeat, OpCount;
        public byte[] Ops;

        /// <summary>
        /// The two fixed 256-entry tables live inline, so each ElemStream is over 2 KB and is
        /// passed by ref.
        /// </summary>
        public fixed int Ends2[256];

        public fixed int Tri3[256];
    }
}

/// <summary>Descompressor LZF.</summary>
public static class Lzf
{
    /// <summary>O DXV usa bloco bruto com 13 bits de distancia.</summary>
    public static int Decompress(ReadOnlySpan<byte> src, Span<byte> dst, int expected)
    {
        // A control byte below 32 starts a literal run of c + 1 bytes. Otherwise the top 3 bits
        // give the length (7 means an extra length byte follows), and the low 5 bits plus the next
        // byte give the distance. For example, 0x45 then 0x10 copies 4 bytes from 1297 back.
        int i = 0, o = 0;
        while (i < src.Length)
        {
            int c = src[i++];
            if (c < 32)
            {
                int len = c + 1;
                if (i + len > src.Length || o + len > dst.Length)
                    throw new DxvFormatException("LZF: literal estourado");
                src.Slice(i, len).CopyTo(dst.Slice(o));
                i += len;
                o += len;
            }
            else
            {
                int len = c >> 5;
                if (len == 7)
                {
                    if (i >= src.Length) throw new DxvFormatException("LZF: curto");
                    len += src[i++];
                }
                if (i >= src.Length) throw new DxvFormatException("LZF: curto");
                int dist = ((c & 31) << 8) + src[i++] + 1;
                len += 2;
                if (dist > o || o + len > dst.Length)
                    throw new DxvFormatException("LZF: referência inválida");
                // copia da esquerda para a direita; se sobrepôs, os bytes repetem o valor anterior
                for (int n = 0; n < len; n++)
                {
                    dst[o] = dst[o - dist];
                    o++;
                }
            }
        }
        // Zero-fills from the output end up to expected, which requires dst to hold at least
        // expected bytes. The return value is the number of bytes actually produced.
        if (o < expected) dst.Slice(o, expected - o).Clear();
        return o;
    }
}
