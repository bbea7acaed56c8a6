namespace DorveFen.Motor;

/// <summary>Resultado da comparação por blocos entre duas imagens BGRA8.</summary>
public sealed record ResultadoComparacao(int Blocos, int Iguais, int Diferentes,
    double IguaisPct, double Pior, BlocoDif PiorBloco, List<BlocoDif> Lista);

/// <summary>Um bloco diferente: a coluna e a linha dele na grade e a diferença média no pior canal.</summary>
public sealed record BlocoDif(int Bx, int By, double Dif);

/// <summary>
/// Compara a saída do motor com a tela em blocos, na resolução do motor. As duas
/// imagens têm a mesma geometria BGRA8.
/// </summary>
public static class Comparacao
{
    /// <summary>
    /// Default block side in pixels; Diferencas and Recorte must get the same size as Comparar or
    /// the tiles won't line up.
    /// </summary>
    public const int Bloco = 16;
    /// <summary>Diferença média máxima no pior canal que ainda conta como bloco igual.</summary>
    public const int ToleranciaPadrao = 24;

    /// <summary>Compara; <paramref name="mascara"/> (por pixel, w×h) limita ao ladrilhado.
    /// Um bloco só conta se ao menos um quarto dos pixels dele estiver no ladrilhado.</summary>
    public static ResultadoComparacao Comparar(ReadOnlySpan<byte> a, ReadOnlySpan<byte> b,
        int w, int h, int tolerancia, bool[]? mascara = null, int bloco = Bloco)
    {
        // Both images are read with a row stride of exactly w*4 bytes, so padded rows must be
        // repacked before calling.
        if (a.Length < w * h * 4 || b.Length < w * h * 4) throw new ArgumentException("imagem menor que w×h");
        // The grid rounds up: with w = 100 and bloco 16 there are 7 columns, and the last one is 4
        // pixels wide.
        int gw = (w + bloco - 1) / bloco, gh = (h + bloco - 1) / bloco;
        int total = 0, iguais = 0;
        var lista = new List<BlocoDif>();
        BlocoDif? piorBloco = null;
        for (int by = 0; by < gh; by++)
            for (int bx = 0; bx < gw; bx++)
            {
                int x0 = bx * bloco, y0 = by * bloco;
                int x1 = Math.Min(w, x0 + bloco), y1 = Math.Min(h, y0 + bloco);
                long soma = 0; int pix = 0;
                int area = (x1 - x0) * (y1 - y0);
                for (int y = y0; y < y1; y++)
                {
                    int linha = y * w;
                    for (int x = x0; x < x1; x++)
                    {
                        int i = linha + x;
                        // The mask is indexed per pixel (y*w + x), so it needs at least w*h
                        // entries.
                        if (mascara is not null && !mascara[i]) continue;
                        int p = i * 4;
                        int dr = Math.Abs(a[p] - b[p]), dg = Math.Abs(a[p + 1] - b[p + 1]),
                            db = Math.Abs(a[p + 2] - b[p + 2]);
                        // A pixel scores its worst color-channel difference; the alpha byte at p+3
                        // is never compared.
                        soma += Math.Max(dr, Math.Max(dg, db));
                        pix++;
                    }
                }
                // A block needs at least a quarter of its own area inside the mask: an edge block
                // of 4×16 = 64 pixels needs 16. pix == 0 also keeps the division below defined.
                if (pix * 4 < area || pix == 0) continue;          // quase tudo sem leiaute
                total++;
                double dif = (double)soma / pix;
                if (dif <= tolerancia) iguais++;
                else
                {
                    var bd = new BlocoDif(bx, by, Math.Round(dif, 1));
                    lista.Add(bd);
                    // Strict comparison, so on a tie the first block in row order stays the worst.
                    if (piorBloco is null || dif > piorBloco.Dif) piorBloco = bd;
                }
            }
        // With no block counted the result is 100% equal, Pior 0 and PiorBloco null. Pior is the
        // already rounded Dif.
        return new ResultadoComparacao(total, iguais, total - iguais,
            total == 0 ? 100 : Math.Round(100.0 * iguais / total, 2),
            piorBloco?.Dif ?? 0, piorBloco, lista);
    }

    /// <summary>Encolhe sw×sh→dw×dh BGRA8 tirando amostras de quadrículas (leve no
    /// caminho quente do preview).</summary>
    public static byte[] Reduzir(ReadOnlySpan<byte> src, int sw, int sh, int sst, int dw, int dh)
    {
        var d = new byte[dw * dh * 4];
        for (int by = 0; by < dh; by++)
        {
            // The Max keeps at least one source row when dh exceeds sh. With sh = 1080 and dh =
            // 270, row 1 reads source rows 4 to 7.
            int y0 = (int)((long)by * sh / dh), y1 = Math.Max(y0 + 1, (int)((long)(by + 1) * sh / dh));
            for (int bx = 0; bx < dw; bx++)
            {
                int x0 = (int)((long)bx * sw / dw), x1 = Math.Max(x0 + 1, (int)((long)(bx + 1) * sw / dw));
                // The step aims at about 4×4 samples per cell: a 16-pixel cell is read every 4
                // pixels, and a cell 7 or fewer wide reads every pixel.
                int sx = Math.Max(1, (x1 - x0) / 4), sy = Math.Max(1, (y1 - y0) / 4);
                long r = 0, g = 0, bb = 0; int n = 0;
                for (int y = y0; y < y1; y += sy)
                    for (int x = x0; x < x1; x += sx)
                    {
                        // sst is the source row stride in bytes and may be larger than sw*4.
                        int p = y * sst + x * 4;
                        r += src[p]; g += src[p + 1]; bb += src[p + 2]; n++;
                    }
                int o = (by * dw + bx) * 4;
                d[o] = (byte)(r / n); d[o + 1] = (byte)(g / n); d[o + 2] = (byte)(bb / n); d[o + 3] = 255;
            }
        }
        return d;
    }

    /// <summary>Reconstrói a saída do motor a partir da tela: pra cada pixel do motor
    /// acha a fatia que o contém e amostra a tela na posição correspondente. Pixel
    /// sem fatia ou fora da tela fica de fora da máscara devolvida.</summary>
    public static (byte[], bool[]) Reconstruir(ReadOnlySpan<byte> tela, int tw, int th, int tst,
        IReadOnlyList<Fatia> fatias, int compW, int compH, double escX, double escY, int dw, int dh)
    {
        var d = new byte[dw * dh * 4];
        var cobertos = new bool[dw * dh];
        // Composition units per output pixel; slices are matched in composition space.
        double vx = (double)compW / dw, vy = (double)compH / dh;
        for (int y = 0; y < dh; y++)
            for (int x = 0; x < dw; x++)
            {
                double cx = (x + .5) * vx, cy = (y + .5) * vy;
                Fatia? f = null;
                // Slices are tested in list order, so where they overlap the first one wins.
                foreach (var g in fatias)
                    if (cx >= g.X && cy >= g.Y && cx < g.X + g.W && cy < g.Y + g.H) { f = g; break; }
                if (f is null) continue;
                var fa = f.Value;
                double escalaX = fa.Ow / fa.W * escX, escalaY = fa.Oh / fa.H * escY;
                // 9 amostras por pixel (3×3), média linear: absorvem o serrilhado de borda.
                long xr = 0, xg = 0, xb = 0; int n = 0;
                for (int sy = 0; sy < 3; sy++)
                    for (int sx = 0; sx < 3; sx++)
                    {
                        // Sub-sample centers fall at 1/6, 1/2 and 5/6 of the pixel on each axis.
                        double tcx = (x + (sx + .5) / 3) * vx, tcy = (y + (sy + .5) / 3) * vy;
                        int ox = (int)(fa.Ox * escX + (tcx - fa.X) * escalaX),
                            oy = (int)(fa.Oy * escY + (tcy - fa.Y) * escalaY);
                        // Samples off the screen are dropped, and the average uses only the rest.
                        if (ox < 0 || oy < 0 || ox >= tw || oy >= th) continue;
                        int p = oy * tst + ox * 4;
                        xr += tela[p]; xg += tela[p + 1]; xb += tela[p + 2]; n++;
                    }
                // If every sample fell off the screen, the pixel stays zeroed and out of the
                // returned mask.
                if (n == 0) continue;
                int o = (y * dw + x) * 4;
                d[o] = (byte)(xr / n); d[o + 1] = (byte)(xg / n); d[o + 2] = (byte)(xb / n); d[o + 3] = 255;
                cobertos[y * dw + x] = true;
            }
        return (d, cobertos);
    }

    /// <summary>Diferença em fundo escuro: a imagem do motor em cinza a 35%, preto fora
    /// do ladrilhado, e os blocos com diferença tingidos de vermelho.</summary>
    public static byte[] Diferencas(ReadOnlySpan<byte> motor, int w, int h, ResultadoComparacao r,
        bool[]? mascara = null, int bloco = Bloco)
    {
        var d = new byte[w * h * 4];
        for (int i = 0, p = 0; i < w * h; i++, p += 4)
        {
            // Integer mean of the three channels, then 35/100: white gives 255*35/100 = 89.
            byte g = (byte)((motor[p] + motor[p + 1] + motor[p + 2]) / 3 * 35 / 100);
            if (mascara is not null && !mascara[i]) g = 0;      // fora do ladrilhado: preto puro
            d[p] = g; d[p + 1] = g; d[p + 2] = g; d[p + 3] = 255;
        }
        foreach (var bd in r.Lista)
        {
            for (int y = bd.By * bloco; y < Math.Min(h, (bd.By + 1) * bloco); y++)
                for (int x = bd.Bx * bloco; x < Math.Min(w, (bd.Bx + 1) * bloco); x++)
                {
                    int p = (y * w + x) * 4;
                    // Byte 2 is red in BGRA. The tint also covers masked-out pixels inside a
                    // listed block.
                    d[p] = (byte)(d[p] / 3); d[p + 1] = (byte)(d[p + 1] / 3); d[p + 2] = 230;
                }
        }
        return d;
    }

    /// <summary>Recorte 1:1 de um bloco. Num bloco de borda, o que cai fora da imagem
    /// fica zerado (transparente).</summary>
    public static byte[] Recorte(ReadOnlySpan<byte> img, int w, int h, int bx, int by, int bloco = Bloco)
    {
        var d = new byte[bloco * bloco * 4];
        for (int y = 0; y < bloco; y++)
            for (int x = 0; x < bloco; x++)
            {
                int sx = bx * bloco + x, sy = by * bloco + y;
                if (sx >= w || sy >= h) continue;                // fora da imagem
                int s = (sy * w + sx) * 4, o = (y * bloco + x) * 4;
                d[o] = img[s]; d[o + 1] = img[s + 1]; d[o + 2] = img[s + 2]; d[o + 3] = 255;
            }
        return d;
    }
}
