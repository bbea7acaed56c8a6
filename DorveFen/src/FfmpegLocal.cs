/*
 * Locates ffmpeg.exe once and caches the result, including a failed search, until Esquecer clears
 * the flag. Achar checks the Forcar override first. It then searches in order: PATH entries, the
 * WinGet link folder, FFmpeg package folders under WinGet, and finally a fixed list of install
 * paths. The first hit wins.
 */
using System;
using System.IO;
using System.Linq;

// Ffmpeg.exe instalado globalmente (PATH, winget, scoop, chocolatey ou pastas comuns).
namespace DorveFen
{
    public static class FfmpegLocal
    {
        static string? _ff;
        /// <summary>
        /// Written after _ff, so a reader that sees true also sees the stored path; a stored null
        /// still counts as a finished search.
        /// </summary>
        static volatile bool _ok;
        // "" = desativada (nunca procura), caminho = usa esse, null = auto-detecta.
        public static string? Forcar;

        public static void Esquecer() { _ok = false; } // re-procura (usuário instalou do nada)

        public static string? Achar()
        {
            // Forcar bypasses both the cache and the search.
            if (Forcar != null) return Forcar == "" ? null : Forcar;
            if (_ok) return _ff;
            string? f = null;
            try
            {
                foreach (var p in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';'))
                {
                    // A failure on one PATH entry only skips that entry; quotes around an entry
                    // are stripped, and blank entries, e.g. from a trailing ';', are ignored.
                    try { var c = Path.Combine(p.Trim().Trim('"'), "ffmpeg.exe"); if (p.Trim() != "" && File.Exists(c)) { f = c; break; } }
                    catch { }
                }
                var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                if (f == null) { var c = Path.Combine(local, "Microsoft", "WinGet", "Links", "ffmpeg.exe"); if (File.Exists(c)) f = c; }
                if (f == null)
                {
                    var root = Path.Combine(local, "Microsoft", "WinGet", "Packages");
                    if (Directory.Exists(root))
                        foreach (var d in Directory.GetDirectories(root, "*FFmpeg*"))
                        {
                            f = Directory.GetFiles(d, "ffmpeg.exe", SearchOption.AllDirectories).FirstOrDefault();
                            if (f != null) break;
                        }
                }
                // Checked in array order; the f == null guard keeps the earliest match here and
                // any path found by an earlier step.
                foreach (var c in new[] { @"C:\ffmpeg\bin\ffmpeg.exe", @"C:\Program Files\ffmpeg\bin\ffmpeg.exe",
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "scoop", "shims", "ffmpeg.exe"),
                    @"C:\ProgramData\chocolatey\bin\ffmpeg.exe" })
                    if (f == null && File.Exists(c)) f = c;
            }
            catch { }
            // An exception leaves f as whatever was found so far, and that is what gets cached.
            _ff = f; _ok = true;
            return _ff;
        }
    }
}
