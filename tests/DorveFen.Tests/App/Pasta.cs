using System.Text.Json;

namespace DorveFen.Tests.App;

/// <summary>Uma pasta temporária que some no fim do teste.</summary>
sealed class Pasta : IDisposable
{
    public string Caminho { get; } = Directory.CreateTempSubdirectory("dorvefen-app-").FullName;
    public string this[string rel] => Path.Combine(Caminho, rel);
    public void Dispose() { try { Directory.Delete(Caminho, true); } catch { } }

    /// <summary>A resposta de uma rota (objeto anônimo) como JSON para conferir.</summary>
    public static JsonElement Json(object? o) => JsonSerializer.SerializeToElement(o);
    public static JsonElement Corpo(string json) => JsonDocument.Parse(json).RootElement.Clone();

    /// <summary>
    /// A casa do usuário do processo de teste: uma pasta temporária, posta uma vez em HOME (e nas
    /// pastas XDG), antes de qualquer classe guardar um caminho dela.
    /// </summary>
    public static string Casa => casa.Value;
    static readonly Lazy<string> casa = new(() =>
    {
        var c = Directory.CreateTempSubdirectory("dorvefen-casa-").FullName;
        Environment.SetEnvironmentVariable("HOME", c);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(c, ".local", "share"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(c, ".config"));
        // Os Documentos só existem para o .NET se a pasta existe.
        Directory.CreateDirectory(Path.Combine(c, "Documents"));
        return c;
    });
}
