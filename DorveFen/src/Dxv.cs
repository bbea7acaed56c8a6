using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace DorveFen;

/// <summary>
/// Biblioteca DXV: converte vídeo (MP4/MOV/...) pra DXV com o ffmpeg local,
/// direto em disco, sem Alley. O Alley, se estiver instalado, pode ser aberto
/// junto com a pasta dos arquivos. Roda numa fila só, em thread própria.
/// </summary>
public static class Dxv
{
    /// <summary>O que ta rodando agora (estado do job de conversão).</summary>
    static object _job;
    /// <summary>
    /// Guards only the _job reference. Each snapshot is built in full before it is swapped in, so a
    /// reader never sees a half-built state.
    /// </summary>
    static readonly object _lock = new();
    static void Job(object o) { lock (_lock) _job = o; }

    /// <summary>Uma conversão e uma instalação por vez.</summary>
    static volatile bool _rodando, _instalando;

    /// <summary>Despacho do canal dxv/*.</summary>
    public static object Rota(string method, string route, JsonElement data)
    {
        try
        {
            switch (route)
            {
                case "dxv/estado":         return Estado();
                case "dxv/converter":      return Converter(Lista(data, "arquivos"));
                // Before any conversion has run there is no job object, so a fixed "nothing yet"
                // reply is returned.
                case "dxv/job":            lock (_lock) return _job ?? new { ok = true, rodando = false, nada = true };
                case "dxv/instalar-ffmpeg":return InstalarFfmpeg();
                case "dxv/escolher":       return Escolher();
                case "dxv/alley":          return AbrirAlley(Lista(data, "arquivos"));
                default: return new { ok = false, erro = "rota" };
            }
        }
        catch (Exception e) { MainForm.Log("dxv " + route + ": " + e); return new { ok = false, erro = e.Message }; }
    }

    /// <summary>
    /// Gives an empty list for non-object data, a missing key or a non-array value. Blank and
    /// non-string items are dropped.
    /// </summary>
    static List<string> Lista(JsonElement d, string k)
    {
        var l = new List<string>();
        if (d.ValueKind == JsonValueKind.Object && d.TryGetProperty(k, out var a) && a.ValueKind == JsonValueKind.Array)
            foreach (var x in a.EnumerateArray())
                if (x.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(x.GetString())) l.Add(x.GetString());
        return l;
    }

    /// <summary>O Alley ta instalado? Dois chutes de onde pode estar.</summary>
    static string Alley()
    {
        foreach (var c in new[] { @"C:\Program Files\Resolume Alley\Alley.exe",
                                  @"C:\Program Files (x86)\Resolume Alley\Alley.exe" })
            if (File.Exists(c)) return c;
        return null;
    }

    static object Estado() => new
    {
        ok = true,
        ffmpeg = FfmpegLocal.Achar() != null,
        alley = Alley() != null,
        instalando = _instalando,
        rodando = _rodando,
    };

    /// <summary>Onde o .mov sai: DXV/ ao lado do arquivo.</summary>
    public static string Destino(string origem)
        => Path.Combine(Path.GetDirectoryName(origem) ?? "", "DXV", Path.GetFileNameWithoutExtension(origem) + ".mov");

    /// <summary>Extensões de vídeo de origem.</summary>
    static readonly string[] Ext = { ".mp4", ".m4v", ".mov", ".webm", ".mkv", ".wmv", ".avi", ".mpg", ".mpeg", ".ts", ".mts", ".m2ts", ".flv", ".mxf" };

    static object Converter(List<string> entrada)
    {
        if (FfmpegLocal.Achar() is not string ff)
            return new { ok = false, erro = "ffmpeg" };
        // pasta entra inteira, achatada, vídeos só; arquivo solto entra como veio.
        var arqs = new List<string>();
        foreach (var e in entrada)
        {
            // Folders are read one level deep, filtered by Ext without regard to case, and sorted
            // by name. A loose file is taken whatever its extension.
            if (Directory.Exists(e)) arqs.AddRange(Directory.GetFiles(e).Where(f => Ext.Contains(Path.GetExtension(f).ToLowerInvariant())).OrderBy(f => f, StringComparer.OrdinalIgnoreCase));
            else if (File.Exists(e)) arqs.Add(e);
        }
        // A file named both directly and through its folder is queued once. Paths are compared
        // ignoring case.
        arqs = arqs.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (arqs.Count == 0) return new { ok = false, erro = "nada" };
        // Empty input is checked before busy, so "nada" is returned even while a job runs.
        if (_rodando) return new { ok = false, erro = "ocupado" };
        _rodando = true;
        var feitos = new List<object>();
        // Destinations already taken in this queue, so two sources never share one output.
        var usados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Every snapshot gets its own copy of feitos through ToArray, so readers never share the
        // list the worker keeps adding to.
        Job(new { ok = true, rodando = true, atual = "", n = 0, total = arqs.Count, pct = 0, feitos = feitos.ToArray() });
        Task.Run(() =>
        {
            try
            {
                for (int i = 0; i < arqs.Count; i++)
                {
                    var origem = arqs[i];
                    var dest = Destino(origem);
                    // Same base name with another extension earlier in this queue: the source extension stays in the name.
                    if (!usados.Add(dest)) usados.Add(dest = Path.Combine(Path.GetDirectoryName(dest) ?? "", Path.GetFileName(origem) + ".mov"));
                    var nome = Path.GetFileName(origem);
                    Job(new { ok = true, rodando = true, atual = nome, n = i + 1, total = arqs.Count, pct = 0, feitos = feitos.ToArray() });
                    try
                    {
                        // Já existe DXV não vazio: pula.
                        if (File.Exists(dest) && new FileInfo(dest).Length > 0) { feitos.Add(new { origem, destino = dest, ok = true, ja = true }); continue; }
                        // Sonda: quem já veio em DXV fica como está; quem carrega alfa
                        // é recusado, porque a saída em DXV sairia sem alfa.
                        var (codec, dur, alfa) = Sondar(ff, origem);
                        // A source already in DXV is reported as done, with itself as destination.
                        // Nothing is written to DXV/.
                        if (codec == "dxv") { feitos.Add(new { origem, destino = origem, ok = true, ja = true, eraDxv = true }); continue; }
                        if (alfa) { feitos.Add(new { origem, destino = "", ok = false, erro = "alfa" }); continue; }
                        Directory.CreateDirectory(Path.GetDirectoryName(dest));
                        // Grava num .parcial e só vira o nome definitivo quando o
                        // ffmpeg fecha certo: uma conversão abortada no meio não
                        // deixa um .mov incompleto valendo como se estivesse pronto.
                        var tmp = dest + ".parcial.mov";
                        // A per-iteration copy of the position, so progress snapshots from the
                        // callback carry this file's number.
                        int passo = i + 1;
                        // Keeps only the first video stream and drops audio and metadata. Size is
                        // cut down to multiples of 4, so 1922x1081 becomes 1920x1080. Frames go to
                        // RGBA before the dxv encoder.
                        Rodar(ff, $"-hide_banner -nostdin -y -i \"{origem}\" -map 0:v:0 -an -map_metadata -1 " +
                              "-vf \"scale=trunc(iw/4)*4:trunc(ih/4)*4,format=rgba\" -c:v dxv \"" + tmp + "\"",
                              dur, p => Job(new { ok = true, rodando = true, atual = nome, n = passo, total = arqs.Count, pct = (int)p, feitos = feitos.ToArray() }));
                        // File.Move does not overwrite. A leftover destination, such as a
                        // zero-length one that the skip above let through, is removed first.
                        if (File.Exists(dest)) File.Delete(dest);
                        File.Move(tmp, dest);
                        feitos.Add(new { origem, destino = dest, ok = true });
                    }
                    catch (Exception e)
                    {
                        MainForm.Log("dxv " + origem + ": " + e.Message);
                        // A failed cleanup is ignored, so the original error is the one recorded
                        // for this file.
                        try { var tmp2 = dest + ".parcial.mov"; if (File.Exists(tmp2)) File.Delete(tmp2); } catch { }
                        // Only the "espaco" message from Rodar passes through. Any other error is
                        // reported as "falhou".
                        feitos.Add(new { origem, destino = "", ok = false, erro = e.Message == "espaco" ? "espaco" : "falhou" });
                    }
                }
                // A failed file does not stop the queue. The final snapshot lists the result of
                // every file.
                Job(new { ok = true, rodando = false, fim = true, total = arqs.Count, feitos = feitos.ToArray() });
            }
            catch (Exception e)
            {
                MainForm.Log("dxv converter: " + e);
                Job(new { ok = false, rodando = false, fim = true, erro = e.Message, feitos = feitos.ToArray() });
            }
            finally { _rodando = false; }
        });
        return new { ok = true, rodando = true, total = arqs.Count };
    }

    /// <summary>Sonda rápida: duração, codec e se o arquivo carrega alfa, lidos
    /// da saída do próprio -i (sem extrair frame). O alfa vem dos tokens do
    /// formato de pixel da linha Video (ou de um "4444" nela).</summary>
    static (string codec, double dur, bool alfa) Sondar(string ff, string arq)
    {
        // With only -i and no output, ffmpeg prints the stream info to stderr and exits with an
        // error. That is why the exit code is not checked here.
        var psi = new ProcessStartInfo(ff, "-hide_banner -nostdin -i \"" + arq + "\"")
        { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true };
        using var p = Process.Start(psi);
        var err = p.StandardError.ReadToEnd();
        p.WaitForExit(15000);
        double dur = 0;
        var m = Regex.Match(err, @"Duration:\s*(\d+):(\d+):(\d+(?:\.\d+)?)");
        // "Duration: 00:02:05.50" gives 0*3600 + 2*60 + 5.5 = 125.5 s. Invariant culture keeps the
        // dot as the decimal point. With no match, dur stays 0 and no percentage is reported
        // later.
        if (m.Success) dur = int.Parse(m.Groups[1].Value) * 3600 + int.Parse(m.Groups[2].Value) * 60 + double.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture);
        // Matches only the first video stream line. Group 1 is the codec name, and group 2 is the
        // rest of that line, pixel format included.
        var s = Regex.Match(err, @"Stream #\S+.*?Video:\s*([a-z0-9_]+)([^\r\n]*)", RegexOptions.IgnoreCase);
        var codec = s.Success ? s.Groups[1].Value.ToLowerInvariant() : "";
        // Tokens de pixel com alfa, mais os formatos 4444.
        var pix = s.Success ? s.Groups[2].Value.ToLowerInvariant() : "";
        // pal8 also counts as alpha. Word boundaries keep "yuv420p" from matching.
        bool alfa = Regex.IsMatch(pix, @"\b(yuva\w*|rgba\w*|argb|bgra|abgr|gbrap\w*|ya8|ya16\w*|pal8)\b") || pix.Contains("4444");
        return (codec, dur, alfa);
    }

    /// <summary>ffmpeg com progresso pelo "time=" da saída. Erro vai pro log
    /// com o fim da saída e vira exceção.</summary>
    static void Rodar(string ff, string args, double dur, Action<double> prog)
    {
        var psi = new ProcessStartInfo(ff, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true };
        using var p = Process.Start(psi);
        var err = new System.Text.StringBuilder();
        // Both pipes are drained asynchronously, and stdout is thrown away.
        p.OutputDataReceived += (_, _) => { };
        p.ErrorDataReceived += (_, e) =>
        {
            if (e.Data == null) return;
            // Kept text stops at about 8000 chars, but progress parsing goes on past that.
            if (err.Length < 8000) err.AppendLine(e.Data);
            int t = e.Data.IndexOf("time=", StringComparison.Ordinal);
            // Reads up to 11 chars after "time=". "00:01:02.50" is 62.5 s, and with dur 125 that
            // is 50%. The value is capped at 99 while running.
            if (t >= 0 && dur > 0 && TimeSpan.TryParse(e.Data.Substring(t + 5, Math.Min(11, e.Data.Length - t - 5)), CultureInfo.InvariantCulture, out var ts))
                prog(Math.Min(99, ts.TotalSeconds / dur * 100));
        };
        p.BeginErrorReadLine(); p.BeginOutputReadLine();
        // No timeout: this waits for ffmpeg to finish.
        p.WaitForExit();
        if (p.ExitCode != 0)
        {
            var texto = err.ToString();
            MainForm.Log("ffmpeg dxv: " + texto.Substring(Math.Max(0, texto.Length - 600)));
            // Converter looks for the "espaco" message to report a full disk apart from other
            // failures.
            throw new Exception(texto.Contains("No space left", StringComparison.OrdinalIgnoreCase) ? "espaco" : "ffmpeg");
        }
    }

    /// <summary>Instala o FFmpeg pelo winget, sem janela. O código de saída e o
    /// fim da saída do winget vão pro Log.</summary>
    static object InstalarFfmpeg()
    {
        // If ffmpeg is already found, returns at once. A second call during an install reports
        // progress instead of starting winget again.
        if (FfmpegLocal.Achar() != null) return new { ok = true, ja = true };
        if (_instalando) return new { ok = true, instalando = true };
        _instalando = true;
        Task.Run(() =>
        {
            try
            {
                var psi = new ProcessStartInfo("winget", "install --id Gyan.FFmpeg -e --silent --accept-source-agreements --accept-package-agreements")
                { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true };
                using var p = Process.Start(psi);
                var outp = p.StandardOutput.ReadToEnd();
                // Waits at most 900000 ms, which is 15 minutes.
                p.WaitForExit(900000);
                MainForm.Log("winget ffmpeg: rc=" + p.ExitCode + " " + outp.Substring(Math.Max(0, outp.Length - 400)));
            }
            catch (Exception e) { MainForm.Log("winget ffmpeg: " + e.Message); }
            finally { FfmpegLocal.Esquecer(); _instalando = false; }
        });
        return new { ok = true, instalando = true };
    }

    /// <summary>Abre o Alley (se tiver) e a pasta do primeiro arquivo que existir.</summary>
    static object AbrirAlley(List<string> arqs)
    {
        var a = Alley();
        if (a == null) return new { ok = false, erro = "alley" };
        Process.Start(new ProcessStartInfo(a) { UseShellExecute = true });
        // Folders that no longer exist are passed over. If none is left, only the app opens.
        var pasta = arqs.Select(Path.GetDirectoryName).FirstOrDefault(Directory.Exists);
        if (pasta != null) Process.Start(new ProcessStartInfo("explorer.exe", "\"" + pasta + "\"") { UseShellExecute = true });
        return new { ok = true };
    }

    /// <summary>Seletor de arquivo do Windows pra montar a fila.</summary>
    static object Escolher()
    {
        string[] res = null;
        // The file dialog needs an STA thread, so it runs on its own thread. The caller blocks in
        // Join until the dialog closes.
        var t = new Thread(() =>
        {
            // Um form minúsculo, invisível e TopMost como dono do diálogo,
            // pra janela abrir na frente.
            using var dono = new Form { TopMost = true, ShowInTaskbar = false, StartPosition = FormStartPosition.Manual, Size = new Size(1, 1), Opacity = 0 };
            dono.Show();
            using var d = new OpenFileDialog { Title = "Vídeos para converter para DXV", Multiselect = true, Filter = "Vídeos|" + string.Join(";", Ext.Select(x => "*" + x)) + "|Todos os arquivos|*.*" };
            if (d.ShowDialog(dono) == DialogResult.OK) res = d.FileNames;
        });
        t.SetApartmentState(ApartmentState.STA);
        t.Start(); t.Join();
        return res != null ? (object)new { ok = true, arquivos = res } : new { ok = false, erro = "cancelado" };
    }
}
