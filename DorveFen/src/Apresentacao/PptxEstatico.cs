/*
 * Decides how a PPTX is shown and, on the static route, converts it to PDF with a bundled
 * LibreOffice. Detectar scans the zip's media folder and slide XML for video, audio, animation and
 * transition markers without extracting anything. Pref, PowerPointInstalado and
 * RecursosTeste.Ligado combine in UsarEstatico to choose the static route. BaixarAgora fetches the
 * converter into Pasta, and Estado reports whether its binaries are present. Converter requires
 * Estado "ok", runs soffice headless under one lock and caches the PDF per file version in the
 * temp folder.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DorveFen.Apresentacao;

public static class PptxEstatico
{
    // Conversor: LibreOffice 26.8.1 x64
    public const string Url = "https://downloads.example/motores/conversor-pptx-libreoffice-26.8.1-x64.zip";
    public const string ShaZip = "e5827aed2ab47e85aae7fc64b70c1fcdff7974d194a1ce6da52844016c30390a";
    public const string FonteTdf = "https://download.documentfoundation.org/libreoffice/src/26.8.1/"; // apontada na rota, não baixamos

    /// <summary>
    /// Dados is a settable field, and Pasta, Soffice and PrefPath are recomputed from it on every
    /// read, so assigning Dados moves all three.
    /// </summary>
    public static string Dados = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorveFen");
    public static string Pasta => Path.Combine(Dados, "conversor-pptx");  // soffice.com e o resto do LibreOffice
    public static string Soffice => Path.Combine(Pasta, "LibreOffice", "program", "soffice.com");
    private static string PrefPath => Path.Combine(Dados, "pptx-pref.txt");

    // detecta vídeo, áudio, animação e transição no PPTX, lendo o pacote sem extrair o conjunto
    public static Midia Detectar(string pptx)
    {
        var m = new Midia();
        try
        {
            using var zip = ZipFile.OpenRead(pptx);
            foreach (var e in zip.Entries)
            {
                // Backslashes are normalized so entries stored with Windows separators still match
                // the "ppt/media/" and "ppt/slides/" prefixes.
                var nome = e.FullName.Replace('\\', '/');
                var ext = Path.GetExtension(nome).ToLowerInvariant();
                if (nome.StartsWith("ppt/media/", StringComparison.OrdinalIgnoreCase))
                {
                    if (ExtVideo.Contains(ext)) m.video = true;
                    if (ExtAudio.Contains(ext)) m.audio = true;
                }
                // animação e transição ficam no XML dos slides: lemos os slides sem extrair o conjunto
                if (nome.StartsWith("ppt/slides/", StringComparison.OrdinalIgnoreCase) && e.Length < 64L << 20)
                {
                    // Only slide entries whose uncompressed Length is under 64L << 20 (67,108,864
                    // bytes) reach this point and are read whole into memory.
                    string xml;
                    using (var r = new StreamReader(e.Open(), Encoding.UTF8)) xml = r.ReadToEnd();
                    // Relationship files under a slides _rels folder only link media, so they are
                    // checked for video or audio relationship types and then skip the animation
                    // and transition tests.
                    if (nome.Contains("/_rels/"))
                    {
                        if (xml.Contains("relationships/video", StringComparison.Ordinal)) m.video = true;
                        if (xml.Contains("relationships/audio", StringComparison.Ordinal)) m.audio = true;
                        continue;
                    }
                    if (xml.Contains("<a:videoFile", StringComparison.Ordinal) || xml.Contains("<p:video", StringComparison.Ordinal)) m.video = true;
                    if (xml.Contains("<a:audioFile", StringComparison.Ordinal) || xml.Contains("<a:wavAudioFile", StringComparison.Ordinal) || xml.Contains("<p:audio", StringComparison.Ordinal)) m.audio = true;
                    // animação: <p:anim*>, <p:set> ou um presetClass de entrada/saída/ênfase/trajeto depois de <p:timing>
                    var tempo = xml.IndexOf("<p:timing", StringComparison.Ordinal);
                    // Only the text from the first <p:timing onward is searched, so a <p:set> or
                    // presetClass string earlier in the slide does not mark animation.
                    if (tempo >= 0)
                    {
                        var t = xml[tempo..];
                        if (t.Contains("<p:anim", StringComparison.Ordinal) || t.Contains("<p:set>", StringComparison.Ordinal) ||
                            t.Contains("<p:set ", StringComparison.Ordinal) ||
                            t.Contains("presetClass=\"entr\"", StringComparison.Ordinal) || t.Contains("presetClass=\"exit\"", StringComparison.Ordinal) ||
                            t.Contains("presetClass=\"emph\"", StringComparison.Ordinal) || t.Contains("presetClass=\"path\"", StringComparison.Ordinal))
                            m.animacao = true;
                    }
                    if (xml.Contains("<p:transition", StringComparison.Ordinal))
                    {
                        // transição só conta quando o <p:transition> traz um elemento de efeito dentro,
                        // não apenas os atributos de velocidade
                        var ini = xml.IndexOf("<p:transition", StringComparison.Ordinal);
                        // Only the first <p:transition on a slide is inspected; when no closing
                        // tag follows it, fim is -1 and no transition is counted.
                        var fim = xml.IndexOf("</p:transition>", ini, StringComparison.Ordinal);
                        // For <p:transition spd="fast"><p:fade/></p:transition> the match is
                        // "<p:fade/". With nothing between the tags, no match is found. The
                        // (?!transition) lookahead stops the opening tag itself from matching.
                        if (fim > ini && Regex.IsMatch(xml[ini..fim], @"<(p|p14|p15|p159):(?!transition)[A-Za-z]+[\s/>]")) m.transicao = true;
                    }
                }
            }
        }
        catch { }
        // Any failure opening or reading the package is swallowed, so the flags set so far are
        // returned; if the zip never opened, all of them are false.
        return m;
    }

    public static bool PowerPointInstalado
    {
        get
        {
            // The ProgID lookup runs once and is cached in _ppt; a lookup that throws is cached as
            // false.
            if (_ppt is null) { try { _ppt = Type.GetTypeFromProgID("PowerPoint.Application", false) is not null; } catch { _ppt = false; } }
            return _ppt.Value;
        }
    }
    private static bool? _ppt;

    public static string Pref
    {
        // Anything other than the exact trimmed text "estatico" reads back as "powerpoint",
        // including a missing or unreadable file.
        get { try { return (File.Exists(PrefPath) ? File.ReadAllText(PrefPath).Trim() : "") == "estatico" ? "estatico" : "powerpoint"; } catch { return "powerpoint"; } }
        // Only "estatico" or "powerpoint" is ever written, so the getter's comparison stays valid.
        set { Directory.CreateDirectory(Dados); File.WriteAllText(PrefPath, value == "estatico" ? "estatico" : "powerpoint"); }
    }

    // só com os recursos de teste ligados: estático quando preferido ou quando não há PowerPoint
    public static bool UsarEstatico => RecursosTeste.Ligado && (Pref == "estatico" || !PowerPointInstalado);
    public static string Estado
    {
        get
        {
            var s = Soffice;
            // Both soffice.com and soffice.bin must exist; with either one missing this reports
            // "ausente" and Converter refuses to run.
            return File.Exists(s) && File.Exists(Path.Combine(Pasta, "LibreOffice", "program", "soffice.bin")) ? "ok" : "ausente";
        }
    }
    public static Baixar.Tarefa BaixarAgora()
    {
        // A non-empty LH_CONVERSOR_URL replaces the built-in address, but the same ShaZip hash is
        // still passed along.
        var url = Environment.GetEnvironmentVariable("LH_CONVERSOR_URL");
        if (string.IsNullOrEmpty(url)) url = Url;
        // The callback checks the unpacked folder for soffice.com and then license.txt, returns a
        // message naming the first one missing, and returns null when both exist.
        return Baixar.Iniciar("conversor", url, ShaZip, () => Pasta, dir =>
            !File.Exists(Path.Combine(dir, "LibreOffice", "program", "soffice.com")) ? "o pacote veio sem o soffice" :
            !File.Exists(Path.Combine(dir, "LibreOffice", "license.txt")) ? "o pacote veio sem as licenças" : null);
    }

    // PPTX -> PDF, uma conversão por vez (o LibreOffice carrega pesado)
    public static int PrazoMs = 120_000;   // uma conversão que passe disso é encerrada
    private static readonly object _conv = new();
    public static string Converter(string pptx, Action<string>? log)
    {
        if (Estado != "ok") throw new ErroApresentacao("semConversor", "o conversor de PPTX não está instalado");
        var fi = new FileInfo(pptx);
        // The key is the SHA-1 of the lowercased full path, byte length and last-write ticks, kept
        // to its first 16 hex characters. An unchanged file reuses its PDF; editing the file
        // changes the key and forces a fresh conversion.
        var chave = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes($"{fi.FullName.ToLowerInvariant()}|{fi.Length}|{fi.LastWriteTimeUtc.Ticks}")))[..16];
        var dir = Path.Combine(Path.GetTempPath(), "dorvefen-pptx", chave);
        var pdf = Path.Combine(dir, Path.GetFileNameWithoutExtension(pptx) + ".pdf");
        // The cache check runs before the lock, so a finished PDF is returned without waiting
        // behind a conversion in progress.
        if (File.Exists(pdf) && new FileInfo(pdf).Length > 0) return pdf;
        // _conv allows one soffice run at a time; a second caller blocks here until the first
        // finishes or times out.
        lock (_conv)
        {
            Directory.CreateDirectory(dir);
            // perfil próprio do LibreOffice: sem ele, outra instância aberta trava a conversão
            var perfil = Path.Combine(Pasta, "perfil");
            // The profile folder becomes a file: URI with a trailing separator, the form that
            // -env:UserInstallation takes.
            var uriPerfil = new Uri(perfil + Path.DirectorySeparatorChar).AbsoluteUri;
            var psi = new ProcessStartInfo(Soffice) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = dir };
            // Each argument is added separately, so paths with spaces need no quoting. --outdir
            // targets the cache folder, where soffice writes the input's base name plus .pdf,
            // matching pdf.
            foreach (var a in new[] { "-env:UserInstallation=" + uriPerfil, "--headless", "--invisible", "--norestore", "--nologo", "--nodefault", "--nolockcheck", "--convert-to", "pdf", "--outdir", dir, pptx })
                psi.ArgumentList.Add(a);
            var sw = Stopwatch.StartNew();
            using var p = Process.Start(psi) ?? throw new ErroApresentacao("conversorFalhou", "o conversor não iniciou");
            // Both redirected streams are drained from the start, because an unread pipe that
            // fills can stall soffice until the deadline.
            var saida = p.StandardOutput.ReadToEndAsync();
            var erro = p.StandardError.ReadToEndAsync();
            // prazo: uma conversão que pendure não pode prender as outras —
            // passou, encerra a árvore toda, registra e falha
            if (!p.WaitForExit(PrazoMs))
            {
                // A failed kill, for example from a process that exited just after the wait, is
                // ignored so the timeout error is still thrown.
                try { p.Kill(entireProcessTree: true); } catch { }
                log?.Invoke($"pptx: conversão de {Path.GetFileName(pptx)} passou de {PrazoMs / 1000} s; encerrado (pid {p.Id})");
                throw new ErroApresentacao("conversorTempo", $"a conversão passou de {PrazoMs / 1000} s");
            }
            // Exiting before the deadline is not enough: a missing or empty PDF fails with
            // soffice's stdout and stderr as the message.
            if (!File.Exists(pdf) || new FileInfo(pdf).Length == 0) throw new ErroApresentacao("conversorFalhou", ("conversor: " + saida.Result + " " + erro.Result).Trim());
            log?.Invoke($"pptx: {Path.GetFileName(pptx)} convertido em {sw.ElapsedMilliseconds} ms (estático, conversor baseado no LibreOffice)");
            return pdf;
        }
    }

    /// <summary>
    /// Detectar compares these sets against lowercased extensions of files under ppt/media/.
    /// </summary>
    private static readonly string[] ExtVideo = [".mp4", ".m4v", ".mov", ".wmv", ".avi", ".mpg", ".mpeg", ".mkv", ".webm", ".asf", ".swf"];
    private static readonly string[] ExtAudio = [".mp3", ".wav", ".m4a", ".wma", ".aac", ".mid", ".midi", ".aif", ".aiff", ".ogg", ".flac"];
    /// <summary>
    /// Tem is true when Detectar set any of the four flags.
    /// </summary>
    public sealed class Midia { public bool video, audio, animacao, transicao; public bool Tem => video || audio || animacao || transicao; }

    public static object Rota(string arg)
    {
        // "baixar" starts the download without waiting for it. "pref:estatico" stores "estatico"
        // (arg[5..] drops "pref:"). Any other arg changes nothing and only returns the snapshot.
        if (arg == "baixar") { MainForm.Log("pptx: baixar o conversor"); BaixarAgora(); }
        else if (arg is "pref:estatico" or "pref:powerpoint") { Pref = arg[5..]; MainForm.Log("preferências: PPTX " + Pref); }
        return new
        {
            ok = true, pref = Pref, powerpoint = PowerPointInstalado, estatico = UsarEstatico,
            conversor = Estado, baixando = Baixar.Status("conversor")?.Estado(),
            fonte = FonteTdf,
        };
    }
}
