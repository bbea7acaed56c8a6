using System;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

namespace DorveFen.Motor;

public sealed partial class BancoBiquad
{
    /// <summary>
    /// Roda as seções de todos os itens da fila sobre n amostras. Com AVX, cada lado (l ou r) de cada item é uma
    /// faixa double de x (passo W, múltiplo de 4): a seção s de todos os itens passa junta, 8 faixas por vez
    /// (Dois) e 4 na sobra (Um); item com menos seções recebe a identidade (B0 = 1). Como o ParBiquad, o valor
    /// fica em double dentro de um par de seções e volta a float depois de cada par, então o resultado é o do
    /// CadeiaDsp.ProcessarEq. Sem AVX, cada item passa sozinho pelo mesmo caminho do CadeiaDsp.
    /// </summary>
    public unsafe void Processar(int n)
    {
        if (itens.Count == 0 || n <= 0) return;
        if (!Avx.IsSupported)
        {
            foreach (var (s, l, r) in itens) ProcessarUm(s, l, r, n);
            return;
        }
        int W = (itens.Count * 2 + 3) & ~3, G = W / 4, S = 0;
        foreach (var it in itens) S = Math.Max(S, it.s.Length);
        if (x.Length < W * n) x = new double[W * n];
        if (cf.Length < S * G * 5) cf = new Vector256<double>[S * G * 5];
        if (z.Length < S * G * 2) z = new Vector256<double>[S * G * 2];
        Array.Clear(x, 0, W * n);
        for (int k = 0; k < itens.Count; k++)
        {
            var (_, l, r) = itens[k];
            for (int i = 0; i < n; i++) { x[i * W + 2 * k] = l[i]; x[i * W + 2 * k + 1] = r[i]; }
        }
        // Coeficientes e estado por seção e grupo de 4 faixas: faixa 2k é o lado esquerdo do item k, 2k+1 o direito.
        Span<double> b0 = stackalloc double[4], b1 = stackalloc double[4], b2 = stackalloc double[4], a1 = stackalloc double[4],
                     a2 = stackalloc double[4], z1 = stackalloc double[4], z2 = stackalloc double[4];
        for (int s = 0; s < S; s++)
            for (int g = 0; g < G; g++)
            {
                for (int j = 0; j < 4; j++)
                {
                    var q = Secao(g * 4 + j, s);
                    bool dir = (j & 1) == 1;
                    b0[j] = q?.B0 ?? 1; b1[j] = q?.B1 ?? 0; b2[j] = q?.B2 ?? 0; a1[j] = q?.A1 ?? 0; a2[j] = q?.A2 ?? 0;
                    z1[j] = q == null ? 0 : dir ? q.r1 : q.l1;
                    z2[j] = q == null ? 0 : dir ? q.r2 : q.l2;
                }
                int c = (s * G + g) * 5, e = (s * G + g) * 2;
                cf[c] = Vector256.Create(b0[0], b0[1], b0[2], b0[3]); cf[c + 1] = Vector256.Create(b1[0], b1[1], b1[2], b1[3]);
                cf[c + 2] = Vector256.Create(b2[0], b2[1], b2[2], b2[3]); cf[c + 3] = Vector256.Create(a1[0], a1[1], a1[2], a1[3]);
                cf[c + 4] = Vector256.Create(a2[0], a2[1], a2[2], a2[3]);
                z[e] = Vector256.Create(z1[0], z1[1], z1[2], z1[3]); z[e + 1] = Vector256.Create(z2[0], z2[1], z2[2], z2[3]);
            }
        fixed (double* px = x)
        fixed (Vector256<double>* pc = cf, pz = z)
        {
            for (int s = 0; s < S; s++)
            {
                int g = 0;
                for (; g + 1 < G; g += 2) Dois(px + g * 4, W, n, pc + (s * G + g) * 5, pz + (s * G + g) * 2);
                if (g < G) Um(px + g * 4, W, n, pc + (s * G + g) * 5, pz + (s * G + g) * 2);
                // Fim de um par de seções: volta a float, como o ParBiquad escreve.
                if ((s & 1) == 1) for (int i = 0; i < W * n; i++) px[i] = (float)px[i];
            }
        }
        for (int k = 0; k < itens.Count; k++)
        {
            var (sec, l, r) = itens[k];
            for (int i = 0; i < n; i++) { l[i] = (float)x[i * W + 2 * k]; r[i] = (float)x[i * W + 2 * k + 1]; }
            for (int s = 0; s < sec.Length; s++)
            {
                var q = sec[s];
                int e = (s * G + k / 2) * 2, j = (k & 1) * 2;
                q.l1 = SemDenormal(z[e].GetElement(j)); q.r1 = SemDenormal(z[e].GetElement(j + 1));
                q.l2 = SemDenormal(z[e + 1].GetElement(j)); q.r2 = SemDenormal(z[e + 1].GetElement(j + 1));
            }
        }
    }

    /// <summary>A seção s do item dono da faixa, ou nula (identidade) quando o item não tem tantas.</summary>
    private Biquad? Secao(int faixa, int s)
    {
        int k = faixa / 2;
        return k < itens.Count && s < itens[k].s.Length ? itens[k].s[s] : null;
    }
}
