using System.Text.Json;
using DorveFen.Banco;

namespace DorveFen.Motor;

/// <summary>O cofre de um vídeo como o app manda ({regioes, bloco, macs, tamanho},
/// MotorPonte.CofreJson): o mesmo CofreInfo que o CofreArquivo do app escreve.</summary>
internal static class CofreDados
{
    public static CofreInfo De(JsonElement d) =>
        d.Deserialize<CofreInfo>(JsonSerializerOptions.Web) ?? throw new CofreException("dados do cofre ausentes");
}
