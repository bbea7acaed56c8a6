namespace DorveFen;

/// <summary>
/// "Tem programa novo?": a parte <c>exe</c> do mesmo manifesto assinado que o <see cref="ContentUpdate"/> lê,
/// comparada com a compilação instalada.
/// </summary>
public static class Versions
{
    /// <summary>A página de downloads do canal, depois de uma verificação.</summary>
    public static string? LastUrl { get; private set; }

    public static async Task<object> Check()
    {
        var r = await ContentUpdate.Check().ConfigureAwait(false);
        // sem manifesto assinado (offline ou assinatura ruim): a resposta do ContentUpdate diz o porquê
        if (ContentUpdate.Latest is not { } m) return r;
        var current = Application.ProductVersion.Split('+')[0];
        // manifesto assinado sem a parte exe: não há programa novo
        if (!m.TryGetProperty("exe", out var exe) || exe.ValueKind != System.Text.Json.JsonValueKind.Object)
            return new { available = false, current };
        LastUrl = "https://dorvefen.example" + Canal.Download;
        int build = exe.GetProperty("build").GetInt32();
        return new
        {
            available = build > ContentUpdate.ExeBuildAtual,
            current,
            build,
            version = exe.GetProperty("version").GetString(),
            url = LastUrl,
        };
    }
}
