/*
 * Holds one layer's playback settings and merges them from JSON. De writes into the base it
 * receives, or into a new default instance, and for each key it takes the value with the current
 * one passed as fallback, then restricts it to its range. Json writes the settings back with
 * volume nested under "audio". Copia makes a shallow copy.
 */
namespace DorveFen.Motor;

using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>Configuração de reprodução de uma camada de vídeo: cada camada
/// toca com a sua.</summary>
internal sealed class VideoCfg
{
    public string AoTerminar = "repetir";
    public string Proximo = "";
    public double Entrada, Saida;            // segundos; 0 = início/fim
    public double Velocidade = 1;
    public string AudioFonte = "";
    public double Volume = 1;
    public double AudioAtrasoMs;

    public static VideoCfg De(JsonElement v, VideoCfg? @base = null)
    {
        var c = @base ?? new VideoCfg();
        var at = MotorProtocolo.S(v, "aoTerminar", c.AoTerminar);
        // Any value outside the five accepted ones becomes "repetir".
        c.AoTerminar = at is "repetir" or "parar" or "preto" or "sair" or "proximo" ? at : "repetir";
        c.Proximo = MotorProtocolo.S(v, "proximo", c.Proximo);
        // Negative in and out points are raised to 0.
        c.Entrada = Math.Max(0, MotorProtocolo.N(v, "entrada", c.Entrada));
        c.Saida = Math.Max(0, MotorProtocolo.N(v, "saida", c.Saida));
        // Speed is kept between 0.05 and 8, so 10 becomes 8.
        c.Velocidade = Math.Clamp(MotorProtocolo.N(v, "velocidade", c.Velocidade), 0.05, 8);
        // The top-level volume is read only when the key is present.
        if (MotorProtocolo.Tem(v, "volume")) c.Volume = Math.Clamp(MotorProtocolo.N(v, "volume", c.Volume), 0, 4);
        // áudio deste vídeo: fonte, atraso e volume
        if (v.ValueKind == JsonValueKind.Object && v.TryGetProperty("audio", out var au)
            && au.ValueKind == JsonValueKind.Object)
        {
            c.AudioFonte = MotorProtocolo.S(au, "fonte", c.AudioFonte);
            c.AudioAtrasoMs = Math.Clamp(MotorProtocolo.N(au, "atrasoMs", c.AudioAtrasoMs), -2000, 2000);
            // Read after the top-level key, so "audio.volume" wins when both are given; the delay
            // is held to ±2000 ms.
            c.Volume = Math.Clamp(MotorProtocolo.N(au, "volume", c.Volume), 0, 4);
        }
        return c;
    }

    public VideoCfg Copia() => (VideoCfg)MemberwiseClone();

    /// <summary>
    /// Volume is written only under "audio", which De also reads, so a round trip keeps it;
    /// "efeito" is always true.
    /// </summary>
    public JsonObject Json() => new()
    {
        ["aoTerminar"] = AoTerminar, ["proximo"] = Proximo,
        ["entrada"] = Entrada, ["saida"] = Saida, ["velocidade"] = Velocidade,
        ["audio"] = new JsonObject
        {
            ["fonte"] = AudioFonte, ["atrasoMs"] = AudioAtrasoMs,
            ["volume"] = Volume, ["efeito"] = true,
        },
    };
}
