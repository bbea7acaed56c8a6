/*
 * Converts a video window rectangle to and from eight little-endian bytes, with width and height
 * as unsigned 16-bit values and X and Y as signed ones; De undoes Bytes for in-range values.
 */
namespace DorveFen.Nova.Classic;

/// <summary>Retângulo da janela que leva o vídeo (coordenadas do mapeamento).</summary>
public readonly record struct JanelaVideo(int W, int H, int X, int Y)
{
    public byte[] Bytes()
    {
        var b = new byte[8];
        void P(int i, int v) { b[i] = (byte)(v & 0xFF); b[i + 1] = (byte)((v >> 8) & 0xFF); }
        P(0, W); P(2, H); P(4, X); P(6, Y);
        return b;
    }

    public static JanelaVideo De(byte[] d, int i) =>
        new(U16(d, i), U16(d, i + 2), S16(d, i + 4), S16(d, i + 6));

    internal static int U16(byte[] d, int i) => d[i] | (d[i + 1] << 8);
    /// <summary>
    /// The cast to short sign-extends the value, so bytes FF FF read back as -1.
    /// </summary>
    internal static int S16(byte[] d, int i) => unchecked((short)(d[i] | (d[i + 1] << 8)));
}
