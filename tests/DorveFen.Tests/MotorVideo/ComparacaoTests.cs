using Xunit;
using DorveFen.Motor;

namespace DorveFen.Tests.MotorVideo;

public class ComparacaoTests
{
    /// <summary>BGRA w×h com a cor (b, g, r) em todos os pixels.</summary>
    static byte[] Imagem(int w, int h, byte b, byte g, byte r)
    {
        var a = new byte[w * h * 4];
        for (int i = 0; i < a.Length; i += 4) { a[i] = b; a[i + 1] = g; a[i + 2] = r; a[i + 3] = 255; }
        return a;
    }

    [Fact]
    public void CompararAchaOBlocoDiferenteEOPior()
    {
        const int w = 40, h = 20;                          // grade 3×2; a última coluna tem 8 px
        var a = Imagem(w, h, 10, 10, 10);
        var b = Imagem(w, h, 10, 10, 10);
        // bloco (2,1): o canal verde difere 100 em todos os pixels; bloco (0,0): 20, dentro da tolerância
        for (int y = 16; y < 20; y++) for (int x = 32; x < 40; x++) b[(y * w + x) * 4 + 1] = 110;
        for (int y = 0; y < 16; y++) for (int x = 0; x < 16; x++) b[(y * w + x) * 4 + 2] = 30;
        var r = Comparacao.Comparar(a, b, w, h, 24);
        Assert.Equal(6, r.Blocos);
        Assert.Equal(1, r.Diferentes);
        Assert.Equal(new BlocoDif(2, 1, 100), r.PiorBloco);
        Assert.Equal(100, r.Pior);

        // Com a máscara só na linha de cima, o bloco (2,1) sai da conta.
        var mascara = new bool[w * h];
        for (int i = 0; i < w * 16; i++) mascara[i] = true;
        r = Comparacao.Comparar(a, b, w, h, 24, mascara);
        Assert.Equal(3, r.Blocos);
        Assert.Equal(0, r.Diferentes);
        Assert.Null(r.PiorBloco);

        // A diferença pinta de vermelho só o bloco listado.
        r = Comparacao.Comparar(a, b, w, h, 24);
        var d = Comparacao.Diferencas(a, w, h, r);
        Assert.Equal(230, d[(19 * w + 39) * 4 + 2]);
        Assert.NotEqual(230, d[(0 * w + 0) * 4 + 2]);
    }

    [Fact]
    public void ReconstruirEspalhaCadaFatiaNaEscalaDelaEMarcaOQueFicouDeFora()
    {
        // Tela 16×8 cujo vermelho é 10 × x. A fatia cobre as 4 primeiras colunas da composição 8×8
        // e aparece na tela com 6 de largura: escala 1,5 (não 1, como daria a conta inteira 6/4).
        const int tw = 16, th = 8;
        var tela = new byte[tw * th * 4];
        for (int y = 0; y < th; y++) for (int x = 0; x < tw; x++) tela[(y * tw + x) * 4 + 2] = (byte)(10 * x);
        var fatias = new List<Fatia> { new(0, 0, 4, 8, 0, 0, 6, 8) };
        var (img, cobertos) = Comparacao.Reconstruir(tela, tw, th, tw * 4, fatias, 8, 8, 1, 1, 8, 8);
        // pixel 3: amostras em x = 3,17·1,5, 3,5·1,5, 3,83·1,5 → colunas 4, 5, 5 → (40+50+50)/3
        Assert.Equal(46, img[(2 * 8 + 3) * 4 + 2]);
        Assert.True(cobertos[2 * 8 + 3]);
        Assert.False(cobertos[2 * 8 + 5]);                 // fora de toda fatia
        Assert.Equal(0, img[(2 * 8 + 5) * 4 + 3]);
    }
}
