using System;
using System.Buffers.Binary;

namespace DorveFen.Motor;

public sealed class DecodPcmMov : IDecodAudio, IDisposable       // PCM cru (sowt/twos/raw 8-bit): Canais · Taxa · Ler(dst,out t em s) · Buscar(s)
{
    /// Confere se a trilha PCM cru (sowt/twos/raw 8 bits) é tocável.
    public static bool Serve(TrilhaMov? a)
    {
        // The negated comparison also rejects a NaN rate.
        if (a == null || a.Canais < 1 || a.Canais > 8 || !(a.Taxa >= 8000)) return false;
        return (a.Fourcc is "sowt" or "twos" && a.Bits is 8 or 16) || (a.Fourcc == "raw " && a.Bits == 8);
    }
    public int Canais { get; }
    public int Taxa { get; }
    readonly IFonteMov f;
    readonly TrilhaMov a;
    readonly int bytesQ;
    int pac;
    long dentro;
    byte[] buf = new byte[1 << 16];   // teto de leitura por chamada: 65 536 bytes

    public DecodPcmMov(IFonteMov f, TrilhaMov a)
    {
        this.f = f; this.a = a;
        Canais = a.Canais; Taxa = (int)Math.Round(a.Taxa);
        // Bytes per frame. For example, stereo 16-bit gives 4.
        bytesQ = a.Canais * a.Bits / 8;
    }
    double Tempo(int i) => (double)a.Amostras[i].Tempo / a.Escala;
    /// busca binária pelo último pacote com Tempo ≤ s; o resto vira deslocamento dentro do pacote
    public void Buscar(double s)
    {
        int lo = 0, hi = a.Amostras.Length - 1;
        // Rounding the midpoint up lets lo = meio always make progress. A time before the first
        // packet lands on packet 0, and Max then clamps the offset to 0.
        while (lo < hi) { int meio = (lo + hi + 1) / 2; if (Tempo(meio) <= s) lo = meio; else hi = meio - 1; }
        pac = lo;
        dentro = Math.Max(0, (long)Math.Round((s - Tempo(lo)) * Taxa));
        // An offset at or past the packet's end moves to the start of the next packet.
        if (pac < a.Amostras.Length && dentro * bytesQ >= a.Amostras[pac].Tam) { pac++; dentro = 0; }
    }
    public int Ler(float[] dst, out double t)
    {
        t = 0;
        while (pac < a.Amostras.Length)
        {
            var am = a.Amostras[pac];
            // Trailing bytes that do not fill a whole frame are skipped.
            long fim = am.Tam / bytesQ;
            if (dentro >= fim) { pac++; dentro = 0; continue; }
            // Capped by the packet remainder, by whole frames that fit in dst, and by the 64 KiB
            // buffer. For 16-bit stereo the buffer allows 16384 frames.
            int q = (int)Math.Min(fim - dentro, (long)Math.Min(dst.Length / Canais, buf.Length / bytesQ));
            // t is the time of the first frame returned.
            t = Tempo(pac) + (double)dentro / Taxa;
            f.Ler(am.Pos + dentro * bytesQ, buf.AsSpan(0, q * bytesQ));
            int n = q * Canais;
            if (a.Bits == 16) { bool le = a.Fourcc == "sowt"; for (int i = 0; i < n; i++)              // sowt = Int16 little-endian; twos = big-endian
                { var v = le ? BinaryPrimitives.ReadInt16LittleEndian(buf.AsSpan(i * 2)) : BinaryPrimitives.ReadInt16BigEndian(buf.AsSpan(i * 2));
                    // Dividing by 32768 maps −32768 to exactly −1.0 and 32767 to just under 1.0.
                    dst[i] = v / 32768f; } }
            else for (int i = 0; i < n; i++) dst[i] = a.Fourcc == "raw " ? (buf[i] - 128) / 128f : (sbyte)buf[i] / 128f;   // 8 bit: raw sem sinal, sowt/twos com sinal
            dentro += q;
            // Returns frames, not samples. dst holds q·Canais interleaved values, and a single
            // call never crosses a packet boundary.
            return q;
        }
        // Zero means the last packet has been consumed.
        return 0;
    }
    public void Dispose() { }   // o dono da fonte é o chamador
}
