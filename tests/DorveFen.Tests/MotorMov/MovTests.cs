/*
 * These tests build QuickTime files from bytes with the Mov helpers. They check that QtDemuxer
 * reads sample tables and edit lists, that DecodPcmMov decodes sowt PCM, and that FonteVideo opens
 * DXV and refuses HAP and ProRes. Each test writes into a per-instance temp folder, which Dispose
 * deletes.
 */
using DorveFen.Motor;
using Xunit;
using static DorveFen.Tests.MotorMov.Mov;

namespace DorveFen.Tests.MotorMov;

public sealed class MovTests : IDisposable
{
    readonly string pasta = Directory.CreateTempSubdirectory("dorvefen-mov").FullName;
    public void Dispose() => Directory.Delete(pasta, true);

    string Gravar(byte[] b)
    {
        var c = Path.Combine(pasta, Guid.NewGuid().ToString("N") + ".mov");
        File.WriteAllBytes(c, b);
        return c;
    }

    [Fact]
    public void VideoEPcmSowt_TabelaDeAmostrasEDecodPcmMov()
    {
        // mdat: quadro 0 | áudio 0..3 | quadros 1 e 2 | áudio 4..7 (estéreo 16 bits LE: quadro i = +i·1000, −i·1000).
        byte[] Pcm(int de) => [.. Enumerable.Range(de, 4).SelectMany(i => BitConverter.GetBytes((short)(i * 1000)).Concat(BitConverter.GetBytes((short)(-i * 1000))))];
        // The layout is 10 bytes of frame 0, then 16 bytes of audio frames 0..3, then 50 bytes for
        // frames 1 and 2 (20 + 30), then audio frames 4..7. All offsets count from Dados.
        byte[] dados = [.. new byte[10], .. Pcm(0), .. new byte[50], .. Pcm(4)];
        var video = Trak("vide", 600, 60, Video("avc1", 32, 16), [(3, 20)], [(1, 1), (2, 2)], 0, [10, 20, 30], [Dados, Dados + 26]);
        // Áudio com edit list começando na amostra 2, stsz de tamanho 1 (um quadro de áudio por amostra) e co64.
        var audio = Trak("soun", 8000, 8, Sowt(2, 16, 8000), [(8, 1)], [(1, 4)], 1, new int[8], [Dados + 10, Dados + 76], co64: true, inicio: 2);
        var caminho = Gravar(Arquivo(dados, video, audio));

        using var f = new LeitorArquivo(caminho);
        var d = QtDemuxer.Abrir(f);
        var v = d.Video!;
        Assert.Equal(("avc1", 32, 16, 30.0, 0.1), (v.Fourcc, v.Largura, v.Altura, v.Qps, v.DuracaoS));
        // Frames 1 and 2 share the chunk at Dados + 26, so frame 2 sits at 26 + 20 = 46.
        Assert.Equal(new TrilhaMov.Amostra[] { new(Dados, 10, 0), new(Dados + 26, 20, 20), new(Dados + 46, 30, 40) }, v.Amostras);
        // TempoS divides the stored time 40 by the 600 timescale.
        Assert.Equal(40 / 600.0, v.TempoS(2));
        var a = d.Audio!;
        Assert.Equal(("sowt", 2, 16, 8000.0, 2 / 8000.0), (a.Fourcc, a.Canais, a.Bits, a.Taxa, a.InicioMidiaS));
        // Each chunk holds 4 stereo 16-bit frames, 4 × 4 = 16 bytes. The edit starting at sample 2
        // shifts the chunk times to -2 and 2.
        Assert.Equal(new TrilhaMov.Amostra[] { new(Dados + 10, 16, -2), new(Dados + 76, 16, 2) }, a.Amostras);

        Assert.True(DecodPcmMov.Serve(a));
        using var pcm = new DecodPcmMov(f, a);
        pcm.Buscar(0);
        var buf = new float[64];
        // Os 2 quadros antes do início da edição ficam de fora; cada Ler não passa de um chunk.
        Assert.Equal(2, pcm.Ler(buf, out double t));
        // Samples scale by 1/32768. Frame 2 gives +2000 and -2000, and buf[3] is frame 3's right
        // channel, -3000.
        Assert.Equal((0.0, 2000 / 32768f, -2000 / 32768f, -3000 / 32768f), (t, buf[0], buf[1], buf[3]));
        Assert.Equal(4, pcm.Ler(buf, out t));
        // The second chunk starts at media time 2/8000 s, and buf[7] is frame 7's right channel,
        // -7000.
        Assert.Equal((2 / 8000.0, 4000 / 32768f, -7000 / 32768f), (t, buf[0], buf[7]));
        Assert.Equal(0, pcm.Ler(buf, out _));
    }

    static readonly byte[] Blocos = [.. Enumerable.Range(1, 32).Select(i => (byte)i)];

    /// <summary>.mov com uma trilha de vídeo de 2 quadros 16×4; DXV = BC1 cru no cabeçalho antigo.</summary>
    string MovDe(string fourcc)
    {
        // Each frame is a 4-byte header word followed by the 32 Blocos bytes, 36 bytes in all,
        // which matches the sample size passed to Trak.
        byte[] quadro = [.. BitConverter.GetBytes((0x82u << 24) | 32u), .. Blocos];
        return Gravar(Arquivo([.. quadro, .. quadro],
            Trak("vide", 30, 2, Video(fourcc, 16, 4), [(2, 1)], [(1, 2)], 36, new int[2], [Dados])));
    }

    [Fact]
    public unsafe void DxvMov_AbrePelaFonteVideoEDecodificaPelaDxvLib()
    {
        var caminho = MovDe("DXD3");
        using var fv = new FonteVideo { Id = "v", Caminho = caminho };
        fv.Abrir(() => new LeitorArquivo(caminho));
        Assert.Equal(("pronto", "DXV", 0, 2, 16, 4, 30.0), (fv.Estado, fv.Codec, fv.Formato, fv.Quadros, fv.Lc, fv.Ac, fv.Qps));
        Assert.Equal("ok", DxvLib.Estado);

        var am = fv.Mov!.Video!.Amostras[0];
        var pacote = new byte[am.Tam];
        fv.Fonte!.Ler(am.Pos, pacote);
        DxvLib.Tamanhos(fv.Formato, fv.Lc, fv.Ac, out int t0, out int t1);
        var p0 = new byte[t0];
        fixed (byte* d0 = p0)
            Assert.Equal(0, DxvLib.Decodificar(pacote, fv.Lc, fv.Ac, d0, t0, null, t1));
        Assert.Equal(Blocos, p0);
    }

    [Theory]
    [InlineData("Hap1", "HAP")]
    [InlineData("apcn", "ProRes")]
    public void HapEProResSaoRecusados(string fourcc, string codec)
    {
        var caminho = MovDe(fourcc);
        using var fv = new FonteVideo { Id = "v", Caminho = caminho };
        fv.Abrir(() => new LeitorArquivo(caminho));
        // Neither file throws on open: each ends in the erro state with code formato and names its
        // codec.
        Assert.Equal(("erro", "formato", codec), (fv.Estado, fv.Codigo, fv.Codec));
    }
}
