using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Text;
using System.Text.Json;
using DorveFen.Apresentacao;

namespace DorveFen;

/// <summary>
/// Efeito do evento: o diretor escolhe uma imagem ou uma pasta com as logos
/// dos patrocinadores. As imagens são reduzidas e entregues como data URL em
/// PNG; os relatórios e registros do evento são salvos onde o diretor escolher.
/// </summary>
public static class Evento
{
    public static object PickImage() => Sta(owner =>
    {
        using var d = new System.Windows.Forms.OpenFileDialog
        {
            Filter = "Imagens (*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp)|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp",
            Title = "Escolher a imagem",
        };
        // When the file is too large or can't be decoded, data is null while ok stays true.
        return d.ShowDialog(owner) != System.Windows.Forms.DialogResult.OK
            ? (object)new { ok = false }
            : new { ok = true, path = d.FileName, name = Path.GetFileName(d.FileName),
                    data = DataUrl(d.FileName) };
    });

    public static object PickFolder() => Sta(owner =>
    {
        using var d = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "Pasta com as logos dos patrocinadores",
            UseDescriptionForTitle = true,
        };
        return d.ShowDialog(owner) != System.Windows.Forms.DialogResult.OK
            ? (object)new { ok = false }
            : Folder(d.SelectedPath);
    });

    static readonly string[] Exts =
        { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".webp", ".tif", ".tiff" };

    static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "DorveFen", "Efeitos", "Evento");

    /// <summary>
    /// Limites da leitura: cada imagem é reduzida ao lado máximo, a pasta
    /// entra com um número máximo de imagens, e arquivos acima do tamanho
    /// máximo nem são lidos.
    /// </summary>
    private const int MaxSide = 1600;   // decodificação reduzida
    private const int MaxFiles = 60;    // limite rígido da lista de imagens do evento
    /// <summary>
    /// This is 40 MiB, which is 41,943,040 bytes.
    /// </summary>
    private const long MaxBytes = 40L * 1024 * 1024;

    public static object Folder(string dir)
    {
        if (!Directory.Exists(dir)) return new { ok = false, erro = "pasta" };
        // Sorting by file name with case ignored gives the display list a fixed order.
        var files = Directory.GetFiles(dir)
            .Where(f => !Oculto(f)).OrderBy(f => Path.GetFileName(f),
                StringComparer.CurrentCultureIgnoreCase).ToArray();
        var images = new List<object>();
        var skipped = new List<object>();
        int n = 0;
        foreach (var f in files)
        {
            var name = Path.GetFileName(f);
            if (!Exts.Contains(Path.GetExtension(f).ToLowerInvariant()))
            { skipped.Add(new { name, motivo = "formato", ext = Path.GetExtension(f).TrimStart('.').ToLowerInvariant() }); continue; }
            // If the length can't be read, sz stays 0 and the file goes on to DataUrl, where a
            // failure is reported as "ilegivel".
            long sz = 0; try { sz = new FileInfo(f).Length; } catch { }
            if (sz > MaxBytes)
            { skipped.Add(new { name, motivo = "grande", mb = Math.Round(sz / 1048576.0, 1) }); continue; }
            // The limit is checked after the format and size checks, so those files are still
            // reported with their own reason. n counts only images that were actually read, so
            // unreadable files don't use up the 60 slots.
            if (n >= MaxFiles)
            { skipped.Add(new { name, motivo = "limite" }); continue; }
            var src = DataUrl(f);
            if (src == null) { skipped.Add(new { name, motivo = "ilegivel" }); continue; }
            n++;
            images.Add(new { name, data = src });
        }
        // maxMb repeats MaxBytes in megabytes and must be changed together with it.
        return new { ok = true, path = dir, files = images, more = skipped.Count > 0,
                     pulados = skipped, regras = new { exts = Exts.Select(e => e.TrimStart('.')).ToArray(),
                                              maxMb = 40L, maxArquivos = MaxFiles, ladoMax = MaxSide } };
    }

    static bool Oculto(string f)
    {
        var n = Path.GetFileName(f).ToLowerInvariant();
        // System metadata files, Office lock files (~$) and "._" sidecar files are skipped without
        // being reported.
        if (n is "thumbs.db" or "desktop.ini" or ".ds_store" || n.StartsWith("~$") || n.StartsWith("._")) return true;
        // If the attributes can't be read, the file is treated as visible and goes through the
        // normal checks.
        try { return (File.GetAttributes(f) & (FileAttributes.Hidden | FileAttributes.System)) != 0; }
        catch { return false; }
    }

    public static object OpenFolder(JsonElement b)
    {
        // A body that isn't an object, or has no path, gives an empty path, which fails the
        // existence check.
        var path = b.ValueKind == JsonValueKind.Object && b.TryGetProperty("path", out var pe)
            ? pe.GetString() ?? "" : "";
        if (!Directory.Exists(path)) return new { ok = false, erro = "pasta" };
        try
        {
            // The path is quoted so folders with spaces reach explorer as a single argument.
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + path + "\"")
            { UseShellExecute = true });
            return new { ok = true };
        }
        catch (Exception ex) { return new { ok = false, erro = ex.Message }; }
    }

    public static object SavePng(JsonElement b) => EventoMesa.GravarPng(Dir, b);

    /// <summary>
    /// O relatório de exibição sai em CSV, gravado em UTF-8 com BOM para a
    /// acentuação abrir certa na planilha. Nada é gravado sem o diretor
    /// escolher pasta e nome.
    /// </summary>
    public static object SalvarRelatorio(JsonElement b) => Sta(owner =>
    {
        var conteudo = b.ValueKind == JsonValueKind.Object && b.TryGetProperty("conteudo", out var ce)
            ? ce.GetString() ?? "" : "";
        // Empty content and content over 20 Mi characters are both rejected before any dialog
        // opens.
        if (conteudo.Length == 0 || conteudo.Length > 20 * 1024 * 1024)
            return (object)new { ok = false, erro = "vazio" };

        // Only the file-name part is kept, so a suggested name can't point the dialog at another
        // folder. Invalid characters then become '-'.
        var nome = b.TryGetProperty("nome", out var ne) ? Path.GetFileName(ne.GetString() ?? "") : "";
        foreach (var c in Path.GetInvalidFileNameChars()) nome = nome.Replace(c, '-');
        if (nome.Length == 0) nome = "relatorio-patrocinadores";
        // "relatorio" becomes "relatorio.csv", and "x.CSV" is kept as it is.
        if (!nome.EndsWith(".csv", StringComparison.OrdinalIgnoreCase)) nome += ".csv";

        var inicial = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "DorveFen");
        // If the DorveFen folder can't be created, the dialog starts in Documents.
        try { Directory.CreateDirectory(inicial); }
        catch { inicial = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments); }

        using var d = new System.Windows.Forms.SaveFileDialog
        {
            Filter = "Planilha (*.csv)|*.csv",
            FileName = nome,
            InitialDirectory = inicial,
            Title = "Salvar o relatório de exibição",
            OverwritePrompt = true,
        };
        try
        {
            if (d.ShowDialog(owner) != System.Windows.Forms.DialogResult.OK)
                return new { ok = false, erro = "cancelado" };
            // A extensão no nome e o arquivo de fato escrito em CSV: nunca sai
            // um .csv que na verdade é texto puro por edição do nome à mão.
            if (!string.Equals(Path.GetExtension(d.FileName), ".csv", StringComparison.OrdinalIgnoreCase))
                return new { ok = false, erro = "tipo" };
            File.WriteAllText(d.FileName, conteudo, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
            return new { ok = true, caminho = d.FileName, nome = Path.GetFileName(d.FileName) };
        }
        finally { d.Dispose(); }
    });

    /// <summary>
    /// O registro do evento sai no formato que o diretor pede, CSV ou TXT,
    /// em UTF-8 com BOM nos dois para a acentuação não se perder.
    /// </summary>
    public static object SalvarRegistro(JsonElement b) => Sta(owner =>
    {
        var conteudo = b.ValueKind == JsonValueKind.Object && b.TryGetProperty("conteudo", out var ce)
            ? ce.GetString() ?? "" : "";
        if (conteudo.Length == 0 || conteudo.Length > 40 * 1024 * 1024)
            return (object)new { ok = false, erro = "vazio" };

        // Any tipo other than exactly "txt", including a missing one, produces CSV.
        var txt = b.TryGetProperty("tipo", out var te) && te.GetString() == "txt";
        var ext = txt ? ".txt" : ".csv";
        var nome = b.TryGetProperty("nome", out var ne) ? Path.GetFileName(ne.GetString() ?? "") : "";
        foreach (var c in Path.GetInvalidFileNameChars()) nome = nome.Replace(c, '-');
        if (nome.Length == 0) nome = "registro-do-evento";
        if (!nome.EndsWith(ext, StringComparison.OrdinalIgnoreCase)) nome += ext;

        var inicial = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "DorveFen");
        try { Directory.CreateDirectory(inicial); }
        catch { inicial = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments); }

        using var d = new System.Windows.Forms.SaveFileDialog
        {
            Filter = txt ? "Texto (*.txt)|*.txt" : "Planilha (*.csv)|*.csv",
            FileName = nome,
            InitialDirectory = inicial,
            Title = "Salvar o registro do evento",
            OverwritePrompt = true,
        };
        try
        {
            if (d.ShowDialog(owner) != System.Windows.Forms.DialogResult.OK)
                return new { ok = false, erro = "cancelado" };
            if (!string.Equals(Path.GetExtension(d.FileName), ext, StringComparison.OrdinalIgnoreCase))
                return new { ok = false, erro = "tipo" };
            File.WriteAllText(d.FileName, conteudo, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
            return new { ok = true, caminho = d.FileName, nome = Path.GetFileName(d.FileName) };
        }
        finally { d.Dispose(); }
    });

    public static object ReadImage(JsonElement b)
    {
        var path = b.TryGetProperty("path", out var p) ? p.GetString() ?? "" : "";
        if (!File.Exists(path) || !Exts.Contains(Path.GetExtension(path).ToLowerInvariant()))
            return new { ok = false, erro = "arquivo" };
        var src = DataUrl(path);
        // A missing or unsupported file gives "arquivo", and a file that fails to decode gives
        // "imagem".
        return src != null ? (object)new { ok = true, path, data = src } : new { ok = false, erro = "imagem" };
    }

    /// <summary>
    /// Lê a imagem, reduz o lado maior a MaxSide mantendo a proporção e a
    /// devolve como data URL em PNG com transparência. Arquivo grande demais
    /// ou ilegível devolve null.
    /// </summary>
    static string? DataUrl(string file)
    {
        try
        {
            if (new FileInfo(file).Length > MaxBytes) return null;
            // The bytes are read into memory first so the image decodes from a stream that lives
            // until the image is disposed, and the file itself isn't held open.
            using var ms = new MemoryStream(File.ReadAllBytes(file));
            using var img = Image.FromStream(ms);
            // The longest side is capped at MaxSide and images are never enlarged: 4000×3000 gives
            // a scale of 0.4 and a 1600×1200 result, while 800×600 stays at 1.
            var escala = Math.Min(1d, (double)MaxSide / Math.Max(img.Width, img.Height));
            // A very thin image could round to zero, so each side is held to at least 1: 10000×3
            // scales to 1600×0.48, which becomes 1600×1.
            var w = Math.Max(1, (int)Math.Round(img.Width * escala));
            var h = Math.Max(1, (int)Math.Round(img.Height * escala));
            // A 32-bit ARGB canvas keeps the transparent background of PNG and GIF logos in the
            // PNG output.
            using var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(bmp))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                g.DrawImage(img, 0, 0, w, h);
            }
            using var png = new MemoryStream();
            bmp.Save(png, ImageFormat.Png);
            return "data:image/png;base64," + Convert.ToBase64String(png.ToArray());
        }
        catch (Exception ex) { MainForm.Log("evento imagem: " + ex.Message); return null; }
    }

    /// <summary>
    /// Roda o diálogo num thread STA próprio, com a janela do programa como dona
    /// quando ela existir.
    /// </summary>
    static T Sta<T>(Func<System.Windows.Forms.IWin32Window?, T> f)
    {
        // r is read only when the delegate finished without an exception.
        T r = default!;
        Exception? err = null;
        // O seletor de arquivo usa COM e precisa de um apartamento STA: atendimento
        // é por requisição, num thread dedicado.
        var owner = Focus.DorveFenWindow();
        // The exception is caught on the dialog thread and rethrown on the calling thread after
        // Join. The caller is blocked until the dialog closes.
        var t = new Thread(() => { try { r = f(owner != nint.Zero ? new Owner { Handle = owner } : null); } catch (Exception ex) { err = ex; } });
        t.SetApartmentState(ApartmentState.STA);
        t.Start(); t.Join();
        if (err != null) throw err;
        return r;
    }

    private sealed class Owner : System.Windows.Forms.IWin32Window
    {
        public nint Handle { get; init; }
    }
}
