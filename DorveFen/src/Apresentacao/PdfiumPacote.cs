using System;
using System.Collections.Generic;
using System.IO;

namespace DorveFen.Apresentacao;

/// <summary>
/// O componente PDFium (pdfium.dll), baixado sob demanda para rasterizar PDF.
/// O pacote não tem assinatura: todo download confere o sha256 do zip e da dll.
/// </summary>
public static class PdfiumPacote
{
    public const string Url = "https://dorvefen.example/download/motores/pdfium-8100-win-x64.zip";
    public const string ShaZip = "e11ea3d3db22df31b70b67287cc8c61e7345fa795518a96ff98e695df0f4a228";
    public const string ShaDll = "ae913f407e8d3f5cdbf08a9869564d647b13e132e01eb376c0a5a33b7a227a45";
    public static string Dados = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorveFen");   // dado do usuário

    /// <summary>
    /// Cada pasta onde o componente pode estar: ao lado do programa e o dado
    /// do usuário.
    /// </summary>
    public static IEnumerable<string> Pastas()
    {
        // Order matters: Estado prefers the folder beside the program when both hold a matching
        // dll.
        yield return Path.Combine(AppContext.BaseDirectory, "pdfium");
        if (!string.IsNullOrEmpty(Dados)) yield return Path.Combine(Dados, "pdfium");
    }

    /// <summary>
    /// "ok" (íntegro), "sha" (está, mas não confere) ou "ausente" (não está em
    /// pasta nenhuma). LH_PDFIUM_DIR prevalece: ali só se confere se a dll existe.
    /// Com mais de uma pasta, vale a íntegra; sem ela, a primeira achada.
    /// </summary>
    public static (string estado, string dir) Estado()
    {
        var env = Environment.GetEnvironmentVariable("LH_PDFIUM_DIR");
        // With LH_PDFIUM_DIR set, the other folders are never consulted and the dll is not hashed.
        if (!string.IsNullOrEmpty(env))
            return (File.Exists(Path.Combine(env, "pdfium.dll")) ? "ok" : "ausente", env);
        string sha = null;
        foreach (var p in Pastas())
            if (File.Exists(Path.Combine(p, "pdfium.dll")))
            {
                if (EstadoDll(Path.Combine(p, "pdfium.dll")) == "ok") return ("ok", p);
                // Only the first folder with a mismatching dll is kept; a later matching one still
                // wins.
                sha ??= p;
            }
        return sha != null ? ("sha", sha) : ("ausente", null);
    }

    // o estado da dll fica em cache por caminho, tamanho e data: hashar a cada
    // consulta seria ler a pdfium.dll inteira toda vez.
    static (string dll, long tam, DateTime data, string estado) _cache;
    static string EstadoDll(string dll)
    {
        var fi = new FileInfo(dll);
        lock (typeof(PdfiumPacote))
        {
            // A replaced file with the same size and write time reuses the cached result.
            if (_cache.dll == dll && _cache.tam == fi.Length && _cache.data == fi.LastWriteTimeUtc) return _cache.estado;
            string estado;
            try { estado = Baixar.Sha256Arquivo(dll) == ShaDll ? "ok" : "sha"; }
            catch { estado = "sha"; }
            _cache = (dll, fi.Length, fi.LastWriteTimeUtc, estado);
            return estado;
        }
    }

    /// <summary>
    /// Baixa o pacote e instala: ao lado do programa se der para escrever,
    /// senão no dado do usuário.
    /// </summary>
    public static Baixar.Tarefa BaixarAgora()
    {
        var url = Environment.GetEnvironmentVariable("LH_PDFIUM_URL");      // teste: hospedar o pacote em outro lugar
        if (string.IsNullOrEmpty(url)) url = Url;
        // Beside the program wins when writable; otherwise the user's data folder.
        return Baixar.Iniciar("pdfium", url, ShaZip,
            () =>
            {
                var aoLado = Path.Combine(AppContext.BaseDirectory, "pdfium");
                return Baixar.PodeEscrever(AppContext.BaseDirectory) ? aoLado : Path.Combine(Dados, "pdfium");
            },
            dir =>
            {
                // The dll is hashed again after extraction, independently of the zip hash.
                if (!File.Exists(Path.Combine(dir, "pdfium.dll"))
                    || Baixar.Sha256Arquivo(Path.Combine(dir, "pdfium.dll")) != ShaDll)
                    return "a pdfium.dll do pacote não é a esperada";
                if (!File.Exists(Path.Combine(dir, "LICENSE")) || !Directory.Exists(Path.Combine(dir, "licenses")))
                    return "o pacote veio sem as licenças";
                return null;
            });
    }
}
