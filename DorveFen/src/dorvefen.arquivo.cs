using System.Text;
using System.Text.Json;

namespace DorveFen;

/// <summary>
/// Salvar e abrir o EVENTO num arquivo escolhido pela pessoa: *.dorvefen, texto
/// em UTF-8 sem BOM, gravado primeiro num arquivo .part e depois movido para o
/// lugar. Tamanho-teto de 50 MB na LEITURA E na escrita.
/// </summary>
public static class Arquivo
{
    /// <summary>
    /// 50 × 1024 × 1024 bytes.
    /// </summary>
    public const long MaxBytes = 52_428_800;
    const string Ext = ".dorvefen";
    const string Filtro = "Evento do DorveFen (*.dorvefen)|*.dorvefen";

    static string Str(JsonElement d, string k) => d.ValueKind == JsonValueKind.Object && d.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    static bool Bool(JsonElement d, string k) => d.ValueKind == JsonValueKind.Object && d.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.True;

    static bool Valido(string p)
    {
        // Path calls may throw on malformed input; any exception counts as invalid.
        try { return p.Length > 0 && Path.IsPathFullyQualified(p) && string.Equals(Path.GetExtension(p), Ext, StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }

    static string PastaPadrao()
    {
        var docs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "DorveFen");
        try { Directory.CreateDirectory(docs); return docs; }
        catch { return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments); }
    }

    /// <summary>Nome de arquivo seguro a partir de um texto qualquer.
    /// Path.GetFileName descarta diretórios, os caracteres inválidos viram '-'
    /// e o nome é cortado em 80 caracteres.</summary>
    static string NomeSeguro(string s)
    {
        // Only the last path segment is kept, so "../x" becomes "x.dorvefen".
        s = Path.GetFileName(s ?? "");
        foreach (var c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '-');
        s = s.Trim();
        // The extension is stripped before the 80-character cut, so it is always added back whole.
        if (s.EndsWith(Ext, StringComparison.OrdinalIgnoreCase)) s = s[..^Ext.Length];
        if (s.Length > 80) s = s[..80];
        return (s.Length == 0 ? "evento" : s) + Ext;
    }

    /// <summary>Diálogo modal com a janela do app como dona: sem dono, o modal
    /// pode abrir atrás da janela principal.</summary>
    static DialogResult Mostrar(CommonDialog d)
    {
        var f = MainForm.Janela;
        if (f == null || f.IsDisposed) return d.ShowDialog();
        // Activation errors are ignored; the dialog still opens with its owner.
        try { f.Activate(); f.BringToFront(); } catch { }
        return d.ShowDialog(f);
    }

    public static object Salvar(JsonElement d)
    {
        var conteudo = Str(d, "conteudo");
        if (conteudo.Length == 0) return new { ok = false, erro = "vazio" };
        // The limit applies to UTF-8 bytes, the size actually written. For example, "é" counts as
        // 2.
        if (Encoding.UTF8.GetByteCount(conteudo) > MaxBytes) return new { ok = false, erro = "grande" };
        var como = Bool(d, "como");
        var caminho = Str(d, "caminho");
        string? pastaSug = null;
        try { if (Valido(caminho)) pastaSug = Path.GetDirectoryName(caminho); } catch { }
        // The dialog opens on "como", when the path is not an absolute .dorvefen, or when its
        // folder no longer exists.
        if (como || !Valido(caminho) || pastaSug == null || !Directory.Exists(pastaSug))
        {
            var sug = Str(d, "sugestao");
            string? pasta = null;
            try { if (Valido(sug)) pasta = Path.GetDirectoryName(sug); } catch { }
            using var dlg = new SaveFileDialog { Filter = Filtro, DefaultExt = "dorvefen", AddExtension = true, OverwritePrompt = true, Title = "Salvar evento", FileName = NomeSeguro(sug), InitialDirectory = pasta != null && Directory.Exists(pasta) ? pasta : PastaPadrao() };
            if (Mostrar(dlg) != DialogResult.OK) return new { ok = false, erro = "cancelado" };
            caminho = dlg.FileName;
            // The extension is appended so the returned path passes Valido on later saves.
            if (!caminho.EndsWith(Ext, StringComparison.OrdinalIgnoreCase)) caminho += Ext;
        }
        // The text goes to a .part file beside the target first. An existing file is replaced only
        // after the whole text is written.
        var tmp = caminho + ".part";
        try
        {
            File.WriteAllText(tmp, conteudo, new UTF8Encoding(false));
            File.Move(tmp, caminho, true);
        }
        catch (Exception ex)
        {
            // Delete errors are swallowed so the original exception is the one logged and
            // returned.
            try { File.Delete(tmp); } catch { }
            MainForm.Log("arquivo/salvar: " + ex.Message);
            return new { ok = false, erro = ex.Message };
        }
        return new { ok = true, caminho, nome = Path.GetFileName(caminho) };
    }

    public static object Abrir(JsonElement d)
    {
        var caminho = Str(d, "caminho");
        if (caminho.Length == 0)
        {
            using var dlg = new OpenFileDialog { Filter = Filtro, Title = "Abrir evento", CheckFileExists = true, InitialDirectory = PastaPadrao() };
            if (Mostrar(dlg) != DialogResult.OK) return new { ok = false, erro = "cancelado" };
            caminho = dlg.FileName;
        }
        // Paths from the caller and from the dialog both must be absolute .dorvefen files.
        if (!Valido(caminho)) return new { ok = false, erro = "tipo", caminho };
        if (!File.Exists(caminho)) return new { ok = false, erro = "naoexiste", caminho };
        try
        {
            // The size is checked before reading, so an over-limit file is never loaded.
            if (new FileInfo(caminho).Length > MaxBytes) return new { ok = false, erro = "grande", caminho };
            var conteudo = File.ReadAllText(caminho, Encoding.UTF8);
            return new { ok = true, caminho, nome = Path.GetFileName(caminho), conteudo };
        }
        catch (Exception ex)
        {
            MainForm.Log("arquivo/abrir: " + ex.Message);
            return new { ok = false, erro = ex.Message, caminho };
        }
    }

    /// <summary>Fecha a janela principal, pela thread da interface.</summary>
    public static object Sair()
    {
        // Close runs on the UI thread. This returns without waiting for it.
        MainForm.OnUi(() => MainForm.Janela?.Close());
        return new { ok = true };
    }
}
