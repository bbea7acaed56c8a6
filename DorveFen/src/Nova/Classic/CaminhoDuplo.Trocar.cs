namespace DorveFen.Nova.Classic;

public sealed partial class CaminhoDuplo
{
    /// <summary>
    /// Um pedido pelo caminho da vez. A rede que cai (fechou, caiu, recusou, ou não responde nem à
    /// sonda) é marcada caída e o mesmo pedido vai pelo USB de reserva; o USB que falha solta a
    /// reserva e, com a rede viva, o pedido volta a ela. Sem nenhum dos dois: "sem-conexao".
    /// </summary>
    public async Task<Quadro55AA> Trocar(byte[] quadro, int timeoutMs, CancellationToken ct)
    {
        await trava.WaitAsync(ct);
        try
        {
            if (fechado) throw new ErroClassico("Conexão com a processadora fechada.", null, "fechou");
            DecidirTroca();
            if (!usandoUsb && rede is { } r)
            {
                try
                {
                    var q = await r.Trocar(quadro, timeoutMs, ct);
                    ultimoOkRede = Agora();
                    return q;
                }
                catch (ErroClassico e)
                {
                    // Sem resposta pode ser só este pedido: a sonda diz se a rede caiu de fato.
                    // Sem USB de reserva não há para onde ir e a falha segue como veio, a não ser
                    // que a conexão tenha acabado.
                    var queda = MotivoDeQueda(e.Motivo);
                    if (!queda && (usb == null || await SondarRede(ct))) throw;
                    MarcarRedeCaida(e.Message);
                    if (usb == null) throw new ErroClassico(MsgSemCaminho, e, "sem-conexao");
                    PassarParaUsb("rede caiu → USB");
                }
            }
            if (usandoUsb && usb is { } u)
            {
                try { return await u.Trocar(quadro, timeoutMs, ct); }
                catch (ErroClassico e) when (MotivoDeQueda(e.Motivo) || e.Motivo == "ocupada")
                {
                    ReservaCaiu(e.Message);
                    if (rede is { } volta) return await volta.Trocar(quadro, timeoutMs, ct);
                    throw new ErroClassico(MsgSemCaminho, e, "sem-conexao");
                }
            }
            throw new ErroClassico(MsgSemCaminho, null, "sem-conexao");
        }
        finally { trava.Release(); }
    }
}
