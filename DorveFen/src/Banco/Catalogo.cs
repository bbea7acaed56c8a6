/*
 * Keeps the server-signed video catalog in memory and in a local cache file. Atualizar fetches it
 * through Api and passes the response to Aceitar. Aceitar checks the signature with
 * Config.ChaveCatalogo, builds a fresh video index, and swaps payload, media, expiry and allowed
 * packages under one lock. Only after that succeeds is the raw response written to disk. On
 * failure it falls back to CarregarCache, which runs the same Aceitar over the saved file, but
 * only when nothing is loaded yet.
 */
using System.Text.Json;

namespace DorveFen.Banco;

/// <summary>
///Catálogo de vídeos assinado pelo servidor.
///Guarda só o que passou na assinatura e mantém uma cópia local pra quando estiver offline.
/// </summary>
public static class Catalogo
{
    /// <summary>
    /// Sha256 is always stored lowercase and Pacotes is never null; Tamanho is 0 when the field is
    /// missing or not an integer.
    /// </summary>
    public sealed record Video(string Id, string Nome, long Tamanho, string Sha256, string[] Pacotes);

    /// <summary>
    /// Guards the static fields below; Offline, Permitido, PedidoPendente and UltimoErro are set
    /// outside it.
    /// </summary>
    private static readonly object trava = new();
    /// <summary>
    /// Signed inner document of the last accepted catalog; it is null until an Aceitar succeeds or
    /// after Limpar, and that null is what lets CarregarCache read the file.
    /// </summary>
    private static JsonElement? payload;
    /// <summary>
    /// Media, their expiry and the allowed list are read from the outer response object, beside
    /// payload and sig, not from the signed document.
    /// </summary>
    private static JsonElement? midias;
    private static long midiasExpira;
    /// <summary>
    /// Kept as the raw JSON array; Liberado turns it into a set on each call.
    /// </summary>
    private static JsonElement? permitidos;   // null = sem restrição
    private static Dictionary<string, Video> videos = new();

    /// <summary>offline = estamos com o último catálogo guardado, não o do servidor.</summary>
    public static bool Offline { get; private set; }
    /// <summary>Se temos uma resposta do servidor sobre ESTA máquina. Antes da primeira, a UI não sugere "solicitar".</summary>
    public static bool? Permitido { get; private set; }
    /// <summary>Já existe um pedido aguardando este cliente, então "solicitar acesso" não pode ser oferecido outra vez.</summary>
    public static bool PedidoPendente { get; set; }
    /// <summary>Por que o último pedido do catálogo falhou, pra tela nomear. Null = deu certo.</summary>
    public static string UltimoErro { get; private set; }
    public static JsonElement? Payload { get { lock (trava) return payload; } }
    /// <summary>Mídias que vieram junto com o catálogo, enquanto não vencidas.</summary>
    public static JsonElement? Midias
    {
        get { lock (trava) return midias.HasValue && !Vencidas() ? midias : null; }
    }
    /// <summary>Quando as mídias vencem (ms); 0 se não há mídias.</summary>
    public static long MidiasExpira { get { lock (trava) return midias.HasValue ? midiasExpira : 0; } }
    /// <summary>
    /// True when there are no media or they are within FolgaMs of expiring, so callers can refresh
    /// before Midias starts returning null.
    /// </summary>
    public static bool MidiasVencendo { get { lock (trava) return !midias.HasValue || Vencidas(); } }
    const long FolgaMs = 5 * 60 * 1000;
    /// <summary>Prazo dado às mídias de uma resposta do servidor que não trouxe midiasExpira.</summary>
    const long PrazoSemCampoMs = 55 * 60 * 1000;
    /// <summary>
    /// Needs trava held. Example: with expiry 1,000,000 ms, media count as expired once Agora
    /// passes 700,000, five minutes early; an expiry of 0 is always expired.
    /// </summary>
    static bool Vencidas() => midiasExpira <= 0 || Config.Agora > midiasExpira - FolgaMs;

    public static JsonElement? Permitidos { get { lock (trava) return permitidos; } }
    /// <summary>
    /// Returns 0 when no catalog is loaded or versao is missing or not an Int32.
    /// </summary>
    public static int Versao
    {
        get
        {
            lock (trava)
                return payload.HasValue && payload.Value.TryGetProperty("versao", out var v) && v.TryGetInt32(out var n) ? n : 0;
        }
    }

    static string ArqCache => Path.Combine(Config.DirDados, "catalogo.json");

    /// <summary>Vídeo do catálogo pelo identificador, ou null.</summary>
    public static Video Achar(string id)
    {
        // A null id makes TryGetValue throw.
        lock (trava)
            return videos.TryGetValue(id, out var v) ? v : null;
    }

    /// <summary>
    /// Returns a copy, so the caller can iterate while a new catalog is being accepted.
    /// </summary>
    public static List<Video> Todos()
    {
        lock (trava)
            return videos.Values.ToList();
    }

    /// <summary>
    ///Atualiza por uma chamada autenticada de comando. Devolve null se está tudo certo ou o motivo da falha.
    /// </summary>
    public static async Task<string> Atualizar()
    {
        try
        {
            var r = await Api.Get("/api/banco/catalogo").ConfigureAwait(false);
            // 401 and 403 mean the server refused this machine: the grant is marked revoked so
            // videos stop opening, and no cache is loaded.
            if (r.Codigo == 403 || r.Codigo == 401)
            { Permitido = false; PedidoPendente = r.Bool("pedidoPendente"); Offline = false; Chaves.MarcarRevogado(); return UltimoErro = r.Erro ?? "sem_permissao"; }
            // A rate limit keeps whatever catalog is in memory or cached and leaves Offline as it
            // was.
            if (r.Codigo == 429)
            { CarregarCache(); return UltimoErro = "limite"; }
            // Example: a 500 reply loads the cache, sets Offline and returns "http_500".
            if (!r.Ok)
            { CarregarCache(); Offline = true; return UltimoErro = "http_" + r.Codigo; }
            // A signature or parse failure keeps the previous catalog and leaves Permitido
            // unchanged.
            var aceito = Aceitar(r.Json);
            if (aceito != null)
            { CarregarCache(); return UltimoErro = aceito; }
            Permitido = true; PedidoPendente = false; Offline = false; UltimoErro = null;
            try
            {
                Directory.CreateDirectory(Config.DirDados);
                // The whole outer response, with media and allowed list, goes to a .tmp file and
                // is then moved over, so CarregarCache never reads a half-written file; write
                // errors are ignored because the catalog is already in memory.
                File.WriteAllText(ArqCache + ".tmp", r.Json.GetRawText());
                File.Move(ArqCache + ".tmp", ArqCache, true);
            }
            catch { }
            return null;
        }
        catch (Exception ex)
        {
            // Any exception, network or otherwise, is treated as offline.
            Config.Log("banco: catálogo offline: " + ex.Message);
            Offline = true; CarregarCache(); return UltimoErro = "sem_conexao";
        }
    }

    public static void CarregarCache()
    {
        // Loads only when memory is empty, so an old file never overwrites a catalog just fetched.
        lock (trava) { if (payload != null) return; }
        try
        {
            // doCache makes a cached copy without midiasExpira count as expired; Clone keeps the
            // element alive after the document is disposed.
            if (File.Exists(ArqCache)) using (var doc = JsonDocument.Parse(File.ReadAllText(ArqCache)))
                Aceitar(doc.RootElement.Clone(), doCache: true);
        }
        catch { }
    }

    /// <summary>
    /// Returns null unless r is an object and the field is a string.
    /// </summary>
    static string Campo(JsonElement r, string k) =>
        r.ValueKind == JsonValueKind.Object && r.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    static string? Aceitar(JsonElement r, bool doCache = false)
    {
        var json = Assinatura.Conferir(Campo(r, "payload"), Campo(r, "sig"), Config.ChaveCatalogo);
        if (json == null) return "assinatura";
        JsonElement doc;
        try { using var d = JsonDocument.Parse(json); doc = d.RootElement.Clone(); }
        catch { return "catalogo_invalido"; }
        var lista = new Dictionary<string, Video>();
        // A missing or non-array videos field still yields an accepted, empty catalog.
        if (doc.TryGetProperty("videos", out var vs) && vs.ValueKind == JsonValueKind.Array)
            foreach (var v in vs.EnumerateArray())
            {
                var id = v.TryGetProperty("id", out var a) ? a.GetString() : null;
                var sha = v.TryGetProperty("sha256", out var b) ? b.GetString() : null;
                // Entries with an empty id or hash, or an id over 64 characters, are dropped; a
                // repeated id replaces the earlier one.
                if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(sha) || id.Length > 64) continue;
                lista[id] = new Video(id,
                    v.TryGetProperty("nome", out var n) ? n.GetString() ?? id : id,
                    v.TryGetProperty("tamanho", out var t) && t.TryGetInt64(out var ts) ? ts : 0,
                    sha.ToLowerInvariant(),
                    v.TryGetProperty("pacotes", out var p) && p.ValueKind == JsonValueKind.Array
                        ? p.EnumerateArray().Select(x => x.GetString() ?? "").ToArray() : Array.Empty<string>());
            }
        lock (trava)
        {
            payload = doc; videos = lista;
            midias = r.TryGetProperty("midias", out var md) ? md.Clone() : null;
            var exp = r.TryGetProperty("midiasExpira", out var me) && me.TryGetInt64(out var med) ? med : 0;
            //Sem data: o que veio do cache fica vencido; o que veio do servidor vale PrazoSemCampoMs.
            midiasExpira = exp > 0 ? exp : doCache ? 0 : Config.Agora + PrazoSemCampoMs;
            permitidos = r.TryGetProperty("permitidos", out var pm) && pm.ValueKind == JsonValueKind.Array ? pm.Clone() : null;
        }
        return null;
    }

    /// <summary>Se algum pacote do vídeo está entre os permitidos (sem lista, tudo é liberado).</summary>
    public static bool Liberado(Video v)
    {
        // Read once, so the check uses a single list even if a new catalog arrives meanwhile.
        var pm = Permitidos;
        if (!pm.HasValue) return true;
        var set = pm.Value.EnumerateArray().Select(x => x.GetString()).ToHashSet();
        // When a list exists, even an empty one, a video with no packages is blocked.
        return v.Pacotes.Any(set.Contains);
    }

    public static void Limpar()
    {
        // Clears memory only; the cache file stays, so a later CarregarCache restores it.
        lock (trava) { payload = null; midias = null; midiasExpira = 0; permitidos = null; videos = new Dictionary<string, Video>(); }
        Permitido = null; Offline = false;
    }
}
