/*
 * Device and capability records, plus helpers that build anonymous result objects with an ok flag.
 */
namespace DorveFen.Nova;

public record Aparelho(string Id, string Linha, string Modelo, string Nome,
                       string Endereco, string Serie, string Firmware);

/// <summary>
/// The last three features default to false when omitted.
/// </summary>
public record Capacidades(
    bool Brilho, bool PadraoTeste, bool Preto, bool Congelar,
    bool Entrada, bool Edid, bool Presets, bool EnviarTela,
    bool SalvarNoReceiver, bool Monitoramento,
    bool Camadas, bool CorTemperatura, bool Gama,
    bool Mapping = false,
    bool EnviarTelaDireto = false, bool GravarTela = false
);

public static class Resultado
{
    /// <summary>
    /// Given data, returns it as is, without an ok flag.
    /// </summary>
    public static object Ok(object? dados = null) => dados ?? new { ok = true };
    public static object Erro(string msg) => new { ok = false, erro = msg };
    /// <summary>
    /// Also sets suporta to false, unlike Erro.
    /// </summary>
    public static object NaoSuporta(string motivo) => new { ok = false, suporta = false, erro = motivo };
}
