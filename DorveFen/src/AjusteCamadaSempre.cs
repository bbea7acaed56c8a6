/*
 * Keeps one on/off preference in a small text file and caches it in memory. Ligado loads the file
 * on first read, Definir writes it and updates the cache, Configurar switches to another file and
 * drops the cache, and Rota answers GET/POST requests with the state. The path and the cache are
 * only read or written under one lock.
 */
using System.Text.Json;

namespace DorveFen;

/// <summary>Preferência «Ajustar a camada sempre ao enviar»: um liga/desliga guardado
/// na máquina. Começa LIGADO.</summary>
public static class AjusteCamadaSempre
{
    private static readonly object trava = new();
    /// <summary>
    /// Default location under LocalApplicationData\DorveFen. Configurar can replace it.
    /// </summary>
    private static string? arquivo = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorveFen", "camada-sempre.txt");
    /// <summary>
    /// Null means not loaded yet, so the next Ligado read goes to disk.
    /// </summary>
    private static bool? valor;

    public static void Configurar(string arq)
    {
        lock (trava) { arquivo = arq; valor = null; }
    }

    public static bool Ligado
    {
        get
        {
            lock (trava)
            {
                if (valor != null) return valor.Value;
                // A missing file, a read error, or any content other than "0" or "1" after
                // trimming leaves true. For example, " 0\n" reads as false.
                var v = true;
                try
                {
                    if (arquivo is not null && File.Exists(arquivo))
                    {
                        var b = File.ReadAllText(arquivo).Trim();
                        if (b == "0") v = false;
                        else if (b == "1") v = true;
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
        lock (trava)
        {
            try { if (arquivo is not null) { Directory.CreateDirectory(Path.GetDirectoryName(arquivo)!); File.WriteAllText(arquivo, on ? "1" : "0"); } }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            { return "Não consegui guardar a preferência: " + ex.Message; }
            // The cache changes only after a successful write, so a failed save leaves Ligado
            // reporting the previous value.
            valor = on;
            return null;
        }
    }

    public static object? Rota(string method, JsonElement d)
    {
        if (method == "POST")
        {
            // Only a JSON boolean is accepted; "true" as a string, or 1, gets the error.
            if (d.ValueKind != JsonValueKind.Object || !d.TryGetProperty("on", out var o) || (o.ValueKind != JsonValueKind.True && o.ValueKind != JsonValueKind.False)) return new { ok = false, erro = "Falta {on}." };
            var erro = Definir(o.GetBoolean());
            if (erro != null) return new { ok = false, erro };
            try { MainForm.Log("preferências: ajustar a camada sempre ao enviar " + (o.GetBoolean() ? "ligado" : "desligado")); } catch { }
        }
        // Any method other than POST only reads the state. padrao always reports true.
        return new { ok = true, on = Ligado, padrao = true };
    }
}
