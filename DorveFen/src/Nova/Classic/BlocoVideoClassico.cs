namespace DorveFen.Nova.Classic;

/// <summary>
/// O bloco de vídeo cru do clássico: guarda os bytes de origem intactos + valores decodificados.
/// </summary>
public sealed record BlocoVideoClassico(
    byte[] Cru,
    int ModoEscala, JanelaVideo Principal, int FontePrincipal, int FontePrincipalPro,
    int EfeitoCanal, int AplicarTodos, bool PipLigado, int PipLigadoCru, int PipFonte,
    int PipTransparencia, JanelaVideo Pip, bool PipRecorteLigado, JanelaVideo PipRecorte,
    int PipLayout, int TrocaJanela)
{
    /// <summary>Tamanho mínimo do bloco de vídeo (offsets dos campos vão até 0x44).</summary>
    public const int Minimo = 69;

    /// <summary>Decodifica o bloco de vídeo cru (na ORIGEM). Sem tocar nos dados: guarda os bytes para o
    /// envio clonar lendo do que veio.</summary>
    public static BlocoVideoClassico Decodificar(byte[] d)
    {
        // Maps a register address to a block index; 0x0220002D gives 45.
        static int O(uint reg) => (int)reg - 0x02200000;

        // Index 68 (0x44) is the last fixed field, hence 69 bytes minimum; null also throws.
        if (d == null || d.Length < Minimo)
            throw new ErroClassico($"Bloco de vídeo curto ({d?.Length ?? 0} de {249} bytes).");
        int ModoEscala = d[O(0x02200000)];
        var Principal = JanelaVideo.De(d, O(0x0220000D));
        int FontePrincipal = d[O(0x0220002D)];
        int FontePrincipalPro = d[O(0x02200022)];
        int EfeitoCanal = d[O(0x02200029)];
        int AplicarTodos = d[O(0x0220002A)];
        bool PipLigado = d[O(0x02200030)] != 0;
        // The raw byte is kept because PipLigado drops which nonzero value was sent.
        int PipLigadoCru = d[O(0x02200030)];
        int PipFonte = d[O(0x02200031)];
        int PipTransparencia = d[O(0x02200032)];
        var Pip = JanelaVideo.De(d, O(0x02200033));
        bool PipRecorteLigado = d[O(0x0220003B)] != 0;
        var PipRecorte = JanelaVideo.De(d, O(0x0220003C));
        int PipLayout = d[O(0x02200044)];
        // Index 238 lies past the minimum, so blocks of 238 bytes or fewer give -1.
        int TrocaJanela = d.Length <= O(0x022000EE) ? -1 : d[O(0x022000EE)];
        // Cru shares this array rather than copying it.
        return new BlocoVideoClassico(d, ModoEscala, Principal, FontePrincipal, FontePrincipalPro,
            EfeitoCanal, AplicarTodos, PipLigado, PipLigadoCru, PipFonte, PipTransparencia, Pip,
            PipRecorteLigado, PipRecorte, PipLayout, TrocaJanela);
    }
}
