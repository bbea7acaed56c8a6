using System.Buffers.Binary;
using System.Runtime.CompilerServices;

namespace DorveFen.Dxv;

/// <summary>
/// Rotinas de blocos BC1/BC3: conversão da palavra de cor do BC3 para BC1, teste de alfa opaco e
/// decodificação para RGBA.
/// </summary>
public static class BcBlocks
{
    /// <summary>
    /// Expands 5 bits to 8 with rounding, about v*255/31. Addition binds tighter than the shift.
    /// For v=31, t=7921 and (247+7921)&gt;&gt;5 = 255; for v=0 the result is 0.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static int X5(int v)
    {
        int t = v * 255 + 16;
        return (t >> 5) + t >> 5;
    }

    /// <summary>
    /// Same for 6 bits: for v=63, t=16097 and (251+16097)&gt;&gt;6 = 255.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static int X6(int v)
    {
        int t = v * 255 + 32;
        return (t >> 6) + t >> 6;
    }

    /// <summary>
    /// BC3 colour blocks always use four colours, whatever the endpoint order, so callers pass true
    /// for them.
    /// </summary>
    private static void Palette(ushort c0, ushort c1, bool sempreQuatroCores, Span<uint> pal)
    {
        int r0 = X5(c0 >> 11), g0 = X6(c0 >> 5 & 0x3F), b0 = X5(c0 & 0x1F);
        int r1 = X5(c1 >> 11), g1 = X6(c1 >> 5 & 0x3F), b1 = X5(c1 & 0x1F);
        pal[0] = Rgba(r0, g0, b0, 255);
        pal[1] = Rgba(r1, g1, b1, 255);
        if (sempreQuatroCores || c0 > c1)
        {
            // Quatro cores: 2/3 + 1/3
            pal[2] = Rgba((2 * r0 + r1) / 3, (2 * g0 + g1) / 3, (2 * b0 + b1) / 3, 255);
            pal[3] = Rgba((2 * r1 + r0) / 3, (2 * g1 + g0) / 3, (2 * b1 + b0) / 3, 255);
        }
        else
        {
            // BC1 com c0 <= c1: 1/2 + 1/2 e preto transparente
            pal[2] = Rgba((r0 + r1) / 2, (g0 + g1) / 2, (b0 + b1) / 2, 255);
            // Alpha zero here. Only BC1 reaches this, because BC3 always takes the four-colour
            // branch.
            pal[3] = 0;
        }
    }

    /// <summary>
    /// Written little-endian, this gives bytes in R, G, B, A order.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static uint Rgba(int r, int g, int b, int a) => (uint)(r | g << 8 | b << 16 | a << 24);

    /// <summary>Oito referências do canal de alfa (a0 &gt; a1: seis interpolações; senão, quatro mais 0 e 255).</summary>
    private static void AlphaPalette(int a0, int a1, Span<byte> pal)
    {
        pal[0] = (byte)a0;
        pal[1] = (byte)a1;
        if (a0 > a1)
            for (int i = 1; i <= 6; i++) pal[i + 1] = (byte)((7 * a0 - a0 * i + a1 * i) / 7);
        else
        {
            for (int i = 1; i <= 4; i++) pal[i + 1] = (byte)((5 * a0 - a0 * i + a1 * i) / 5);
            pal[6] = 0;
            pal[7] = 255;
        }
    }

    /// <summary>
    /// True se os 8 bytes de alfa de um bloco BC3 resultam em alfa 255 em todos os pixels: cada índice é 0 com
    /// a0 = 255, 1 com a1 = 255, ou 7 com a0 &lt;= a1.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool AlphaBlockOpaque(ReadOnlySpan<byte> a) // alfa e índices, 8 bytes do bloco BC3
    {
        // Sixteen 3-bit indices packed into 48 bits, first pixel in the lowest bits.
        int a0 = a[0], a1 = a[1];
        ulong bits = (ulong)a[2] | (ulong)a[3] << 8 | (ulong)a[4] << 16 | (ulong)a[5] << 24
                     | (ulong)a[6] << 32 | (ulong)a[7] << 40;
        // With a0 = a1 = 255 the four-interpolation palette applies: entries 2-5 and 7 are 255 and
        // entry 6 is 0.
        if (a0 == 255 && a1 == 255)
        {
            // Os dois endpoints em 255: só o índice 6 (zero) quebra a opacidade.
            for (int k = 0; k < 16; k++)
            {
                if ((bits & 7) == 6) return false;
                bits >>= 3;
            }
            return true;
        }
        for (int k = 0; k < 16; k++)
        {
            // Index 7 is 255 only in the a0 <= a1 palette; with a0 > a1 it is an interpolated
            // value.
            bool ok = (int)(bits & 7) switch { 0 => a0 == 255, 1 => a1 == 255, 7 => a0 <= a1, _ => false };
            if (!ok) return false;
            bits >>= 3;
        }
        return true;
    }

    /// <summary>
    /// Converte a palavra de cor de um bloco BC3 (endpoints e índices) para BC1: com c0 &gt; c1 fica como está;
    /// com c0 == c1 os índices zeram e todo pixel pinta o endpoint 0; senão os endpoints trocam de lugar e os
    /// índices são ajustados à troca.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static ulong Bc3ColorToBc1(ulong cor)
    {
        // BC1 gives four colours only when c0 > c1, while BC3 colour always does.
        uint c0 = (uint)(cor & 0xFFFF), c1 = (uint)(cor >> 16 & 0xFFFF), idx = (uint)(cor >> 32);
        if (c0 > c1) return cor;
        // Equal endpoints make every colour the same. Zeroing the indices avoids index 3, which
        // BC1 would turn into transparent black.
        if (c0 == c1) return c0 | (ulong)c1 << 16;
        // XOR with 0x5555_5555 flips the low bit of each 2-bit index (0<->1, 2<->3) to follow the
        // swapped endpoints.
        return c1 | (ulong)c0 << 16 | (ulong)(idx ^ 0x5555_5555) << 32;
    }

    /// <summary>
    /// Decodifica blocos BC1 ou BC3 para RGBA (4 bytes por pixel, linhas de <paramref name="width"/> pixels).
    /// </summary>
    public static void DecodeToRgba(ReadOnlySpan<byte> blocks, bool bc3, int width, int height, Span<byte> rgba)
    {
        // Partial blocks past a multiple of 4 are ignored, and those RGBA pixels are left
        // untouched.
        int wb = width / 4, hb = height / 4, bloco = bc3 ? 16 : 8;
        if (blocks.Length < wb * hb * bloco) throw new ArgumentException("plano curto");
        if (rgba.Length < width * height * 4) throw new ArgumentException("destino curto");
        Span<uint> pal = stackalloc uint[4];
        Span<byte> alfa = stackalloc byte[8];
        for (int by = 0; by < hb; by++)
        for (int bx = 0; bx < wb; bx++)
        {
            var blocoAtual = blocks.Slice((by * wb + bx) * bloco, bloco);
            // A BC3 block holds 8 alpha bytes first, then 8 colour bytes in BC1 layout.
            var cor = bc3 ? blocoAtual[8..] : blocoAtual;
            ushort c0 = BinaryPrimitives.ReadUInt16LittleEndian(cor), c1 = BinaryPrimitives.ReadUInt16LittleEndian(cor[2..]);
            uint bits = BinaryPrimitives.ReadUInt32LittleEndian(cor[4..]);
            Palette(c0, c1, bc3, pal);
            ulong aBits = 0;
            if (bc3)
            {
                AlphaPalette(blocoAtual[0], blocoAtual[1], alfa);
                aBits = blocoAtual[2] | (ulong)blocoAtual[3] << 8 | (ulong)blocoAtual[4] << 16 | (ulong)blocoAtual[5] << 24
                        | (ulong)blocoAtual[6] << 32 | (ulong)blocoAtual[7] << 40;
            }
            for (int row = 0; row < 4; row++)
            {
                // Each output row is width*4 bytes. Block (bx, by), row r starts at pixel
                // ((by*4+r)*width + bx*4).
                var dst = rgba.Slice(((by * 4 + row) * width + bx * 4) * 4, 16);
                for (int col = 0; col < 4; col++)
                {
                    int i = row * 4 + col;
                    uint px = pal[(int)(bits >> (2 * i)) & 3];
                    // Keeps the colour's RGB and replaces its alpha byte.
                    if (bc3) px = px & 0xFFFFFF | (uint)alfa[(int)(aBits >> (3 * i) & 7)] << 24;
                    BinaryPrimitives.WriteUInt32LittleEndian(dst[(col * 4)..], px);
                }
            }
        }
    }
}
