using System.Text.Json;

namespace DorveFen;

/// <summary>«Recursos em teste»: liga/desliga que deixa os recursos ainda não validados
/// atrás dele. O marcador fica no disco (LocalApplicationData/DorveFen, um arquivo por
/// canal, 1 caractere); "0"/"1" explícito sempre ganha do padrão do canal.</summary>
public static class RecursosTeste
{
    private static readonly object trava = new();
    /// <summary>
    /// The motor channel's file and default apply until Configurar is called.
    /// </summary>
    private static string? arquivo = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorveFen", NomeArquivo(Canal.Motor));
    private static bool padrao = Canal.Motor; // motor: começa ligado
    private static bool? valor;
    public static event Action<bool>? Mudou; // avisado ao ligar/desligar
    public const string Msg = "Recurso em teste: ligue em Preferências › Recursos em teste";

    /// <summary>Cada canal tem o seu marcador.</summary>
    public static string NomeArquivo(bool motor) => motor ? "recursos-teste-motor.txt" : "recursos-teste.txt";
    /// <summary>O padrão de um canal: motor = ligado.</summary>
    public static bool PadraoDoCanal(bool motor) => motor;

    /// <summary>O padrão deste canal (marcador ausente/ilegível): motor = ligado, máquina = desligado.</summary>
    public static bool Padrao { get { lock (trava) return padrao; } }

    /// <summary>Troca o arquivo do marcador e o padrão conforme o canal.</summary>
    public static void Configurar(string arq, bool motor)
    {
        // Clearing the cache makes the next read use the new file and the new default.
        lock (trava) { arquivo = arq; padrao = PadraoDoCanal(motor); valor = null; }
    }

    public static bool Ligado
    {
        get
        {
            lock (trava)
            {
                if (valor != null) return valor.Value;
                var v = padrao; // ausente/ilegível: o padrão do canal
                try
                {
                    if (arquivo is not null && File.Exists(arquivo))
                    {
                        var b = File.ReadAllText(arquivo).Trim();
                        if (b == "1") v = true;
                        else if (b == "0") v = false; // última gravação ganha do padrão
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }
                valor = v;
                return v;
            }
        }
    }

    /// <summary>Grava. Devolve null no sucesso ou o porquê.</summary>
    public static string? Definir(bool on)
    {
        // Mudou fires only after a successful write, outside the lock. Handler exceptions are
        // swallowed, so a failing listener never turns the save into an error.
        var erro = Gravar(on);
        if (erro == null) { try { Mudou?.Invoke(on); } catch { } }
        return erro;
    }
    private static string? Gravar(bool on)
    {
        lock (trava)
        {
            try { if (arquivo is not null) { Directory.CreateDirectory(Path.GetDirectoryName(arquivo)!); File.WriteAllText(arquivo, on ? "1" : "0"); } }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            { return "Não consegui guardar a preferência: " + ex.Message; }
            valor = on;
            return null;
        }
    }

    /// <summary>A resposta certa quando um recurso em teste é pedido com o interruptor
    /// desligado.</summary>
    public static object Recusa() => new { ok = false, recursoTeste = true, erro = Msg };

    /// <summary>GET devolve o estado; POST {on} grava e devolve o estado.</summary>
    public static object? Rota(string method, JsonElement d)
    {
        if (method == "POST")
        {
            if (d.ValueKind != JsonValueKind.Object || !d.TryGetProperty("on", out var o) || (o.ValueKind != JsonValueKind.True && o.ValueKind != JsonValueKind.False)) return new { ok = false, erro = "Falta {on}." };
            var erro = Definir(o.GetBoolean());
            if (erro != null) return new { ok = false, erro };
            try { LogPref("preferências: recursos em teste " + (o.GetBoolean() ? "ligados" : "desligados")); } catch { }
        }
        // padrao is the current channel's default: true for motor, false otherwise.
        return new { ok = true, on = Ligado, padrao = Padrao };
    }
    private static void LogPref(string m) { MainForm.Log(m); }
}
