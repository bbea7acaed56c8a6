using System.Reflection;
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

    /// <summary>Uma rota pelo despachante da janela (MainForm.Helper), como a página a chama.</summary>
    public static JsonElement Janela(string method, string rota, object? corpo = null) =>
        Json(typeof(MainForm).GetMethod("Helper", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, [method, rota, JsonSerializer.SerializeToElement(corpo ?? new { })]));

    public static string Casa => CasaTemporaria.Caminho;
}
