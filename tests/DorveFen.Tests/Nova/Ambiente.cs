using System.Text.Json;
using DorveFen.Nova;
using DorveFen.Nova.Classic;
using Xunit;

namespace DorveFen.Tests.Nova;

/// <summary>As rotas nova/* guardam a conexão aberta num estático: os testes delas correm um de cada vez.</summary>
[CollectionDefinition("Nova", DisableParallelization = true)]
public sealed class ColecaoNova { }

/// <summary>Uma pasta temporária com o marcador dos Recursos em teste, os backups e o registro das
/// operações, e o jeito de chamar as rotas como o painel chama.</summary>
public sealed class Ambiente : IDisposable
{
    public string Pasta { get; } = Directory.CreateTempSubdirectory("dorvefen-nova-").FullName;

    public Ambiente(bool recursosTeste = true)
    {
        RecursosTeste.Configurar(Path.Combine(Pasta, "recursos-teste.txt"), motor: true);
        RecursosTeste.Definir(recursosTeste);
        ProcessadorClassico.PastaBackup = Path.Combine(Pasta, "Processadoras");
        ConfirmacaoCamadas.Arquivo = Path.Combine(Pasta, "camadas.json");
        ProcessadorClassico.Espera0220Ms = 5;
        GravacaoClassica.EsperaInicialMs = 20;
        GravacaoClassica.EsperaPassoMs = 20;
        GravacaoClassica.EsperaMaxMs = 3000;
    }

    public static JsonElement Rota(string method, string rota, object? corpo = null) =>
        JsonSerializer.SerializeToElement(Rotas.Executar(method, rota,
            corpo is null ? default : JsonSerializer.SerializeToElement(corpo)));

    public static bool Ok(JsonElement r) => r.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True;

    public static string Erro(JsonElement r) => r.TryGetProperty("erro", out var e) && e.ValueKind == JsonValueKind.String ? e.GetString()! : "";

    public void Dispose()
    {
        Rotas.Executar("POST", "nova/fechar", default);
        try { Directory.Delete(Pasta, true); } catch (IOException) { }
    }
}
