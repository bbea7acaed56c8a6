using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace DorveFen.Tests.Apresentacao;

/// <summary>Pasta temporária, JSON e PPTX montado à mão para os testes das apresentações.</summary>
static class Apoio
{
    /// <summary>
    /// LocalApplicationData vira uma pasta temporária antes de qualquer teste: as apresentações
    /// guardam ali apresentacao.json, pdf-motor-pref.txt e pptx-pref.txt.
    /// </summary>
    [ModuleInitializer]
    internal static void DadosTemporarios()
        => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("dorvefen-dados-").FullName);

    public static string Dados => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorveFen");

    public static JsonElement J(string json) => JsonDocument.Parse(json).RootElement.Clone();
    public static JsonElement J(object? o) => JsonSerializer.SerializeToElement(o);
    public static readonly JsonElement Vazio = J("{}");

    public static string Pasta() => Directory.CreateTempSubdirectory("dorvefen-apres-").FullName;

    /// <summary>Um .pptx (zip) com as partes dadas.</summary>
    public static string Pptx(string pasta, string nome, params (string parte, string conteudo)[] partes)
    {
        var path = Path.Combine(pasta, nome);
        using var z = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (parte, conteudo) in partes)
        {
            using var w = new StreamWriter(z.CreateEntry(parte).Open());
            w.Write(conteudo);
        }
        return path;
    }
}
