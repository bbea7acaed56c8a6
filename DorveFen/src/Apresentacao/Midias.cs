/*
 * Checks which videos and sounds inside a PowerPoint package, or linked from it, this PC can play,
 * and builds a converted copy of the presentation. Rota takes the web view's requests. Verificar
 * has Ler walk every relationship part under ppt/ and build one Item per media part or external
 * link, then runs Analisar on each one and caches the result by path, size and write time. It also
 * keeps the items in _itens for GerarCopia. Converter runs GerarCopia on a background task: it
 * transcodes with the Windows transcoder or ffmpeg, Montar rewrites the zip, and the copy is
 * verified again, with progress posted to _job for the "apres/midias/job" route to poll.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;

namespace DorveFen.Apresentacao;

// MÍDIAS — confere, avisa e gera uma cópia reprodutível

public static class Midias
{
    /// <summary>
    /// Namespace of the Relationship elements in .rels parts; Rels and Montar both select elements
    /// by it.
    /// </summary>
    private const string RelNs = "http://schemas.openxmlformats.org/package/2006/relationships";

    // job do conversor: o webview pergunta sem travar (a conversão do ffmpeg leva minutos)
    static object _job; static volatile bool _rodando; static readonly object _jobLock = new();

    /// <summary>
    /// Used to switch the current thread into background priority mode during verification and
    /// decode tests, and to switch it back afterwards.
    /// </summary>
    [DllImport("kernel32.dll")] private static extern bool SetThreadPriority(nint thread, int prio);
    [DllImport("kernel32.dll")] private static extern nint GetCurrentThread();

    /// <summary>
    /// Maps Store product ids to display names. AbrirLoja only opens ids present here, and
    /// Verificar looks up the name of every id collected in Item.Lojas, so every id LojaDo returns
    /// must be a key here.
    /// </summary>
    public static readonly Dictionary<string, string> Loja = new()
    {
        ["9NMZLZ57R3T7"] = "HEVC Video Extensions",
        ["9N4WGH0Z6VHQ"] = "HEVC Video Extensions from Device Manufacturer",
        ["9MVZQVXJBQ9V"] = "AV1 Video Extension",
        ["9N4D0MSMP0PT"] = "VP9 Video Extensions",
        ["9N95Q1ZZPMH4"] = "MPEG-2 Video Extension",
        ["9N5TDP8VCMHS"] = "Web Media Extensions",
        ["9PMMSR1CGPWG"] = "HEIF Image Extension",
        ["9NCTDW2W1BH8"] = "Raw Image Extension",
        ["9NVJQJBDKN97"] = "Dolby Digital Plus decoder for PC OEMs",
    };
    /// <summary>
    /// Codecs that rely on an installed extension. A track using one of them that still decodes
    /// makes the item "aviso" with motive "extensao", and GerarCopia never treats such a file as
    /// already fine.
    /// </summary>
    private static readonly HashSet<string> DeExtensao = new() { "hevc", "av1", "vp9", "vp8", "mpeg2", "vorbis", "theora", "ac3", "eac3" };
    /// <summary>
    /// Containers that earn the "legado" motive and an "aviso" state even when every track decodes.
    /// </summary>
    private static readonly HashSet<string> Legado = new() { "wmv", "wma", "asf", "avi", "mpegps", "mpegts", "aiff", "3gp", "midi" };

    /// <summary>
    /// Serves both as the open-file dialog filter and, in Escrever, as the list of entries stored
    /// without compression.
    /// </summary>
    public static readonly string[] ExtMidia = { ".mp4",".m4v",".mov",".webm",".mkv",".wmv",".asf",".avi",".mpg",".mpeg",".mpe",".m2v",".vob",".ts",".mts",".m2ts",
        ".3gp",".3g2",".flv",".m4a",".aac",".mp3",".wav",".wma",".aif",".aiff",".aifc",".mid",".midi",".flac",".ogg",".oga",".opus",".amr",".au",".snd" };

    /// <summary>
    /// Containers that earn the "naoOficial" motive; like Legado, they downgrade an otherwise
    /// playable item to "aviso".
    /// </summary>
    private static readonly HashSet<string> NaoOficial = new() { "mkv", "flac", "ogg", "amr", "flv", "mp2" };

    /// <summary>
    /// Verificar results keyed by "fullpath|length|ticks", so any change in size or write time
    /// misses the cache; guarded by _lock together with _itens.
    /// </summary>
    private static readonly Dictionary<string, object> _cache = new();
    private static readonly object _lock = new();

    /// <summary>
    /// One record per distinct media file, however many relationships point to it; Ler fills where
    /// it is and Analisar fills what can play it.
    /// </summary>
    private sealed class Item
    {
        /// <summary>
        /// Id is the resolved part name for embedded media or "ext:" plus the raw target for links.
        /// Parte is set only for embedded media. Alvo keeps the target exactly as written in the
        /// .rels, which Montar needs to match links.
        /// </summary>
        public string Id, Nome, Parte, Alvo, Caminho;
        public bool Externo, Online, Existe;
        public List<int> Slides = new();
        public HashSet<string> Tipos = new();
        public long Tamanho;
        public Sonda Sonda;
        public bool PodeMF, PodeFfmpeg;
        public string Estado = "ok";      // ok | aviso | nao
        public List<string> Motivos = new();
        public HashSet<string> Lojas = new();
        public List<object> Faixas = new();
        public bool Converter;
        public string ArquivoLocal, Erro;
    }
    /// <summary>
    /// Items from the latest Verificar per full path; GerarCopia reads them to know what to
    /// convert.
    /// </summary>
    private static readonly Dictionary<string, List<Item>> _itens = new();

    /// <summary>Ids da Loja com o extensor que decodifica o codec.</summary>
    private static string[] LojaDo(string codec) => codec switch
    {
        "hevc" => new[] { "9NMZLZ57R3T7", "9N4WGH0Z6VHQ" },
        "av1" => new[] { "9MVZQVXJBQ9V" },
        "vp9" or "vp8" => new[] { "9N4D0MSMP0PT" },
        "mpeg2" or "mpeg1" => new[] { "9N95Q1ZZPMH4" },
        "opus" or "vorbis" or "theora" => new[] { "9N5TDP8VCMHS" },
        "eac3" or "ac3" => new[] { "9NVJQJBDKN97" },
        _ => Array.Empty<string>(),
    };

    /// <summary>
    /// S yields "" for a missing or non-string property and B is true only for a JSON true. Any
    /// exception from a handler is logged and turned into {ok=false, erro=message}, so the caller
    /// always gets an object.
    /// </summary>
    public static object Rota(string method, string route, JsonElement data)
    {
        string S(string k) => data.ValueKind == JsonValueKind.Object && data.TryGetProperty(k, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() ?? "" : "";
        bool B(string k) => data.ValueKind == JsonValueKind.Object && data.TryGetProperty(k, out var e) && e.ValueKind == JsonValueKind.True;
        try
        {
            switch (route)
            {
                case "apres/midias":
                {
                    // With no path given, the currently open pptx is used; if none is open, an
                    // empty list flagged vazio is returned instead of an error.
                    var p = S("path"); if (p == "") p = Atual();
                    if (p == "") return new { ok = true, path = "", midias = Array.Empty<object>(), vazio = true };
                    return VerificarSeguro(p, B("forcar"));
                }
                case "apres/midias/loja":   return AbrirLoja(S("id"));
                case "apres/midias/escolher": return Escolher(S("nome"));
                // Relinks keeps only the replacement paths that exist on disk; the conversion
                // itself continues in the background after this returns.
                case "apres/midias/converter": return Converter(S("path") == "" ? Atual() : S("path"), B("ffmpeg"), Relinks(data));
                // Returns the latest job snapshot, or a "nada" object if no conversion has run
                // yet.
                case "apres/midias/job": lock (_jobLock) return _job ?? new { ok = true, rodando = false, nada = true };
                case "apres/midias/audio": return AudioStatus();
                case "apres/midias/pc":    return Pc();
                default: return new { ok = false, erro = "rota" };
            }
        }
        catch (Exception e) { MainForm.Log($"midias {route}: {e}"); return new { ok = false, erro = e.Message }; }
    }
    /// <summary>
    /// Reads the optional "relinks" object, mapping an item Id to a replacement file, e.g.
    /// {"ext:aula.wmv": "D:\\novo.mp4"}. An entry is dropped unless its value is a string naming an
    /// existing file.
    /// </summary>
    private static Dictionary<string, string> Relinks(JsonElement d)
    {
        var r = new Dictionary<string, string>();
        if (d.ValueKind == JsonValueKind.Object && d.TryGetProperty("relinks", out var e) && e.ValueKind == JsonValueKind.Object)
            foreach (var p in e.EnumerateObject())
                if (p.Value.ValueKind == JsonValueKind.String && File.Exists(p.Value.GetString())) r[p.Name] = p.Value.GetString();
        return r;
    }
    /// <summary>
    /// Asks the service for its status and returns doc.path only when mode is "pptx"; any failure
    /// or other mode gives "".
    /// </summary>
    private static string Atual()
    {
        try
        {
            var s = JsonSerializer.SerializeToElement(Servico.Run("status", ""));
            if (s.TryGetProperty("mode", out var m) && m.GetString() == "pptx" && s.TryGetProperty("doc", out var doc) && doc.ValueKind == JsonValueKind.Object && doc.TryGetProperty("path", out var p))
                return p.GetString() ?? "";
        }
        catch { }
        return "";
    }

    /// <summary>Verificar com a thread em modo de fundo; erro vira código em vez de exceção.</summary>
    public static object VerificarSeguro(string path, bool forcar)
    {
        // qos records whether lowering the priority worked, so the finally block restores it only
        // when it was actually changed.
        bool qos = SetThreadPriority(GetCurrentThread(), 0x10000); // THREAD_MODE_BACKGROUND_BEGIN
        try { return Verificar(path, forcar); }
        catch (Exception e)
        {
            // Password protection is checked first, then corrupt zip or XML, then I/O. Anything
            // else is "verifFalhou". The code goes back in the result instead of an exception.
            string cod = ErroApresentacao.TemSenha(path) ? "senha"
                : e is InvalidDataException or XmlException ? "arquivoInvalido"
                : e is IOException ? "leitura" : "verifFalhou";
            MainForm.Log($"midias: verificação de {path} falhou ({cod}): {e}");
            return new { ok = false, erro = cod, detalhe = e.Message, path };
        }
        finally { if (qos) SetThreadPriority(GetCurrentThread(), 0x20000); }
    }
    /// <summary>
    /// Normalizes the path, then holds _lock for the whole analysis, so concurrent checks run one
    /// after another. forcar skips the cache and also clears MidiasMF's cache before probing again.
    /// </summary>
    public static object Verificar(string path, bool forcar = false)
    {
        path = Path.GetFullPath(path);
        if (!File.Exists(path)) return new { ok = false, erro = "arquivo", path };
        var fi = new FileInfo(path);
        // e.g. "C:\\a\\aula.pptx|1048576|638..." — saving the file changes length or ticks and so
        // produces a new key.
        string key = $"{fi.FullName}|{fi.Length}|{fi.LastWriteTimeUtc.Ticks}";
        lock (_lock)
        {
            if (!forcar && _cache.TryGetValue(key, out var c)) return c;
            if (forcar) MidiasMF.LimparCache();
            string ext = Path.GetExtension(path).ToLowerInvariant();
            // Binary .ppt/.pps files are not parsed. They get an empty result with antigo=true and
            // an empty item list, so GerarCopia still finds an entry in _itens.
            if (ext is ".ppt" or ".pps")
            { object r = new { ok = true, path, antigo = true, midias = Array.Empty<object>(), resumo = new { total = 0, ok = 0, aviso = 0, nao = 0 }, ffmpeg = Ffmpeg() ?? "" }; _itens[path] = new(); _cache[key] = r; return r; }

            var sw = Stopwatch.StartNew();
            var itens = Ler(path);
            foreach (var it in itens)
            {
                // A failure in one item is recorded on it and does not stop the others.
                try { if (it.Erro == null) Analisar(it); }
                catch (Exception e) { it.Erro = e.Message; MainForm.Log($"midias: {path} › {it.Nome}: {e}"); }
                // Falho = não podemos provar que o PowerPoint abre — melhor ter certeza avisando do que ficar confortável enganando.
                if (it.Erro != null) { it.Estado = it.Estado == "nao" ? "nao" : "aviso"; if (!it.Motivos.Contains("erroVerif")) it.Motivos.Add("erroVerif"); }
            }
            _itens[path] = itens;
            // Store ids needed by any item, listed once each with their names.
            var lojas = itens.SelectMany(i => i.Lojas).Distinct().Select(id => new { id, nome = Loja[id] }).ToArray();
            object res = new
            {
                ok = true, path, quando = DateTime.Now.ToString("HH:mm:ss"), ms = sw.ElapsedMilliseconds,
                resumo = new { total = itens.Count, ok = itens.Count(i => i.Estado == "ok"), aviso = itens.Count(i => i.Estado == "aviso"), nao = itens.Count(i => i.Estado == "nao") },
                converter = itens.Count(i => i.Converter),
                ffmpeg = Ffmpeg() ?? "", lojas,
                midias = itens.Select(i => new
                {
                    id = i.Id, nome = i.Nome, slides = i.Slides.OrderBy(x => x).ToArray(), externo = i.Externo, online = i.Online, caminho = i.Caminho ?? "",
                    existe = i.Existe, tamanho = i.Tamanho, container = i.Sonda?.Container ?? "",
                    duracao = Math.Round(i.Sonda?.Duracao ?? 0, 1), protegida = i.Sonda?.Protegida == true,
                    faixas = i.Faixas,
                    temAudio = i.Sonda?.Faixas.Any(f => f.Tipo == "audio") == true,
                    estado = i.Estado, motivos = i.Motivos, lojas = i.Lojas.ToArray(), podeMF = i.PodeMF, podeFfmpeg = i.PodeFfmpeg, converter = i.Converter,
                    erro = i.Erro ?? ""
                }).ToArray()
            };
            // Cached under the key; a forced run overwrites the previous entry.
            _cache[key] = res; return res;
        }
    }

    /// <summary>
    /// Matches relationship types by their last segment, so any namespace whose type ends in
    /// /video, /audio or /media counts as media.
    /// </summary>
    private static bool TipoMidia(string type) => type.EndsWith("/video") || type.EndsWith("/audio") || type.EndsWith("/media");

    /// <summary>
    /// Opens read-only but lets other processes read, write or delete the file meanwhile.
    /// </summary>
    private static ZipArchive AbrirZip(string path)
        => new(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete), ZipArchiveMode.Read);

    /// <summary>Lê o container inteiro e cria um registro por ARQUIVO de mídia (dedupe por parte ou por link).</summary>
    private static List<Item> Ler(string path)
    {
        // The presentation's folder, used to resolve relative links.
        string dir = Path.GetDirectoryName(path);
        // Case-insensitive keys, so the same part or link reached by different casing is one item.
        var itens = new Dictionary<string, Item>(StringComparer.OrdinalIgnoreCase);
        using var z = AbrirZip(path);

        // número do slide por parte de slide
        var slideDe = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // A slide's number is its 1-based position among sldId elements. If presentation.xml or
        // its rels can't be read, the map stays empty and items simply get no slide numbers.
        try
        {
            var prels = Rels(z, "ppt/_rels/presentation.xml.rels");
            var pres = XDocument.Load(z.GetEntry("ppt/presentation.xml")!.Open());
            XNamespace p = "http://schemas.openxmlformats.org/presentationml/2006/main", r = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
            int k = 0;
            foreach (var sl in pres.Descendants(p + "sldId"))
            {
                k++;
                var rel = (string)sl.Attribute(r + "id");
                var map = prels.FirstOrDefault(x => (string)x.Attribute("Id") == rel);
                // Targets are relative to "ppt/", e.g. "slides/slide3.xml" becomes
                // "ppt/slides/slide3.xml", matching the names Fonte returns.
                if (map != null) slideDe[Resolver("ppt/", (string)map.Attribute("Target"))] = k;
            }
        }
        catch { }

        // Scans every .rels under ppt/ — slides, layouts, masters, notes — so media referenced
        // outside slides is found as well, with slide 0.
        foreach (var e in z.Entries.Where(e => e.FullName.EndsWith(".rels", StringComparison.OrdinalIgnoreCase) && e.FullName.StartsWith("ppt/", StringComparison.OrdinalIgnoreCase)))
        {
            // e.g. "ppt/slides/_rels/slide2.xml.rels" gives fonte "ppt/slides/slide2.xml" and
            // baseDir "ppt/slides/".
            string fonte = Fonte(e.FullName), baseDir = fonte[..(fonte.LastIndexOf('/') + 1)];
            int slide = slideDe.TryGetValue(fonte, out var k) ? k : 0;
            foreach (var r in Rels(z, e.FullName))
            {
                string tipo = r.Attribute("Type")?.Value ?? "";
                if (!TipoMidia(tipo)) continue;
                string alvo = r.Attribute("Target")?.Value ?? "";
                bool ext = r.Attribute("TargetMode")?.Value == "External";
                string id = ext ? "ext:" + alvo : Resolver(baseDir, alvo);
                // The first reference creates the item; later references only add slides and
                // relationship types to it.
                if (!itens.TryGetValue(id, out var it))
                {
                    it = new Item { Id = id, Externo = ext, Alvo = alvo };
                    if (ext)
                    {
                        // Only http and https links count as online; they are never resolved to a
                        // local path.
                        it.Online = alvo.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || alvo.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
                        it.Caminho = it.Online ? alvo : CaminhoDoLink(alvo, dir);
                        it.Nome = it.Online ? alvo : Path.GetFileName(it.Caminho ?? alvo);
                        // Existe is false for online links and for links whose path could not be
                        // built or does not exist.
                        it.Existe = !it.Online && it.Caminho != null && File.Exists(it.Caminho);
                        if (it.Existe) { it.Tamanho = new FileInfo(it.Caminho!).Length; it.ArquivoLocal = it.Caminho; }
                    }
                    else
                    {
                        var ent = z.GetEntry(id);
                        it.Parte = id; it.Nome = id[(id.LastIndexOf('/') + 1)..];
                        it.Existe = ent != null; it.Tamanho = ent?.Length ?? 0;
                        // Embedded parts are copied to a temp folder for probing. A copy failure
                        // sets Erro, which Verificar turns into "aviso" with "erroVerif".
                        if (ent != null) { try { it.ArquivoLocal = Extrair(path, ent); } catch (Exception ex) { it.Erro = ex.Message; MainForm.Log($"midias: não deu para copiar {id} para a pasta temporária: {ex.Message}"); } }
                    }
                    itens[id] = it;
                }
                // Slide 0 means the part is not a slide (layout, master, notes) and is not listed.
                if (slide > 0 && !it.Slides.Contains(slide)) it.Slides.Add(slide);
                // Keeps the last segment of the type, e.g. "video" or "media".
                it.Tipos.Add(tipo[(tipo.LastIndexOf('/') + 1)..]);
            }
        }
        // Ordered by the first slide used; items on no slide sort after the others via 9999, then
        // by name.
        return itens.Values.OrderBy(i => i.Slides.Count > 0 ? i.Slides.Min() : 9999).ThenBy(i => i.Nome).ToList();
    }

    /// <summary>
    /// Returns the Relationship elements of a .rels entry, or an empty list when the entry doesn't
    /// exist.
    /// </summary>
    private static List<XElement> Rels(ZipArchive z, string nome)
    {
        var e = z.GetEntry(nome);
        if (e == null) return new();
        using var s = e.Open();
        return XDocument.Load(s).Root?.Elements(XName.Get("Relationship", RelNs)).ToList() ?? new();
    }
    /// <summary>
    /// Removes "/_rels/" (7 characters) and the trailing ".rels" (5 characters):
    /// "ppt/slides/_rels/slide1.xml.rels" becomes "ppt/slides/slide1.xml".
    /// </summary>
    private static string Fonte(string rels) { int i = rels.LastIndexOf("/_rels/", StringComparison.OrdinalIgnoreCase); return rels[..i] + "/" + rels[(i + 7)..^5]; }
    /// <summary>
    /// Turns backslashes into slashes and unescapes. A leading "/" starts from the package root;
    /// otherwise the target is taken under baseDir. "." and "" segments are dropped and ".." pops
    /// one, e.g. "ppt/slides/" + "../media/media1.mp4" gives "ppt/media/media1.mp4". A ".." beyond
    /// the root is ignored.
    /// </summary>
    private static string Resolver(string baseDir, string alvo)
    {
        alvo = Uri.UnescapeDataString(alvo.Replace('\\', '/'));
        var partes = (alvo.StartsWith("/") ? alvo[1..] : baseDir + alvo).Split('/').ToList();
        var pilha = new List<string>();
        foreach (var p in partes)
        {
            if (p == "..") { if (pilha.Count > 0) pilha.RemoveAt(pilha.Count - 1); }
            else if (p != "." && p != "") pilha.Add(p);
        }
        return string.Join("/", pilha);
    }
    /// <summary>Caminho do arquivo apontado pelo link de mídia (file:, barras, relativo). Null se não dá para montar.</summary>
    static string CaminhoDoLink(string alvo, string dir)
    {
        try
        {
            string p = alvo;
            if (p.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
            {
                // A file: URI becomes its local path; if Uri can't parse it, "file:" and the
                // leading slashes are stripped by hand.
                try { var u = new Uri(p); if (u.IsFile) p = u.LocalPath; }
                catch { p = p[5..].TrimStart('/'); }
            }
            // Relative links are taken against the presentation's folder.
            p = Uri.UnescapeDataString(p).Replace('/', '\\');
            if (!Path.IsPathRooted(p)) p = Path.Combine(dir, p);
            var full = Path.GetFullPath(p);
            if (!File.Exists(full))
            {
                var porNome = Path.Combine(dir, Path.GetFileName(full)); // link quebrado com o arquivo ao lado
                if (File.Exists(porNome)) return porNome;
            }
            // Returns the computed path even when nothing is there; Ler checks existence and marks
            // the link broken.
            return full;
        }
        catch { return null; }
    }

    /// <summary>
    /// Each call also deletes subfolders last written more than 7 days ago; cleanup failures are
    /// ignored so they never block the caller.
    /// </summary>
    private static string PastaTrabalho()
    {
        var dir = Path.Combine(Path.GetTempPath(), "dorvefen-midias");
        Directory.CreateDirectory(dir);
        try { foreach (var d in Directory.GetDirectories(dir)) if (Directory.GetLastWriteTimeUtc(d) < DateTime.UtcNow.AddDays(-7)) Directory.Delete(d, true); } catch { }
        return dir;
    }

    /// <summary>Copia a parte para uma pasta TEMP; o original só é aberto para leitura.</summary>
    private static string Extrair(string pres, ZipArchiveEntry e)
    {
        var fi = new FileInfo(pres);
        // Subfolder name: the first 16 hex characters of the SHA-1 of the same "path|length|ticks"
        // string the cache uses, so each saved version of a presentation extracts into its own
        // folder.
        string sub = Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(Encoding.UTF8.GetBytes($"{fi.FullName}|{fi.Length}|{fi.LastWriteTimeUtc.Ticks}"))).Substring(0, 16);
        var pasta = Path.Combine(PastaTrabalho(), sub);
        Directory.CreateDirectory(pasta);
        // e.g. "ppt/media/media1.mp4" becomes "ppt_media_media1.mp4".
        var dest = Path.Combine(pasta, e.FullName.Replace('/', '_'));
        // An earlier extraction with the same length is reused instead of copying again.
        if (File.Exists(dest) && new FileInfo(dest).Length == e.Length) return dest;
        using var s = e.Open(); using var f = File.Create(dest); s.CopyTo(f);
        return dest;
    }

    // ---------------- análise ----------------

    private static void Analisar(Item it)
    {
        // Online, broken-link and missing-file cases return early, so they are never probed.
        if (it.Online) { it.Estado = "aviso"; it.Motivos.Add("online"); return; }
        if (it.Externo && !it.Existe) { it.Estado = "nao"; it.Motivos.Add("linkQuebrado"); return; }
        if (it.ArquivoLocal == null) { it.Estado = "nao"; it.Motivos.Add("faltando"); return; }
        if (it.Externo) it.Motivos.Add("link");
        var so = it.Sonda = Sonda.Ler(it.ArquivoLocal);
        var mf = MidiasMF.Abrir(it.ArquivoLocal);

        // MF pode abrir o que a sonda não viu: as faixas vêm do MF
        if (so.Faixas.Count == 0 && mf.ok)
            foreach (var f in mf.faixas)
                so.Faixas.Add(new Faixa { Tipo = f.video ? "video" : "audio", Codec = MidiasMF.CodecDe(f.sub), Fourcc = "MF", W = f.w, H = f.h });

        // pode becomes false when any track can't decode; extensao becomes true when a decodable
        // track uses a codec from DeExtensao.
        bool pode = true, extensao = false;
        var dec = new List<(Faixa f, bool ok, string dll, Guid[] sub, bool precisa)>();
        foreach (var f in so.Faixas)
        {
            var sub = MidiasMF.Subtypes(f);
            string dll = null;
            // A null subtype list (unknown codec) or a non-empty one means a decoder is required;
            // an empty array means none is needed, shown as PCM. The first subtype with a decoder
            // supplies the dll.
            bool precisa = sub == null || sub.Length != 0;
            if (sub != null) foreach (var g in sub) { dll = MidiasMF.Decoder(f.Tipo == "video", g); if (dll != null) break; }
            dec.Add((f, !precisa || dll != null, dll, sub, precisa));
        }
        // Decodificação de VERDADE, um sample por faixa, numa thread descartável com tempo limite.
        var teste = new List<(bool video, bool ok, string erro)>();
        // The real decode test runs only when the file opened and every track already has a
        // decoder.
        if (mf.ok && dec.All(d => d.ok))
        {
            var arq = it.ArquivoLocal;
            // Runs on the thread pool at background priority, restored before the thread goes back
            // to the pool.
            var t = Task.Run(() =>
            {
                bool qos = SetThreadPriority(GetCurrentThread(), 0x10000);
                try { return MidiasMF.TestarDecodificacao(arq); }
                finally { if (qos) SetThreadPriority(GetCurrentThread(), 0x20000); }
            });
            // After 15 s the result is abandoned and the task is left to finish on its own; teste
            // stays empty, so only the decoder list decides.
            if (t.Wait(TimeSpan.FromSeconds(15))) teste = t.Result;
            else { it.Motivos.Add("testeDemorou"); MainForm.Log($"midias: teste de decodificação de {it.Nome} passou de 15 s; ficou só a lista de decodificadores"); }
        }
        // Test results are paired with tracks by order within each kind: the second video track
        // takes the second video result.
        int iv = 0, ia = 0;
        var testesV = teste.Where(x => x.video).ToList(); var testesA = teste.Where(x => !x.video).ToList();
        foreach (var (f, ok, dll, sub, precisa) in dec)
        {
            bool podeFaixa = ok;
            string porque = "";
            // A track with no result of its own gets the default tuple (false, false, null).
            var tv = f.Tipo == "video" ? (iv < testesV.Count ? testesV[iv++] : default) : (ia < testesA.Count ? testesA[ia++] : default);
            // A track found decodable is overturned only when tests ran, its paired result is a
            // real entry (video flag, ok or an error set) and that entry did not pass; the test's
            // error text becomes the reason.
            if (podeFaixa && teste.Count > 0 && (tv.video || tv.ok || tv.erro != null) && !tv.ok) { podeFaixa = false; porque = tv.erro; }
            // Undecodable tracks add the Store ids for their codec.
            if (!podeFaixa) { pode = false; foreach (var id in LojaDo(f.Codec)) it.Lojas.Add(id); }
            else if (DeExtensao.Contains(f.Codec)) extensao = true;
            it.Faixas.Add(new { tipo = f.Tipo, codec = f.Codec, fourcc = f.Fourcc, w = f.W, h = f.H, decodifica = podeFaixa, decodificador = !precisa ? "PCM (sem compressão)" : dll ?? "", falha = porque, conhecido = sub != null, lojas = podeFaixa ? Array.Empty<string>() : LojaDo(f.Codec) });
            // "falhaDecod" when the test gave a reason; otherwise "semDecod" for video or
            // "audioSemDecod" for audio.
            if (!podeFaixa) it.Motivos.Add(porque != "" ? "falhaDecod" : f.Tipo == "video" ? "semDecod" : "audioSemDecod");
        }
        if (so.Protegida) it.Motivos.Add("drm");
        // Checked in order: no tracks at all gives "aviso" if the file opened, else "nao"; failing
        // to open gives "nao" with "container" and, for webm/ogg/mkv, the Web Media Extensions id;
        // an undecodable track or DRM gives "nao"; otherwise the flags below decide.
        if (so.Faixas.Count == 0) { it.Estado = mf.ok ? "aviso" : "nao"; it.Motivos.Add("desconhecido"); }
        else if (!mf.ok) { it.Estado = "nao"; it.Motivos.Add("container"); if (so.Container is "webm" or "ogg" or "mkv") it.Lojas.Add("9N5TDP8VCMHS"); }
        else if (!pode || so.Protegida) { it.Estado = "nao"; }
        else
        {
            if (extensao) it.Motivos.Add("extensao");
            if (Legado.Contains(so.Container)) it.Motivos.Add("legado");
            if (NaoOficial.Contains(so.Container)) it.Motivos.Add("naoOficial");
            // MIDI always ends "nao" even when everything else passed.
            if (so.Container == "midi") it.Estado = "nao";
            // e.g. a decodable .avi takes "legado" and ends "aviso"; a plain mp4 with no flags
            // ends "ok".
            it.Estado = it.Estado == "nao" ? "nao" : (extensao || Legado.Contains(so.Container) || NaoOficial.Contains(so.Container) ? "aviso" : "ok");
        }
        it.PodeMF = mf.ok && pode && !so.Protegida && so.Container != "midi";
        it.PodeFfmpeg = !so.Protegida && so.Container != "midi" && Ffmpeg() != null;
        // Every non-"ok" item that is local, exists, has no DRM and isn't MIDI is queued for the
        // converted copy.
        it.Converter = it.Estado != "ok" && !it.Online && it.Existe && !so.Protegida && so.Container != "midi";
    }
    // ---------------- lojas ----------------

    private static object AbrirLoja(string id)
    {
        // The id is trimmed and uppercased, and only known ids reach the shell, which opens the
        // Store deep link.
        id = (id ?? "").Trim().ToUpperInvariant();
        if (!Loja.ContainsKey(id)) return new { ok = false, erro = "id" };
        Process.Start(new ProcessStartInfo($"ms-windows-store://pdp/?ProductId={id}") { UseShellExecute = true }); // deep link da Loja
        return new { ok = true, id, nome = Loja[id] };
    }

    // ---------------- escolher o arquivo ----------------

    private static object Escolher(string nome)
    {
        // The dialog runs on its own STA thread, which WinForms dialogs require, and the caller
        // blocks on Join until it closes; res carries the answer back.
        string res = null;
        var th = new Thread(() =>
        {
            // dono invisível e no topo para o diálogo aparecer na frente
            using var own = new Form { TopMost = true, ShowInTaskbar = false, StartPosition = FormStartPosition.CenterScreen, Size = new Size(1, 1), Opacity = 0 };
            own.Show();
            // The filter is built from ExtMidia, e.g. "*.mp4;*.m4v;...". The missing file's name
            // is pre-filled and put in the title.
            using var dlg = new OpenFileDialog { Title = string.IsNullOrEmpty(nome) ? "Escolher o vídeo/áudio" : $"Onde está \"{nome}\"?", Filter = "Vídeo e áudio|" + string.Join(";", ExtMidia.Select(x => "*" + x)) + "|Todos os arquivos|*.*", FileName = nome ?? "" };
            if (dlg.ShowDialog(own) == DialogResult.OK) res = dlg.FileName;
        }); th.SetApartmentState(ApartmentState.STA); th.Start(); th.Join();
        return res != null ? new { ok = true, path = res } : (object)new { ok = false, erro = "cancelado" };
    }

    // ---------------- cópia convertida ----------------

    public static string Ffmpeg() => FfmpegLocal.Achar();
    /// <summary>
    /// Replaces the snapshot polled by the job route; the lock keeps readers from seeing it
    /// mid-swap.
    /// </summary>
    private static void Job(object o) { lock (_jobLock) _job = o; }

    /// <summary>
    /// Returns at once while the work goes on in a task. While _rodando is set, further calls get
    /// "ocupado". The final result, or an error object, becomes the last job snapshot, and _rodando
    /// is cleared in finally.
    /// </summary>
    private static object Converter(string path, bool usarFfmpeg, Dictionary<string, string> relinks)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return new { ok = false, erro = "arquivo" };
        if (_rodando) return new { ok = false, erro = "ocupado" };
        _rodando = true;
        Job(new { ok = true, rodando = true, etapa = "inicio", atual = "", n = 0, total = 0, pct = 0 });
        Task.Run(() =>
        {
            // ffmpeg is used only when asked for and actually found.
            try { Job(GerarCopia(path, usarFfmpeg && Ffmpeg() != null, relinks)); }
            catch (Exception e) { MainForm.Log($"midias converter: {e}"); Job(new { ok = false, rodando = false, erro = e.Message }); }
            finally { _rodando = false; }
        });
        return new { ok = true, rodando = true };
    }

    /// <summary>
    /// Gera a cópia da apresentação: cada mídia que precisa de conversão vira MP4/M4A
    /// (pelo transcodificador do Windows ou pelo ffmpeg) e os links externos passam a
    /// apontar para a pasta de mídias ao lado da cópia.
    /// </summary>
    public static object GerarCopia(string path, bool usarFfmpeg, Dictionary<string, string> relinks)
    {
        path = Path.GetFullPath(path);
        // Makes sure _itens has this path, from the cache or a fresh check, without forcing a new
        // probe.
        Verificar(path, false);
        List<Item> itens;
        lock (_lock) itens = _itens[path];
        var dest = NomeCopia(path);
        // Media folder beside the copy for converted external links, e.g. "Aula (compatível
        // DorveFen) - mídias".
        string pastaMid = Path.Combine(Path.GetDirectoryName(dest), Path.GetFileNameWithoutExtension(dest) + " - mídias");
        // Scratch folder for this run, "conv-" plus 8 hex characters, so parallel or leftover runs
        // don't collide.
        string pasta = Path.Combine(PastaTrabalho(), "conv-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(pasta);
        var itensMid = new List<object>();
        var trocaParte = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // parte → arquivo novo no zip
        var trocaLink = new Dictionary<string, string>(StringComparer.Ordinal);              // alvo do link(rels) → caminho novo

        int n = 0;
        // Queue: items marked for conversion plus external items the user relinked to another
        // file.
        var fila = itens.Where(i => i.Converter || (i.Externo && relinks.ContainsKey(i.Id))).ToList();
        foreach (var it in fila)
        {
            n++;
            string fonte = it.ArquivoLocal; bool veio = false;
            // A relinked item converts from the chosen file, and veio marks that.
            if (it.Externo && relinks.TryGetValue(it.Id, out var rel)) { fonte = rel; veio = true; }
            if (fonte == null || !File.Exists(fonte)) { itensMid.Add(new { nome = it.Nome, ok = false, erro = "sem arquivo" }); continue; }
            var so = Sonda.Ler(fonte);
            var sab = MidiasMF.Abrir(fonte);
            // Same 15 s decode test as Analisar; an open failure or timeout gives an empty list,
            // which makes decOk false.
            var tpr = sab.ok ? Task.Run(() => MidiasMF.TestarDecodificacao(fonte)) : null;
            var pr = tpr != null && tpr.Wait(TimeSpan.FromSeconds(15)) ? tpr.Result : new();
            bool decOk = pr.Count > 0 && pr.All(r => r.ok);
            // Repeats Analisar's "ok" criteria on the source: opens, every track known and
            // decodable, decode test passed, no extension codec, container neither legacy nor
            // unofficial.
            bool jaOk = sab.ok && so.Faixas.Count > 0
                && so.Faixas.All(f => { var su = MidiasMF.Subtypes(f); return su != null && (su.Length == 0 || su.Any(g => MidiasMF.Decoder(f.Tipo == "video", g) != null)); })
                && decOk && !DeExtensao.Overlaps(so.Faixas.Select(f => f.Codec)) && !Legado.Contains(so.Container) && !NaoOficial.Contains(so.Container);
            // A relinked file that already plays is linked directly, with no transcode.
            if (veio && jaOk) { trocaLink[it.Alvo] = fonte; itensMid.Add(new { nome = it.Nome, ok = true, motor = "link", saida = fonte }); continue; }

            // Audio-only sources become .m4a; anything with video becomes .mp4.
            bool soAudio = so.Faixas.Count > 0 && so.Faixas.All(f => f.Tipo == "audio");
            string saida = Path.Combine(pasta, Path.GetFileNameWithoutExtension(it.Nome) + (soAudio ? ".m4a" : ".mp4"));
            // Same base name with another extension earlier in this queue: the source extension stays in the name.
            if (File.Exists(saida)) saida = Path.Combine(pasta, Path.GetFileName(it.Nome) + (soAudio ? ".m4a" : ".mp4"));
            string motor = null, falha = null;
            // Publishes item n of total and the percent rounded to one decimal, together with the
            // engine currently in use.
            void Progresso(double p) => Job(new { ok = true, rodando = true, etapa = "convertendo", atual = it.Nome, n, total = fila.Count, pct = Math.Round(p, 1), motor });
            // Same decodability test as jaOk, without the extension and container checks: it only
            // decides whether the Windows engine can read the source.
            bool podeMF = sab.ok && so.Faixas.All(f => { var su = MidiasMF.Subtypes(f); return su != null && (su.Length == 0 || su.Any(g => MidiasMF.Decoder(f.Tipo == "video", g) != null)); }) && decOk;
            // The Windows transcoder goes first. On failure its partial output is deleted and
            // motor is reset, so the ffmpeg fallback can run.
            if (podeMF && !so.Protegida)
            {
                motor = "windows"; Progresso(0);
                try { TranscodeWindows(fonte, saida, soAudio, so, Progresso).GetAwaiter().GetResult(); }
                catch (Exception e) { falha = e.Message; motor = null; try { File.Delete(saida); } catch { } }
            }
            if (motor == null && usarFfmpeg)
            {
                motor = "ffmpeg"; Progresso(0);
                try { falha = null; TranscodeFfmpeg(fonte, saida, soAudio, so.Duracao, Progresso); }
                catch (Exception e) { falha = e.Message; motor = null; }
            }
            // Reports the last engine error; with no error, "precisaFfmpeg" when ffmpeg exists but
            // wasn't requested, else "semDecod".
            if (motor == null) { itensMid.Add(new { nome = it.Nome, ok = false, erro = falha ?? (Ffmpeg() != null ? "precisaFfmpeg" : "semDecod") }); continue; }

            if (it.Externo) // link externo: o arquivo novo vai para a pasta de mídias ao lado da cópia
            {
                Directory.CreateDirectory(pastaMid);
                var extra = Path.Combine(pastaMid, Path.GetFileName(saida));
                // Overwrites any earlier file of that name; the link is keyed by the raw Alvo, as
                // Montar expects.
                File.Copy(saida, extra, true);
                trocaLink[it.Alvo] = extra;
            }
            else trocaParte[it.Parte] = saida;
            itensMid.Add(new { nome = it.Nome, ok = true, motor, saida = Path.GetFileName(saida), tamanho = new FileInfo(saida).Length });
        }
        // Nothing converted or relinked: the scratch folder is removed and no copy is written.
        if (trocaParte.Count == 0 && trocaLink.Count == 0)
        { try { Directory.Delete(pasta, true); } catch { } return new { ok = false, rodando = false, erro = "nada", itens = itensMid }; }

        // Stages "montando" then "conferindo" let the poller tell zip assembly from the final
        // check.
        Job(new { ok = true, rodando = true, etapa = "montando", atual = Path.GetFileName(dest), n, total = fila.Count, pct = 100 });
        Montar(path, dest, trocaParte, trocaLink);
        try { Directory.Delete(pasta, true); } catch { }
        Job(new { ok = true, rodando = true, etapa = "conferindo", atual = Path.GetFileName(dest), n, total = fila.Count, pct = 100 });
        // The copy is checked with forcar, so its result reflects the new files and not a cached
        // entry.
        var ver = Verificar(dest, true);
        return new { ok = true, rodando = false, fim = true, copia = dest, itens = itensMid, verificacao = ver };
    }

    /// <summary>Nome da cópia: ao lado do original «… (compatível DorveFen).pptx»; se a pasta não aceita gravação, na pasta do usuário.</summary>
    private static string NomeCopia(string path)
    {
        static bool podeGravar(string dir)
        {
            // Probes writability by creating and deleting a small file.
            try { var t = Path.Combine(dir, ".lh-" + Guid.NewGuid().ToString("N")[..6]); File.WriteAllText(t, ""); File.Delete(t); return true; }
            catch { return false; }
        }
        var dir = Path.GetDirectoryName(path);
        var baseOriginal = Path.GetFileNameWithoutExtension(path);
        // Removes an existing suffix so converting a copy does not stack " (compatível DorveFen)"
        // twice.
        if (baseOriginal.EndsWith(" (compatível DorveFen)")) baseOriginal = baseOriginal[..^" (compatível DorveFen)".Length];
        // If the presentation's folder can't be written, the copy goes under the user profile in
        // DorveFen\Apresentacoes.
        if (!podeGravar(dir)) { dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "DorveFen", "Apresentacoes"); Directory.CreateDirectory(dir); }
        // caminho longo: a pasta de mídias fica «<dir>\<nome> - mídias\media99.mp4» e precisa caber com folga em MAX_PATH (260)
        int livre = 230 - (dir.Length + 1 + " (compatível DorveFen 99)".Length + Path.GetExtension(path).Length + " - mídias\\media99.mp4".Length);
        var baseNome = livre < baseOriginal.Length ? baseOriginal[..Math.Min(baseOriginal.Length, Math.Max(8, livre))].TrimEnd() + "…" : baseOriginal;
        // Tries the unnumbered suffix, then 2 to 49. An existing name is reused when it can be
        // opened exclusively, that is, when no other program holds it open.
        for (int k = 1; k < 50; k++)
        {
            var c = Path.Combine(dir, baseNome + (k == 1 ? " (compatível DorveFen)" : $" (compatível DorveFen {k})") + Path.GetExtension(path));
            if (!File.Exists(c)) return c;
            try { using (new FileStream(c, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { } return c; } // existe mas não está aberto: pode ser sobrescrito
            catch { }
        }
        // If all 49 are taken and open, the current time makes the name unique.
        return Path.Combine(dir, baseNome + " (compatível DorveFen " + DateTime.Now.ToString("HHmmss") + ")" + Path.GetExtension(path));
    }

    /// <summary>Reescreve o container: troca as partes de mídia convertidas e ajusta os .rels e o [Content_Types].xml.</summary>
    private static void Montar(string origem, string destino, Dictionary<string, string> trocaParte, Dictionary<string, string> trocaLink)
    {
        // Reads the original and writes destino + ".tmp", moved over the destination only after
        // the whole zip is written.
        using var zin = AbrirZip(origem);

        // All entry names already present, so renamed parts can't collide with them.
        var taken = zin.Entries.Select(e => e.FullName).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var novoNome = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in trocaParte)
        {
            // New name = old base + new extension: "ppt/media/media1.wmv" with an .mp4 becomes
            // "ppt/media/media1.mp4". If that name belongs to another entry or was already
            // assigned, "_lh2", "_lh3"... are tried, e.g. "ppt/media/media1_lh2.mp4".
            var parte = kv.Key; var b = parte[..parte.LastIndexOf('.')]; var ext = Path.GetExtension(kv.Value);
            string alvo = b + ext; int k = 2;
            while ((taken.Contains(alvo) && !alvo.Equals(parte, StringComparison.OrdinalIgnoreCase)) || novoNome.ContainsValue(alvo)) alvo = $"{b}_lh{k++}{ext}";
            novoNome[parte] = alvo;
        }
        string dst = destino + ".tmp";
        using (var fs = new FileStream(dst, FileMode.Create, FileAccess.Write))
        using (var zout = new ZipArchive(fs, ZipArchiveMode.Create))
        {
            foreach (var e in zin.Entries)
            {
                // Replaced parts are written uncompressed from the converted file under their new
                // name.
                if (trocaParte.TryGetValue(e.FullName, out var repl))
                {
                    using var s = zout.CreateEntry(novoNome[e.FullName], CompressionLevel.NoCompression).Open();
                    using var arq = File.OpenRead(repl); arq.CopyTo(s);
                }
                else if (e.FullName.EndsWith(".rels", StringComparison.OrdinalIgnoreCase) && e.FullName.StartsWith("ppt/", StringComparison.OrdinalIgnoreCase))
                {
                    var doc = XDocument.Load(e.Open()); string fonte = Fonte(e.FullName), baseDir = fonte[..(fonte.LastIndexOf('/') + 1)]; bool mexe = false;
                    foreach (var r in doc.Root!.Elements(XName.Get("Relationship", RelNs)))
                    {
                        string alvo = r.Attribute("Target")?.Value ?? "";
                        if (r.Attribute("TargetMode")?.Value == "External")
                        { if (trocaLink.TryGetValue(alvo, out var ln)) { r.SetAttributeValue("Target", "file:///" + ln); mexe = true; } }
                        else if (TipoMidia(r.Attribute("Type")?.Value ?? "") || novoNome.ContainsKey(Resolver(baseDir, alvo)))
                        { string o = Resolver(baseDir, alvo); if (novoNome.TryGetValue(o, out var p)) { var nome = p[(p.LastIndexOf('/') + 1)..]; int i = alvo.LastIndexOfAny(new[] { '/', '\\' }); r.SetAttributeValue("Target", (i >= 0 ? alvo[..(i + 1)] : "") + nome); mexe = true; } }
                    }
                    Escrever(zout, e, mexe ? doc : null);
                }
                else if (e.FullName == "[Content_Types].xml" && novoNome.Count > 0)
                {
                    // declara as extensões novas e tira os Override das partes renomeadas
                    var doc = XDocument.Load(e.Open());
                    XNamespace cns = "http://schemas.openxmlformats.org/package/2006/content-types";
                    // Adds a Default for each new extension not yet declared: audio/mp4 for m4a,
                    // video/mp4 otherwise.
                    foreach (var x in novoNome.Values.Select(v => Path.GetExtension(v).TrimStart('.').ToLowerInvariant()).Distinct())
                        if (!doc.Root!.Elements(cns + "Default").Any(d => string.Equals((string)d.Attribute("Extension"), x, StringComparison.OrdinalIgnoreCase)))
                            doc.Root.AddFirst(new XElement(cns + "Default", new XAttribute("Extension", x), new XAttribute("ContentType", x == "m4a" ? "audio/mp4" : "video/mp4")));
                    // Removes the Override of each renamed old part, matching PartName without its
                    // leading slash.
                    foreach (var o in doc.Root!.Elements(cns + "Override").ToList())
                    { var part = ((string)o.Attribute("PartName") ?? "").TrimStart('/'); if (novoNome.TryGetValue(part, out _)) o.Remove(); }
                    Escrever(zout, e, doc);
                }
                else Escrever(zout, e, null);
            }
        }
        // Replaces any existing file at the destination.
        File.Move(dst, destino, true);
    }

    /// <summary>
    /// Media entries are stored uncompressed and everything else at Optimal, keeping the original
    /// timestamp. A null doc copies the raw bytes; otherwise the XML is saved as UTF-8 without BOM
    /// and without indentation.
    /// </summary>
    private static void Escrever(ZipArchive zout, ZipArchiveEntry e, XDocument doc)
    {
        bool store = ExtMidia.Contains(Path.GetExtension(e.FullName).ToLowerInvariant()) || e.FullName.StartsWith("ppt/media/", StringComparison.OrdinalIgnoreCase);
        var ne = zout.CreateEntry(e.FullName, store ? CompressionLevel.NoCompression : CompressionLevel.Optimal);
        ne.LastWriteTime = e.LastWriteTime;
        using var s = ne.Open();
        if (doc == null) { using var r = e.Open(); r.CopyTo(s); }
        else using (var w = XmlWriter.Create(s, new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = false })) doc.Save(w);
    }

    // ---------------- motores ----------------

    private static async Task TranscodeWindows(string origem, string saida, bool soAudio, Sonda so, Action<double> prog)
    {
        // Works on WinRT storage files; the output replaces any existing file of the same name.
        var sfIn = await Windows.Storage.StorageFile.GetFileFromPathAsync(origem);
        var sfOut = await (await Windows.Storage.StorageFolder.GetFolderFromPathAsync(Path.GetDirectoryName(saida))).CreateFileAsync(Path.GetFileName(saida), Windows.Storage.CreationCollisionOption.ReplaceExisting);

        Windows.Media.MediaProperties.MediaEncodingProfile src = null;
        // Reading the source profile is best effort; on failure src stays null and the probe's
        // data is used.
        try { src = await Windows.Media.MediaProperties.MediaEncodingProfile.CreateFromFileAsync(sfIn); } catch { }
        bool temAudio = so.Faixas.Any(f => f.Tipo == "audio") || src?.Audio != null;
        Windows.Media.MediaProperties.MediaEncodingProfile prof;
        if (soAudio) prof = Windows.Media.MediaProperties.MediaEncodingProfile.CreateM4a(Windows.Media.MediaProperties.AudioEncodingQuality.High);
        else
        {
            // Starts from the 1080p MP4 preset; size, frame rate and bitrate are then overridden
            // from the source.
            prof = Windows.Media.MediaProperties.MediaEncodingProfile.CreateMp4(Windows.Media.MediaProperties.VideoEncodingQuality.HD1080p);
            var vid = so.Faixas.FirstOrDefault(f => f.Tipo == "video");
            // a cópia sai na resolução da origem; sem ela, a da sonda; sem nenhuma, 1920x1080
            uint w = src?.Video?.Width ?? 0, h = src?.Video?.Height ?? 0;
            if (w == 0 || h == 0) { w = (uint)(vid != null ? vid.W : 1920); h = (uint)(vid != null ? vid.H : 1080); }
            if (w == 0 || h == 0) { w = 1920; h = 1080; }
            w &= ~1u; h &= ~1u; // H.264 pede dimensões pares
            // A frame rate that is zero or outside 1 to 240 fps falls back to 30/1.
            uint fn = src?.Video?.FrameRate.Numerator ?? 0, fd = src?.Video?.FrameRate.Denominator ?? 0;
            if (fn == 0 || fd == 0 || (double)fn / fd > 240 || (double)fn / fd < 1) { fn = 30; fd = 1; }
            prof.Video.Width = w; prof.Video.Height = h; prof.Video.FrameRate.Numerator = fn; prof.Video.FrameRate.Denominator = fd;
            // 0.15 bits per pixel per frame, clamped to 4–80 Mbit/s: 1920×1080×30×0.15 ≈ 9.3
            // Mbit/s, while 1280×720×25×0.15 ≈ 3.5 Mbit/s is raised to 4 Mbit/s.
            prof.Video.PixelAspectRatio.Numerator = 1; prof.Video.PixelAspectRatio.Denominator = 1; prof.Video.Bitrate = (uint)Math.Clamp(w * h * (fn / (double)fd) * 0.15, 4e6, 80e6);
            if (!temAudio) prof.Audio = null;
        }
        // Every audio output is 48 kHz, stereo, 192 kbit/s, 16-bit.
        if (prof.Audio != null) { prof.Audio.SampleRate = 48000; prof.Audio.ChannelCount = 2; prof.Audio.Bitrate = 192000; prof.Audio.BitsPerSample = 16; }

        var enc = new Windows.Media.Transcoding.MediaTranscoder { HardwareAccelerationEnabled = true };
        var prep = await enc.PrepareFileTranscodeAsync(sfIn, sfOut, prof);
        // When the transcode can't run, the empty output is deleted and the reason goes into the
        // exception, which GerarCopia records as the failure.
        if (!prep.CanTranscode) { try { await sfOut.DeleteAsync(); } catch { } throw new Exception("Windows: " + prep.FailureReason); }
        var op = prep.TranscodeAsync();
        // Forwards the transcoder's 0–100 progress to the job snapshot.
        op.Progress = (_, p) => prog(p);
        await op;
    }

    /// <summary>
    /// Tries libx264 first, then the h264_mf encoder; audio-only jobs get a single attempt.
    /// </summary>
    private static void TranscodeFfmpeg(string origem, string saida, bool soAudio, double dur, Action<double> prog)
    {
        string ff = Ffmpeg() ?? throw new Exception("ffmpeg");
        foreach (var venc in new[] { "libx264 -preset medium -crf 18 -profile:v high", "h264_mf -b:v 12M" })
        {
            // Audio takes only the first audio stream. Video takes the first video stream plus the
            // first audio stream if present ("?"), forces yuv420p and even dimensions, and moves
            // the index to the front with faststart.
            string args = soAudio
                ? $"-hide_banner -nostdin -y -i \"{origem}\" -map 0:a:0 -vn -c:a aac -b:a 192k -ar 48000 -ac 2 -movflags +faststart \"{saida}\""
                : $"-hide_banner -nostdin -y -i \"{origem}\" -map 0:v:0 -map 0:a:0? -c:v {venc} -pix_fmt yuv420p -vf \"scale=trunc(iw/2)*2:trunc(ih/2)*2\" -c:a aac -b:a 192k -ar 48000 -ac 2 -movflags +faststart \"{saida}\"";
            var psi = new ProcessStartInfo(ff, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true };
            // stdout is drained and ignored; stderr is kept up to about 8000 characters and parsed
            // for progress.
            using var p = Process.Start(psi)!; var err = new StringBuilder();
            p.OutputDataReceived += (_, _) => { };
            p.ErrorDataReceived += (_, e) =>
            {
                if (e.Data == null) return;
                if (err.Length < 8000) err.AppendLine(e.Data);
                // Reads up to 11 characters after "time=": "time=00:01:30.50" is 90.5 s, which for
                // a 180 s source reports 50%; the value is capped at 99 until the process ends.
                int i = e.Data.IndexOf("time=", StringComparison.Ordinal);
                if (i >= 0 && dur > 0 && TimeSpan.TryParse(e.Data.Substring(i + 5, Math.Min(11, e.Data.Length - i - 5)), CultureInfo.InvariantCulture, out var t))
                    prog(Math.Min(99, t.TotalSeconds / dur * 100));
            };
            p.BeginErrorReadLine(); p.BeginOutputReadLine(); p.WaitForExit();
            // Success needs exit code 0 and a non-empty output file.
            if (p.ExitCode == 0 && File.Exists(saida) && new FileInfo(saida).Length > 0) return;
            // Logs at most the last 600 characters of stderr for the failed encoder.
            MainForm.Log($"ffmpeg ({venc}): {err.ToString()[^Math.Min(600, err.Length)..]}");
            if (soAudio) break; // áudio não tem segundo codificador de vídeo para tentar
        }
        throw new Exception("ffmpeg falhou");
    }

    // ---------------- áudio e PC ----------------

    private static object AudioStatus()
    {
        // Takes PowerPoint's audio sessions from MidiasMF and the chosen output device from
        // Audio.List; if the device list fails, cur stays "".
        var pp = JsonSerializer.SerializeToElement(MidiasMF.AudioPowerPoint());
        string cur = "";
        try { var l = JsonSerializer.SerializeToElement(Audio.List()); if (l.TryGetProperty("current", out var c)) cur = c.GetString() ?? ""; } catch { }
        // a sessão que vale é a ativa com o maior pico
        string placa = "", id = ""; double pico = 0; bool ativa = false, padrao = false;
        // Takes only the first session after sorting; with no sessions the defaults stay empty and
        // false.
        if (pp.TryGetProperty("sessoes", out var ses))
            foreach (var s in ses.EnumerateArray().OrderByDescending(x => x.GetProperty("ativa").GetBoolean()).ThenByDescending(x => x.GetProperty("pico").GetDouble()))
            { placa = s.GetProperty("placa").GetString(); id = s.GetProperty("id").GetString(); pico = s.GetProperty("pico").GetDouble(); ativa = s.GetProperty("ativa").GetBoolean(); padrao = s.GetProperty("padrao").GetBoolean(); break; }
        // With no device chosen, the session counts as on the chosen device when it plays on the
        // default one; otherwise its id must match.
        bool usa = cur == "" ? padrao : id == cur;
        // "tocando" needs an active session with peak above 0.0005.
        return new
        {
            ok = true,
            powerpoint = pp.TryGetProperty("powerpoint", out var powerpoint) && powerpoint.GetBoolean(),
            tocando = ativa && pico > 0.0005, ativa,
            placa, pico,
            escolhida = cur,
            naEscolhida = usa,
            sessoes = ses
        };
    }

    /// <summary>Decodificadores deste PC para os codecs comuns e, para os que faltam, os ids da Loja.</summary>
    private static object Pc()
    {
        // Fixed list of common codecs to check against this PC's decoders; prores is the only
        // entry given a fourcc.
        var tipos = new (string t, string s)[] {
            ("video","h264"),("video","hevc"),("video","av1"),("video","vp9"),("video","vp8"),("video","mpeg2"),("video","mpeg1"),("video","mpeg4"),
            ("video","wmv3"),("video","vc1"),("video","mjpeg"),("video","dv"),("video","prores"),
            ("audio","aac"),("audio","mp3"),("audio","mp2"),("audio","ac3"),("audio","eac3"),("audio","opus"),("audio","vorbis"),("audio","flac"),
            ("audio","alac"),("audio","wma"),("audio","wmapro"),("audio","dts") };
        return new
        {
            ok = true, ffmpeg = Ffmpeg() ?? "",
            codecs = tipos.Select(x =>
            {
                var f = new Faixa { Tipo = x.t, Codec = x.s }; f.Fourcc = x.s == "prores" ? "apch" : "";
                // The first subtype with a decoder wins; a codec with no known subtypes gets no
                // decoder, and its Store ids are listed.
                string dll = null; foreach (var g in MidiasMF.Subtypes(f) ?? Array.Empty<Guid>()) { dll = MidiasMF.Decoder(x.t == "video", g); if (dll != null) break; }
                return new { tipo = x.t, codec = x.s, decodifica = dll != null, decodificador = dll ?? "", lojas = dll == null ? LojaDo(x.s) : Array.Empty<string>() };
            }).ToArray()
        };
    }
}
