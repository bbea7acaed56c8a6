using System.Text.Json;

namespace DorveFen.Nova.Classic;

/// <summary>Camadas confirmadas com certeza uma a uma, por processadora, entre um programa e o seguinte.
/// Persistência pura (Json no perfil).</summary>
public static class ConfirmacaoCamadas
{
    public static string Arquivo = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        "DorveFen", "Processadoras", "camadas-classica.json");

    private static readonly object trava = new();
    private static readonly JsonSerializerOptions opc = new() { WriteIndented = true };

    public sealed record Registro(string Em, string Modelo, string Serie, string Endereco,
        int ModoEscalaVisto, int? ModoEscalaCustom, int FontePrincipal, string FonteNome,
        int W, int H, int X, int Y, int[] FontesConfirmadas);

    /// <summary>
    /// Serial is trimmed and upper-cased, so " ab1 " and "AB1" share a record. Without a serial,
    /// the "end:" prefix keeps address keys apart from serial keys.
    /// </summary>
    public static string Chave(string modelo, string serie, string endereco) =>
        modelo + ":" + (string.IsNullOrWhiteSpace(serie) ? "end:" + endereco : serie.Trim().ToUpperInvariant());

    private static Dictionary<string, Registro> Tudo(bool paraGravar = false)
    {
        try
        {
            return !File.Exists(Arquivo)
                ? new()
                : JsonSerializer.Deserialize<Dictionary<string, Registro>>(File.ReadAllText(Arquivo)) ?? new();
        }
        catch (Exception ex) when (ex is JsonException || (!paraGravar && ex is IOException or UnauthorizedAccessException))
        {
            // A missing, unreadable or malformed file reads as empty; for Salvar and Apagar only a
            // missing or malformed one does, so an unreadable file is never rewritten.
            return new();
        }
    }

    public static Registro? Ler(string chave)
    {
        lock (trava) return Tudo().TryGetValue(chave, out var r) ? r : null;
    }

    public static void Salvar(string chave, Registro r)
    {
        // The lock serializes read-modify-write only within this process.
        lock (trava)
        {
            var tudo = Tudo(paraGravar: true);
            tudo[chave] = r;
            Directory.CreateDirectory(Path.GetDirectoryName(Arquivo)!);
            // Write to a temp file first, so a failed write leaves the previous file intact.
            var tmp = Arquivo + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(tudo, opc));
            File.Move(tmp, Arquivo, overwrite: true);
        }
    }

    public static bool Apagar(string chave)
    {
        lock (trava)
        {
            var tudo = Tudo(paraGravar: true);
            if (!tudo.Remove(chave)) return false;
            Directory.CreateDirectory(Path.GetDirectoryName(Arquivo)!);
            File.WriteAllText(Arquivo, JsonSerializer.Serialize(tudo, opc));
            return true;
        }
    }
}
