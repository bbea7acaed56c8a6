using System.Text.Json;

namespace DorveFen;

/// <summary>As rotas "rznuvem...". Nada no código diz o que fazem: nenhuma é conhecida,
/// e o despachante responde "rota desconhecida".</summary>
static class ResolumeNuvem
{
    public static object? Rota(string method, string path, JsonElement d) => null;
}
