/*
 * Encodes raw 32-bit pixel buffers as minimal PNG files and reads 32-bit BMP files back into pixel
 * buffers. Codificar writes the signature, then IHDR, a single zlib-compressed IDAT and IEND. Each
 * chunk is framed by Bloco, which checksums it using the crcT table. LerBmp32 returns top-down
 * BGRA bytes in the layout Codificar accepts with its default bgra=true.
 */
using System.Buffers.Binary;

namespace DorveFen;

// PNG mínimo (8 bits por canal, RGBA, sem entrelaçamento). LerBmp32 lê de volta um BMP de 32 bits.
public static class Png
{
    // tabela CRC-32
    private static readonly uint[] crcT = Enumerable.Range(0, 256).Select(n =>
    {
        // Standard reflected CRC-32 table for polynomial 0xEDB88320, with one entry for each byte
        // value 0 to 255.
        uint c = (uint)n;
        for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
        return c;
    }).ToArray();
    private static uint Crc(byte[] b, int i, int n)
    {
        // Checksums b[i] through b[i+n-1], with the all-ones start and final inversion that PNG
        // uses.
        uint c = 0xFFFFFFFF;
        for (int k = i; k < i + n; k++) c = crcT[(c ^ b[k]) & 0xFF] ^ (c >> 8);
        return c ^ 0xFFFFFFFF;
    }
    private static void Bloco(Stream s, string tipo, byte[] dados)
    {
        // Chunk layout is a big-endian length, a 4-byte ASCII type, the data and a CRC; IEND with
        // no data is therefore 12 bytes.
        var b = new byte[8 + dados.Length + 4];
        BinaryPrimitives.WriteUInt32BigEndian(b, (uint)dados.Length);
        System.Text.Encoding.ASCII.GetBytes(tipo).CopyTo(b, 4);
        dados.CopyTo(b, 8);
        // The CRC covers the type and the data but not the length field.
        BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(8 + dados.Length), Crc(b, 4, 4 + dados.Length));
        s.Write(b);
    }

    // px w*h*4 pixels; "bgra" diz a ordem dos canais de entrada.
    public static byte[] Codificar(byte[] px, int w, int h, bool bgra = true)
    {
        using var ms = new MemoryStream();
        ms.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        var ihdr = new byte[13];
        BinaryPrimitives.WriteUInt32BigEndian(ihdr, (uint)w); BinaryPrimitives.WriteUInt32BigEndian(ihdr.AsSpan(4), (uint)h);
        // Bit depth 8 and color type 6 (RGBA); the compression, filter and interlace bytes stay
        // zero.
        ihdr[8] = 8; ihdr[9] = 6;
        Bloco(ms, "IHDR", ihdr);
        using (var raw = new MemoryStream())
        {
            // leaveOpen keeps raw usable after z is disposed, and disposing z flushes the last
            // compressed data before raw.ToArray runs.
            using (var z = new System.IO.Compression.ZLibStream(raw, System.IO.Compression.CompressionLevel.Fastest, true))
            {
                var linha = new byte[1 + w * 4];
                for (int y = 0; y < h; y++)
                {
                    // Filter type 0 (none) leads every scanline.
                    linha[0] = 0;
                    for (int x = 0; x < w; x++)
                    {
                        int i = (y * w + x) * 4, o = 1 + x * 4;
                        // With bgra, input bytes 0 and 2 are swapped, so B,G,R,A becomes R,G,B,A;
                        // alpha stays in place.
                        linha[o] = px[i + (bgra ? 2 : 0)]; linha[o + 1] = px[i + 1]; linha[o + 2] = px[i + (bgra ? 0 : 2)]; linha[o + 3] = px[i + 3];
                    }
                    z.Write(linha);
                }
            }
            Bloco(ms, "IDAT", raw.ToArray());
        }
        Bloco(ms, "IEND", Array.Empty<byte>());
        return ms.ToArray();
    }

    // Lê BMP de 32 bits de volta para pixels top-down BGRA em bytes.
    public static (byte[] px, int w, int h)? LerBmp32(string arq)
    {
        byte[] b = File.ReadAllBytes(arq);
        // Requires a full 54-byte header, the "BM" signature and a bit count of 32 at offset 28;
        // anything else returns null.
        if (b.Length < 54 || b[0] != 'B' || b[1] != 'M' || BitConverter.ToUInt16(b, 28) != 32) return null;
        int off = BitConverter.ToInt32(b, 10), w = BitConverter.ToInt32(b, 18), h = BitConverter.ToInt32(b, 22);
        // A negative height marks top-down row order; a positive one means rows are stored
        // bottom-up.
        bool topDown = h < 0; h = Math.Abs(h);
        // The long arithmetic stops the size check itself from overflowing for large dimensions.
        if (w <= 0 || h <= 0 || off + (long)w * h * 4 > b.Length) return null;
        var px = new byte[w * h * 4];
        for (int y = 0; y < h; y++)
            Buffer.BlockCopy(b, off + (topDown ? y : h - 1 - y) * w * 4, px, y * w * 4, w * 4);
        return (px, w, h);
    }
}
