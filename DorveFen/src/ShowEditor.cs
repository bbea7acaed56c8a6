using System.Text.Json;

namespace DorveFen;

/// <summary>As rotas "show/...". Nada no código diz o que fazem: nenhuma é conhecida,
/// e o despachante responde "rota desconhecida".</summary>
static class ShowEditor
{
    public static object? Rota(string method, string path, JsonElement d) => null;
}
