using System;
using System.Collections.Generic;

namespace DorveFen.Nova.Classic;

/// <summary>Um cartão (módulo) na tela, já com as colunas/linhas onde cabe no gabinete.</summary>
public sealed record CartaoScr(int Enviadora, int Porta, int Ordem,
    int X, int Y, int W, int H)
{
    public bool Deitado { get; init; }
    public int? AlturaFisica { get; init; }
    /// <summary>Largura do cartão no quadro físico (desfaz a girada da tela).</summary>
    public int WF => Deitado ? H : W;
    /// <summary>Altura do cartão no quadro físico.</summary>
    public int HF => AlturaFisica ?? (Deitado ? W : H);
}

/// <summary>As telas do .scr já traduzidas pro canvas virtual do gabinete (em pixels do quadro).</summary>
public sealed record TelaScr(int Largura, int Altura, IReadOnlyList<CartaoScr> Cartoes);

/// <summary>
/// Leitor do arquivo <c>.scr</c> do software da NovaStar — só o essencial pro envio direto:
/// onde cada cartão cai em cada tela e qual a resolução do gabinete.
/// </summary>
public static class LeitorScr
{
    const int Cab = 54;
    const int CabTelas = 133;

    public static TelaScr Ler(byte[] s)
    {
        // 64 bytes covers the cabinet size read at offsets 60–63.
        if ((s.Length < 64) || s[0] != 'D' || s[1] != 'S' || s[2] != 'C' || s[3] != 'I')
            throw new ArgumentException("arquivo de tela inválido (não é um .scr)");
        long lib = Dd(6), arq = Dd(10);
        // arq must reach 133 so the screen count at offset 132 lies inside the file.
        if (Cab + lib + arq > s.Length || lib < 10 || arq < CabTelas)
            throw new ArgumentException("comprimentos do .scr não batem");
        int w = Dh(60), h = Dh(62);                 // gabinete: largura x altura do canvas virtual
        int o = Cab + (int)lib;                     // região da tela
        int n = s[o + 132];
        var cartoes = new List<CartaoScr>();
        int blobs = o + CabTelas + 4 * n;
        // segue cada bloco (Standard=1 / Complex=2)
        for (int i = 0; i < n; i++)
        {
            int tam = (int)Dd(o + CabTelas + 4 * i);
            if (blobs + tam > o + arq)
                throw new ArgumentException("tela do .scr cortada");
            int tipo = s[blobs];
            if (tipo == 1)                                  // Standard: linha de bytes por célula
            {
                // Columns times rows, e.g. 4×3 gives 12 cells needing 10 + 17·12 = 214 bytes.
                int g = Dh(blobs + 6) * Dh(blobs + 8);
                if (10 + 17 * g > tam) throw new ArgumentException("tela Standard do .scr cortada");
                for (int k = 0; k < g; k++) cartoes.Add(Cn(blobs + 10 + 17 * k));
            }
            else if (tipo == 2)                             // Complex: variante do cartão por entrada (dá no mesmo)
            {
                // Read as long so 16·q cannot overflow int.
                long q = Dd(blobs + 2);
                if (6 + 16 * q > tam) throw new ArgumentException("tela Complex do .scr cortada");
                for (int k = 0; k < q; k++) cartoes.Add(Cn(blobs + 6 + 16 * k));
            }
            else throw new ArgumentException(
                $"tipo de tela {tipo} do .scr não é suportado no envio direto (só Standard e Complex)");
            // Advances by the declared size, not the bytes read, so padding after the cards is
            // skipped.
            blobs += tam;
        }
        // Cards of all screens end up in one list, in file order.
        return new TelaScr(w, h, cartoes);

        // ---- campos pequenos (cabeçalhos do .scr) -------------------------------
        // Um campo que não cabe no arquivo é corrupção: vira ArgumentException com a mensagem clara.
        int Dh(int o) => o + 2 > s.Length
            ? throw new ArgumentException("arquivo de tela cortado") : s[o] | s[o + 1] << 8;
        long Dd(int o) => o + 4 > s.Length
            ? throw new ArgumentException("arquivo de tela cortado") : BitConverter.ToUInt32(s, o);
        // Reads 16 bytes and skips bytes 8–11, so one layout fits both the 16-byte Complex entries
        // and the 17-byte Standard cells. Deitado stays false, so WF and HF equal W and H.
        CartaoScr Cn(int o) =>
            new(s[o], s[o + 1], Dh(o + 2), Dh(o + 4), Dh(o + 6), Dh(o + 12), Dh(o + 14));
    }
}
