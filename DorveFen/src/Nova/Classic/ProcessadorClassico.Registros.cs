/*
 * Nested record types for file headers, GiroCasado results and input sets, plus a helper that
 * builds a GiroCasado holding only a refusal.
 */
namespace DorveFen.Nova.Classic;

public sealed partial class ProcessadorClassico : IProcessador, IAsyncDisposable
{
    /// <summary>
    /// Uses fresh empty lists rather than null, so callers can enumerate Pedidos, Casamentos and
    /// NaoGirados directly; Casamento and Erro stay null.
    /// </summary>
    private static GiroCasado GiroRecusado(object recusa)
    {
        return new GiroCasado(new List<GiroClassico.Pedido>(), recusa, null, new List<object>(), new List<object>(), null);
    }

    /// <summary>
    /// Shares its first seven header fields with ArquivoGiro; record equality compares every field
    /// by value.
    /// </summary>
    private sealed record ArquivoCamada(
        string Formato,
        int Versao,
        string Modelo,
        ushort IdModelo,
        string Serie,
        string Conexao,
        DateTime Em,
        string Bloco,
        string Bloco2Lido,
        int W,
        int H,
        int X,
        int Y,
        string Alvo);

    /// <summary>
    /// Internal rather than private, so code elsewhere in the assembly can use it.
    /// </summary>
    internal sealed record EntradasVx(object Entrada, object[] Entradas, object Info);

    private sealed record GiroCasado(
        List<GiroClassico.Pedido> Pedidos,
        object Recusa,
        object? Casamento,
        List<object> Casamentos,
        List<object> NaoGirados,
        string? Erro);

    private sealed record ItemGiro(int Porta, int Rx, string End, string Hex);

    private sealed partial record ArquivoGiro(
        string Formato,
        int Versao,
        string Modelo,
        ushort IdModelo,
        string Serie,
        string Conexao,
        DateTime Em,
        int Caminho,
        List<GiroClassico.Pedido> Pedidos,
        List<ItemGiro> Itens);
}
