/*
 * Stores effect files uploaded as base64 chunks under a per-user effects folder. It also installs
 * Resolume Wire patches embedded in the assembly into the Documents patch folder, and opens an
 * effects folder in Explorer. Save and Open share Clean and Safe to turn a client-supplied folder
 * name into one path segment under Root. Save must get part 0 first and later parts in order,
 * since each one is appended as it arrives. The final call carries last true, or omits it, to move
 * the .part file into place. InstallWire rewrites a patch only when its bytes differ from the file
 * on disk.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;

// Efeitos salvos (painel-evento): pasta local com subpastas
// (%USERPROFILE%/DorveFen/Efeitos/<pasta>/<arquivo>) — abre/edita direto, sem import.
namespace DorveFen;

public static class FxFiles
{
    static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        "DorveFen", "Efeitos");
    /// <summary>
    /// One path segment of 1–100 letters, digits, spaces and _ - . ( ) with no slashes, so a
    /// validated name cannot leave its folder.
    /// </summary>
    static readonly Regex Safe = new(@"^[\p{L}\p{N} _\-\.\(\)]{1,100}$");
    /// <summary>
    /// Replaces every other character with '-' and trims spaces and dots at both ends, e.g.
    /// "clip/final?.mp4" becomes "clip-final-.mp4"; null becomes empty.
    /// </summary>
    static string Clean(string s) => Regex.Replace(s ?? "", @"[^\p{L}\p{N} _\-\.\(\)]", "-").Trim(' ', '.');

    const long MaxBytes = 2_147_483_648L; // 2GB hard-limit

    public static object Save(JsonElement b)
    {
        try
        {
            var dir = Clean(b.TryGetProperty("dir", out var de) ? de.GetString() ?? "" : "");
            var name = Clean(b.TryGetProperty("name", out var ne) ? ne.GetString() ?? "" : "");
            // An empty folder name after cleaning falls back to Geral; an empty file name still
            // fails Safe below.
            if (dir.Length == 0) dir = "Geral";
            if (!Safe.IsMatch(dir) || !Safe.IsMatch(name) || dir.Contains("..") || name.Contains(".."))
                return new { ok = false, erro = "nome" };
            var ext = Path.GetExtension(name).ToLowerInvariant();
            if (ext != ".mp4" && ext != ".png" && ext != ".mov") return new { ok = false, erro = "tipo" };
            var folder = Path.Combine(Root, dir);
            Directory.CreateDirectory(folder);
            var full = Path.GetFullPath(Path.Combine(folder, name));
            // Containment check on the resolved path; the appended separator stops a sibling
            // folder that merely shares Root's prefix from passing.
            if (!full.StartsWith(Path.GetFullPath(Root) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return new { ok = false, erro = "nome" };
            var part = b.TryGetProperty("part", out var pe) ? pe.GetInt32() : 0;
            // A missing last flag means the upload is a single chunk.
            var last = !b.TryGetProperty("last", out var le) || le.GetBoolean();
            var bytes = Convert.FromBase64String(b.GetProperty("b64").GetString() ?? "");
            var tmp = full + ".part";
            // Part 0 truncates any leftover .part from an earlier upload; every other part number
            // appends to it.
            using (var fs = new FileStream(tmp, part == 0 ? FileMode.Create : FileMode.Append, FileAccess.Write))
            {
                // Checked before writing, so a chunk that would pass 2 GB is not written and the
                // .part file keeps only the earlier chunks.
                if (fs.Length + bytes.Length > MaxBytes) return new { ok = false, erro = "grande" };
                fs.Write(bytes, 0, bytes.Length);
            }
            // Intermediate chunks echo the part number back and leave the data in the .part file.
            if (!last) return new { ok = true, part };
            try { File.Move(tmp, full, overwrite: true); }
            catch (Exception ex) when ((ex is IOException || ex is UnauthorizedAccessException) && File.Exists(full))
            {   // arquivo em uso — salva com o nome do momento
                // e.g. efeito.mp4 saved at 14:03:05 becomes efeito-140305.mp4 in the same folder.
                var cand = Path.Combine(folder, Path.GetFileNameWithoutExtension(name) + "-" + DateTime.Now.ToString("HHmmss") + ext);
                File.Move(tmp, cand, overwrite: true);
                full = cand;
            }
            return new { ok = true, path = full };
        }
        catch (Exception e) { return new { ok = false, erro = e.Message }; }
    }

    // Patches do Wire que o painel instala a partir dos recursos empacotados.
    // Só escreve se o conteúdo mudou.
    static readonly (string Resource, string File)[] WirePatches = {
        ("DorveFenFX.wired", "DorveFen FX.wired"),
        ("DorveFenEvento.wired", "DorveFen Evento.wired"),
        ("DorveFenRecortes.wired", "DorveFen Recortes.wired"),
        ("DorveFenFlow.wired", "DorveFen Flow.wired"),
        ("DorveFenQR.wired", "DorveFen QR.wired"),
        ("DorveFenContagem.wired", "DorveFen Contagem.wired"),
    };
    // Patches OPCIONAIS: se faltarem no pacote, o resto segue normal.
    static readonly string[] Optional = { "DorveFenRecortes.wired", "DorveFenFlow.wired", "DorveFenQR.wired", "DorveFenContagem.wired" };

    public static object InstallWire()
    {
        var res = WirePatches.Select(p => InstallWire(p.Resource, p.File)).ToArray();
        // Patch order matters: the first entry supplies the top-level path and updated fields.
        var core = res[0]; // DorveFenFX.wired é o principal
        // ok tolerates failures only from a missing optional resource; erro lists every non-ok
        // message, while em_uso counts as ok and is not listed.
        return new
        {
            ok = res.All(r => r.Ok || Opt(r)),
            path = core.Path, updated = core.Changed,
            erro = string.Join("; ", res.Where(r => !r.Ok).Select(r => r.Err)),
            patches = res.Select(r => new { ok = r.Ok, path = r.Path, updated = r.Changed, erro = r.Err }).ToArray()
        };
    }

    /// <summary>
    /// Matches the exact sem_patch error that the per-patch InstallWire returns when the embedded
    /// resource is absent.
    /// </summary>
    internal static bool Opt((bool Ok, string Path, bool Changed, string Err) r) =>
        !r.Ok && Optional.Any(o => r.Err == "sem_patch:" + o);

    public static (bool Ok, string Path, bool Changed, string Err) InstallWire(string resource, string fileName)
    {
        try
        {
            using var res = typeof(FxFiles).Assembly.GetManifestResourceStream(resource);
            if (res == null) return (false, "", false, "sem_patch:" + resource);
            using var mem = new MemoryStream();
            res.CopyTo(mem);
            var bytes = mem.ToArray();
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Resolume Wire", "Patches");
            Directory.CreateDirectory(dir);
            var file = Path.Combine(dir, fileName);
            // Byte-for-byte comparison, so an identical file is not rewritten and Changed stays
            // false.
            var changed = !File.Exists(file) || !bytes.AsSpan().SequenceEqual(File.ReadAllBytes(file));
            if (changed)
            {
                // Writes to .part first and then replaces the target with one move, so the old
                // patch is not left half-written.
                try { File.WriteAllBytes(file + ".part", bytes); File.Move(file + ".part", file, overwrite: true); }
                catch (Exception ex) when ((ex is IOException || ex is UnauthorizedAccessException) && File.Exists(file))
                {   // patch em uso — segue com o existente
                    try { File.Delete(file + ".part"); } catch { }
                    return (true, file, false, "em_uso");
                }
            }
            return (true, file, changed, "");
        }
        catch (Exception e) { return (false, "", false, e.Message); }
    }

    public static object Open(JsonElement b)
    {
        var dir = Clean(b.TryGetProperty("dir", out var de) ? de.GetString() ?? "" : "");
        // An empty or unsafe folder name opens Root itself.
        var path = Path.Combine(Root, dir.Length > 0 && Safe.IsMatch(dir) ? dir : "");
        Directory.CreateDirectory(path);
        // The quotes keep a path with spaces as a single Explorer argument.
        Process.Start(new ProcessStartInfo("explorer.exe", "\"" + path + "\"") { UseShellExecute = true });
        return new { ok = true, path };
    }
}
