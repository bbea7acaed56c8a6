using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;

namespace DorveFen;

/* "Atualizar do servidor" sem reconstruir o programa: o exe traz a chave pública e verifica a assinatura do manifesto; o manifesto traz nome e sha256 do pacote. */
public static class ContentUpdate {
    /// <summary>
    /// SubjectPublicKeyInfo of the ECDsa key that verifies manifests.
    /// </summary>
    internal const string ReleasePub = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEZ00aQeHwFpKD7FtQr5b4RUMRHhupUb8ISS3KUy3kK3h+uANe59TcJwotRXidpFYeIiiLQIAalKJDnd/XwCyHFQ==";

    /// <summary>
    /// One shared client. The 5-minute timeout also covers the package download.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };
    private static JsonElement? latest;

    public static JsonElement? Latest => latest;

    // A compilação instalada mora no EXE: terceiro campo da ProductVersion.
    public static int ExeBuildAtual => ExeBuild();

    private static int ExeBuild() {
        var partes = Application.ProductVersion.Split('+')[0].Split('.');
        // "1.4.212+abc" gives 212. Fewer than three parts or a non-numeric third part gives 0.
        return partes.Length >= 3 && int.TryParse(partes[2], out var n) ? n : 0;
    }

    private static async Task<JsonElement?> Manifest() {
        // The tick query keeps caches from returning an old manifest.
        var desembrulhado = await Http.GetFromJsonAsync<JsonElement>("https://conteudo.example" + Canal.Updates + "/app.json?t=" + DateTime.UtcNow.Ticks).ConfigureAwait(false);
        string payload = desembrulhado.GetProperty("payload").GetString()!;
        byte[] sig = Convert.FromBase64String(desembrulhado.GetProperty("sig").GetString()!);
        using var pub = ECDsa.Create();
        pub.ImportSubjectPublicKeyInfo(Convert.FromBase64String(ReleasePub), out _);
        // The signature covers the ASCII text of the base64 payload, not the decoded JSON, in r||s
        // form. A mismatch returns null.
        if (!pub.VerifyData(Encoding.ASCII.GetBytes(payload), sig, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)) return null;
        using var doc = System.Text.Json.JsonDocument.Parse(Convert.FromBase64String(payload));
        // Clone lets the element outlive the disposed document.
        return doc.RootElement.Clone();
    }

    /// <summary>Lê o manifesto e diz se há pacote novo e se ele exige um exe mais novo.</summary>
    public static async Task<object> Check() {
        try {
            var manifest = await Manifest().ConfigureAwait(false);
            if (manifest == null) return new { available = false, error = "assinatura" };
            // latest is replaced only after a valid signature.
            latest = manifest;
            int build = manifest.Value.GetProperty("build").GetInt32();
            int minBuild = manifest.Value.TryGetProperty("minExeBuild", out var m) ? m.GetInt32() : 0;
            var changelog = manifest.Value.TryGetProperty("changelog", out var c) ? c : default;
            // Build 50 against pack 48 with minExeBuild 300 and exe 290 gives needsExe true and
            // available false.
            bool offerOk = build > Pack.Build && !(ExeBuild() < minBuild);
            bool needsExe = build > Pack.Build && ExeBuild() < minBuild;
            return new { available = offerOk, needsExe, current = Pack.Build, build, version = manifest.Value.GetProperty("version").GetString(),
                         changelog = changelog.ValueKind == JsonValueKind.Array ? System.Text.Json.JsonSerializer.Deserialize<object>(changelog.GetRawText()) : null };
        } catch { return new { available = false, offline = true, current = Pack.Build }; }
    }

    /// <summary>Baixa o pacote do manifesto, confere o sha256, grava atômico e instala. Mantém os três pacotes mais recentes.</summary>
    public static async Task<object> Apply() {
        try {
            // Lets Apply work without an earlier Check.
            if (latest == null) await Check().ConfigureAwait(false);
            if (latest == null || License.ContentKey == null) return new { ok = false, error = "sem_manifesto" };
            string file = latest.Value.GetProperty("file").GetString()!;
            string sha = latest.Value.GetProperty("sha256").GetString()!;
            // Nome só sem separador.
            if (file.Contains('/') || file.Contains('\\') || !file.EndsWith(".lhpk")) return new { ok = false, error = "nome" };
            byte[] bytes = await Http.GetByteArrayAsync("https://conteudo.example" + Canal.Updates + "/" + file).ConfigureAwait(false);
            string actual = Convert.ToHexString(SHA256.HashData(bytes));
            if (!actual.Equals(sha, StringComparison.OrdinalIgnoreCase)) return new { ok = false, error = "sha256" };
            Pack.Open(bytes, License.ContentKey);   // valida antes de sobrescrever
            Directory.CreateDirectory(Pack.Dir);
            string dest = Path.Combine(Pack.Dir, $"app-{Pack.BuildOf(bytes)}.lhpk");
            // Written to .part and then moved, so the final name never holds a partial file.
            await File.WriteAllBytesAsync(dest + ".part", bytes).ConfigureAwait(false);
            File.Move(dest + ".part", dest, true);
            // Files past the first three in descending build number order are deleted. Delete failures are
            // ignored.
            foreach (var old in Directory.GetFiles(Pack.Dir, "app-*.lhpk").OrderByDescending(f => int.TryParse(Path.GetFileNameWithoutExtension(f).Substring(4), out var b) ? b : -1).Skip(3))
                try { File.Delete(old); } catch { }
            if (!Pack.Load(License.ContentKey)) return new { ok = false, error = "abrir" };
            return new { ok = true, build = Pack.Build };
        } catch (Exception e) { return new { ok = false, error = e.Message }; }
    }
}
