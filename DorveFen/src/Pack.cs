namespace DorveFen;

/// <summary>
/// O pacote de conteúdo do app: a página, o css/js e os arquivos das páginas do celular, em
/// <c>app-&lt;build&gt;.lhpk</c> dentro de <see cref="Dir"/>, abertos com a chave de conteúdo da licença.
/// O pacote é um recurso protegido do próprio app e o formato dele não faz parte deste código: nada aqui o
/// abre. <see cref="Open"/> e <see cref="BuildOf"/> lançam, <see cref="Load"/> devolve false, e cada um diz
/// o porquê no log; <see cref="Files"/> fica null e <see cref="Build"/> fica 0.
/// </summary>
public static class Pack
{
    public static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorveFen", "conteudo");

    /// <summary>O build do pacote aberto; 0 enquanto nenhum está.</summary>
    public static int Build { get; }

    /// <summary>Caminho da URL (ex. "css/palco.css") → bytes.</summary>
    public static IReadOnlyDictionary<string, byte[]>? Files { get; }

    const string Motivo = "o pacote de conteúdo (.lhpk) é um recurso protegido do app e este código não traz o leitor dele";

    public static bool Load(byte[] key)
    {
        MainForm.Log("conteúdo: nada aberto de " + Dir + ": " + Motivo);
        return false;
    }

    public static void Open(byte[] bytes, byte[] key) => throw Recusa("abrir o pacote");

    public static int BuildOf(byte[] bytes) => throw Recusa("ler o build do pacote");

    static NotSupportedException Recusa(string oque)
    {
        MainForm.Log("conteúdo: não foi possível " + oque + ": " + Motivo);
        return new NotSupportedException(Motivo);
    }

    /// <summary>O tipo de conteúdo pela extensão, pra tudo que a página serve.</summary>
    public static string Mime(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".html" or ".htm" => "text/html; charset=utf-8",
        ".css" => "text/css; charset=utf-8",
        ".js" or ".mjs" => "text/javascript; charset=utf-8",
        ".json" or ".map" => "application/json; charset=utf-8",
        ".txt" => "text/plain; charset=utf-8",
        ".svg" => "image/svg+xml",
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".gif" => "image/gif",
        ".webp" => "image/webp",
        ".ico" => "image/x-icon",
        ".woff2" => "font/woff2",
        ".woff" => "font/woff",
        ".ttf" => "font/ttf",
        ".otf" => "font/otf",
        ".mp3" => "audio/mpeg",
        ".wav" => "audio/wav",
        ".ogg" => "audio/ogg",
        ".mp4" => "video/mp4",
        ".webm" => "video/webm",
        ".wasm" => "application/wasm",
        ".pdf" => "application/pdf",
        _ => "application/octet-stream",
    };
}
