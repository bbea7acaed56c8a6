/*
 * Opens a PowerPoint package as a zip and builds a case-insensitive font inventory. Fonts come
 * from regex matches over slide, layout and master XML, plus the major and minor Latin fonts of
 * the first theme. Each font gets the slide numbers that use it and a state of equivalente,
 * instalada or faltando. The installed-font names come from the Windows Fonts registry keys, read
 * once and cached. Trocar copies the file to a temporary name, rewrites matching typeface
 * attributes inside that copy, then moves it to the first free numbered name. Rota maps two JSON
 * routes onto Analisar and Trocar when RecursosTeste.Ligado is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace DorveFen.Apresentacao;

/// <summary>
/// Lista as fontes que um PPTX usa (tema, slides, layouts e masters) e diz quais faltam nesta máquina;
/// grava uma cópia do arquivo com as fontes escolhidas trocadas por uma das <see cref="Opcoes"/>.
/// A cópia fica ao lado da original com outro nome; a original não é alterada.
/// </summary>
public static class Fontes
{
    // Não contam como faltando.
    public static readonly string[] Equivalentes = { "Calibri", "Cambria", "Arial", "Times New Roman",
        "Courier New", "Carlito", "Caladea", "Liberation Sans", "Liberation Serif", "Liberation Mono" };

    /// <summary>
    /// Only these can be the replacement in Trocar; any other target returns erro "fonte".
    /// </summary>
    public static readonly string[] Opcoes = { "Calibri", "Arial", "Cambria", "Times New Roman", "Courier New" };

    /// <summary>Aonde vai a cópia quando a pasta do arquivo não aceita escrita.</summary>
    public static string PastaCopias = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorveFen", "pptx-fontes");

    /// <summary>
    /// Replaceable check; Inventario calls it for every name not in Equivalentes.
    /// </summary>
    public static Func<string, bool> Instalada = InstaladaNoWindows;

    /// <summary>Chamado depois das trocas, com a cópia ainda aberta.</summary>
    internal static Action GanchoMeio;

    /// <summary>
    /// Captures only the typeface of a:latin and a:sym tags, so fonts in other tags are not
    /// counted. The captured value is still XML-escaped.
    /// </summary>
    private static readonly Regex RxTipo = new("<a:(?:latin|sym)\\s[^>]*?typeface=\"([^\"]*)\"", RegexOptions.Compiled);
    /// <summary>
    /// Group 1 is the slide number, e.g. ppt/slides/slide12.xml gives 12; slide parts in subfolders
    /// or with other names don't match.
    /// </summary>
    private static readonly Regex RxSlide = new("^ppt/slides/slide(\\d+)\\.xml$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Tema marks the first theme's major or minor Latin font. Slides holds numbers from slide
    /// parts only, so a font seen only in layouts or masters has an empty set.
    /// </summary>
    public sealed class Uso { public string Nome; public bool Tema; public SortedSet<int> Slides = new(); public string Estado; }

    // "+..." e "_..." são referências às fontes do tema, não nomes de fonte.
    private static bool Valida(string nome) => nome.Length > 0 && nome[0] != '+' && nome[0] != '_';

    private static string Ler(ZipArchiveEntry e)
    {
        // 64L << 20 is 64 MiB. A larger entry reads as empty: Inventario finds no fonts in it, a
        // theme fails to parse and is skipped, and Trocar leaves the entry unchanged.
        if (e.Length > 64L << 20) return "";      // limite de tamanho por entrada
        using var sr = new StreamReader(e.Open(), Encoding.UTF8);
        return sr.ReadToEnd();
    }

    /// <summary>Quais fontes o PPTX usa e onde; as que faltam vêm primeiro.</summary>
    public static List<Uso> Inventario(string pptx)
    {
        // Case-insensitive keys merge "arial" and "Arial" into one Uso named with whichever
        // spelling came first.
        var usos = new Dictionary<string, Uso>(StringComparer.OrdinalIgnoreCase);
        Uso Obter(string n) => usos.TryGetValue(n, out var u) ? u : usos[n] = new Uso { Nome = n };
        using (var zip = ZipFile.OpenRead(pptx))
        {
            bool temaFeito = false;
            // The sorting decides which theme counts, in case-insensitive ordinal order, so
            // theme10.xml comes before theme2.xml.
            foreach (var e in zip.Entries.OrderBy(e => e.FullName, StringComparer.OrdinalIgnoreCase))
            {
                var nome = e.FullName.Replace('\\', '/');
                if (!nome.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                    continue;
                if (nome.StartsWith("ppt/theme/theme", StringComparison.OrdinalIgnoreCase))
                {
                    // só o primeiro tema conta
                    if (temaFeito) continue;
                    // Set before parsing, so a theme that fails to parse still blocks every later
                    // theme.
                    temaFeito = true;
                    try
                    {
                        var doc = System.Xml.Linq.XDocument.Parse(Ler(e));
                        var ns = (System.Xml.Linq.XNamespace)"http://schemas.openxmlformats.org/drawingml/2006/main";
                        foreach (var grupo in new[] { "majorFont", "minorFont" })
                        {
                            // Takes the first latin typeface under each group; a missing attribute
                            // gives null and is skipped.
                            var face = doc.Descendants(ns + grupo).Elements(ns + "latin")
                                .Select(l => (string)l.Attribute("typeface")).FirstOrDefault();
                            if (face != null && Valida(face)) Obter(face).Tema = true;
                        }
                    }
                    catch (XmlException) { }
                    continue;
                }
                var m = RxSlide.Match(nome);
                bool conta = m.Success
                    || nome.StartsWith("ppt/slideLayouts/", StringComparison.OrdinalIgnoreCase)
                    || nome.StartsWith("ppt/slideMasters/", StringComparison.OrdinalIgnoreCase);
                if (!conta || nome.Contains("/_rels/")) continue;
                foreach (Match t in RxTipo.Matches(Ler(e)))
                {
                    // Example: "A&amp;B" becomes "A&B".
                    var face = WebUtility.HtmlDecode(t.Groups[1].Value);
                    if (!Valida(face)) continue;
                    var u = Obter(face);
                    // Layout and master matches register the font without adding a slide number.
                    if (m.Success) u.Slides.Add(int.Parse(m.Groups[1].Value));
                }
            }
        }
        // Equivalentes wins over the registry check, so a listed name is never "faltando" even if
        // it isn't installed.
        foreach (var u in usos.Values)
            u.Estado = Equivalentes.Contains(u.Nome, StringComparer.OrdinalIgnoreCase) ? "equivalente"
                     : Instalada(u.Nome) ? "instalada" : "faltando";
        // Missing fonts first, then each group by name, case-insensitively.
        return usos.Values.OrderBy(u => u.Estado == "faltando" ? 0 : 1).ThenBy(u => u.Nome, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Filled on first use and never refreshed, so fonts installed later while the process runs
    /// aren't seen.
    /// </summary>
    private static HashSet<string> _inst;

    private static HashSet<string> LerInstaladas()
    {
        var m = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // sufixos de estilo tirados do fim do nome para registrar também a família
        string[] ESTILOS = { "Bold", "Italic", "Oblique", "Regular", "Semibold" };
        // Machine-wide and per-user font lists are merged into one set.
        foreach (var raiz in new Microsoft.Win32.RegistryKey[] { Microsoft.Win32.Registry.LocalMachine, Microsoft.Win32.Registry.CurrentUser })
        {
            try
            {
                using var k = raiz.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts");
                if (k == null) continue;
                // " & " separa várias famílias guardadas na mesma entrada
                foreach (var chave in k.GetValueNames())
                    foreach (var parte in chave.Split(" & "))
                    {
                        // Example: "Segoe UI Bold (TrueType)" is added as "Segoe UI Bold", then
                        // trailing style words are dropped, adding "Segoe UI"; "Arial Bold Italic"
                        // also yields "Arial".
                        var p = Regex.Replace(parte, @"\s*\((TrueType|OpenType|All res)\)\s*$", "").Trim();
                        m.Add(p);
                        var ws = p.Split(' ').ToList();
                        // At least one word always remains, so a name that is just "Bold" stays
                        // "Bold".
                        while (ws.Count > 1 && ESTILOS.Contains(ws[ws.Count - 1], StringComparer.OrdinalIgnoreCase))
                            ws.RemoveAt(ws.Count - 1);
                        m.Add(string.Join(" ", ws));
                    }
            }
            catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException) { }
        }
        return m;
    }

    static bool InstaladaNoWindows(string nome)
    {
        try
        {
            _inst ??= LerInstaladas();
            // An empty set, meaning nothing could be read, makes every font count as installed.
            return _inst.Count == 0 || _inst.Contains(nome);
        }
        catch { return true; }   // sem registro para ler: não acusa falta
    }

    private static string CaminhoPptx(string p, out string erro)
    {
        erro = null;
        // Error codes: "arquivo" for a blank or missing path, "tipo" for an unsupported extension.
        if (string.IsNullOrWhiteSpace(p) || !File.Exists(p)) { erro = "arquivo"; return null; }
        var ext = Path.GetExtension(p).ToLowerInvariant();
        // The extension is compared after ToLowerInvariant, so ".PPTX" passes.
        if (ext is not (".pptx" or ".ppsx" or ".pptm" or ".ppsm")) { erro = "tipo"; return null; }
        return p;
    }

    public static object Analisar(string path)
    {
        if (CaminhoPptx(path, out var erro) == null) return new { ok = false, erro };
        try
        {
            // Errors outside the caught types propagate to the caller, which in Rota turns them
            // into erro "falha".
            var usos = Inventario(path);
            return new
            {
                ok = true,
                path,
                fontes = usos.Select(u => new { nome = u.Nome, tema = u.Tema, slides = u.Slides.ToArray(), estado = u.Estado }).ToArray(),
                faltando = usos.Where(u => u.Estado == "faltando").Select(u => u.Nome).ToArray(),
                opcoes = Opcoes
            };
        }
        catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            return new { ok = false, erro = "leitura", detalhe = e.Message };
        }
    }

    /// <summary>Grava ao lado do original (ou em <see cref="PastaCopias"/>) uma cópia com as fontes de
    ///     <paramref name="de"/> trocadas por <paramref name="para"/>.</summary>
    public static object Trocar(string path, string para, IReadOnlyList<string> de, string pastaCopia = null)
    {
        if (CaminhoPptx(path, out var erro) == null) return new { ok = false, erro };
        // Checks run in this order, so a bad path reports "arquivo" or "tipo" even when para or de
        // is also invalid.
        if (!Opcoes.Contains(para, StringComparer.OrdinalIgnoreCase)) return new { ok = false, erro = "fonte" };
        if (de == null || de.Count == 0) return new { ok = false, erro = "nada" };
        // Example: "deck.pptx" becomes "deck (fonte trocada DorveFen).pptx", then "deck (fonte
        // trocada DorveFen) (2).pptx" and so on.
        var nome = Path.GetFileNameWithoutExtension(path) + " (fonte trocada DorveFen)";
        var ext = Path.GetExtension(path);
        // A non-null pastaCopia replaces the original's folder as the first place tried.
        var dir = pastaCopia ?? Path.GetDirectoryName(path);
        var tmp = Path.Combine(dir, nome + ext + ".tmp");
        // overwrite true replaces a leftover .tmp of the same name.
        try { File.Copy(path, tmp, true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // pasta sem permissão de escrita: a cópia vai para PastaCopias
            dir = PastaCopias;
            // The fallback keeps the same base name, so the final file is also placed in
            // PastaCopias.
            try { Directory.CreateDirectory(dir); tmp = Path.Combine(dir, nome + ext + ".tmp"); File.Copy(path, tmp, true); }
            catch (Exception e2) when (e2 is IOException or UnauthorizedAccessException) { return new { ok = false, erro = "copia", detalhe = e2.Message }; }
        }
        int pecas = 0;
        try
        {
            // Update mode edits the temporary copy in place; the original file is never opened for
            // writing.
            using (var zip = ZipFile.Open(tmp, ZipArchiveMode.Update))
            {
                // ToList takes a snapshot, because entries are deleted and created inside the
                // loop.
                foreach (var e in zip.Entries.ToList())
                {
                    var n = e.FullName.Replace('\\', '/');
                    if (!n.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)) continue;
                    if (n.Contains("/_rels/")) continue;
                    if (!n.StartsWith("ppt/", StringComparison.OrdinalIgnoreCase)) continue;
                    if (n.StartsWith("ppt/media/", StringComparison.OrdinalIgnoreCase)) continue;              // imagem, não é texto
                    if (n.StartsWith("ppt/embeddings/", StringComparison.OrdinalIgnoreCase)) continue;
                    var txt = Ler(e); var novo = txt;
                    foreach (var f in de)
                    {
                        // The name is escaped the way it appears in raw XML, e.g. "A&B" is
                        // searched for as "A&amp;B". Only exact, quoted typeface values change.
                        var antigo = "typeface=\"" + SecurityElement.Escape(f) + "\"";
                        // para goes in unescaped; none of the Opcoes names contain characters that
                        // XML needs escaped.
                        if (novo.Contains(antigo, StringComparison.Ordinal))
                            novo = novo.Replace(antigo, "typeface=\"" + para + "\"", StringComparison.Ordinal);
                    }
                    // Entries with nothing replaced keep their original content.
                    if (novo == txt) continue;
                    pecas++;
                    // Replacing means deleting the entry and creating a new one under the same
                    // full name, written as UTF-8 without a BOM.
                    var entrada = e.FullName; e.Delete();
                    using (var w = new StreamWriter(zip.CreateEntry(entrada, CompressionLevel.Optimal).Open(), new UTF8Encoding(false)))
                        w.Write(novo);
                }
                // Runs before disposal writes the archive to tmp. Exceptions of the caught types
                // thrown here end in the catch below, which deletes tmp.
                GanchoMeio?.Invoke();
            }
            // d = 1 tries the plain name and d = 2 adds " (2)", up to 9999. If the move fails
            // because final appeared in the meantime, the next number is tried; any other
            // IOException goes to the catch.
            for (int d = 1; d < 10000; d++)
            {
                var final = Path.Combine(dir, nome + (d == 1 ? "" : " (" + d + ")") + ext);
                if (!File.Exists(final)) { try { File.Move(tmp, final); return new { ok = true, path = final, trocadas = pecas }; } catch (IOException) when (File.Exists(final)) { } }
            }
            // Reached only when every numbered name is taken; the catch then deletes tmp and
            // returns erro "copia".
            throw new IOException("sem nome livre");
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Best effort: a delete failure is ignored so the original error is still reported.
            try { File.Delete(tmp); } catch { }
            return new { ok = false, erro = "copia", detalhe = ex.Message };
        }
    }

    /// <summary>Rotas JSON de análise e troca de fontes; só com os recursos de teste ligados.</summary>
    public static object Rota(string method, string route, JsonElement data)
    {
        // Gives "" when data isn't an object or the key is missing or not a string, so a missing
        // path ends as erro "arquivo".
        static string S(JsonElement d, string k) => d.ValueKind == JsonValueKind.Object && d.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? "" : "";
        // Checked before any field of data is read.
        if (!RecursosTeste.Ligado) return RecursosTeste.Recusa();
        try
        {
            switch (route)
            {
                case "apres/fontes": return Analisar(S(data, "path"));
                case "apres/fontes/trocar":
                    var de = new List<string>();
                    // Items in "de" that aren't strings are ignored; a missing or non-array "de"
                    // leaves the list empty, and Trocar returns "nada".
                    if (data.ValueKind == JsonValueKind.Object && data.TryGetProperty("de", out var lista) && lista.ValueKind == JsonValueKind.Array)
                        foreach (var f in lista.EnumerateArray()) if (f.ValueKind == JsonValueKind.String) de.Add(f.GetString() ?? "");
                    return Trocar(S(data, "path"), S(data, "para"), de);
                default: return new { ok = false, erro = "rota" };
            }
        }
        catch (Exception e) { return new { ok = false, erro = "falha", detalhe = e.Message }; }
    }
}
