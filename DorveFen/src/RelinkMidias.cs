using System.Text.Json;
using System.Windows.Forms;

using DorveFen.Apresentacao;

namespace DorveFen;

// Quando a Processadora não acha uma mídia que a apresentação usa, abro um seletor de pasta
// e procuro os arquivos pelo nome dentro dela e das subpastas.
public static class RelinkMidias
{
    private const int MaxNomes = 2000;
    private const int MaxArquivos = 200000;
    private static readonly TimeSpan MaxTempo = TimeSpan.FromSeconds(60);

    public static object Procurar(JsonElement p)
    {
        var nomes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (p.ValueKind == JsonValueKind.Object && p.TryGetProperty("nomes", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var n in arr.EnumerateArray())
            {
                // Only the file name part counts, so folders in the request are ignored.
                // Duplicates merge case-insensitively, and names past 2000 are dropped.
                var s = Path.GetFileName(n.GetString() ?? "");
                if (s.Length > 0 && nomes.Count < MaxNomes) nomes.Add(s);
            }
        if (nomes.Count == 0) return new { ok = false, erro = "nomes" };

        // Thread dedicado em STA, com a janela do DorveFen como owner do diálogo.
        string? pasta = null;
        Exception? err = null;
        var owner = new Owner(Focus.DorveFenWindow());
        var dialog = new Thread(() =>
        {
            try
            {
                using var dlg = new FolderBrowserDialog
                {
                    Description = "Pasta onde estão as mídias que faltam (procuro também nas subpastas)",
                    UseDescriptionForTitle = true,
                };
                // With no DorveFen window the dialog opens without an owner.
                if (dlg.ShowDialog(owner.Handle != IntPtr.Zero ? owner : null) == DialogResult.OK)
                    pasta = dlg.SelectedPath;
            }
            catch (Exception e) { err = e; }
        });
        dialog.SetApartmentState(ApartmentState.STA);
        dialog.Start();
        // There is no timeout, so the caller waits until the user closes the dialog.
        dialog.Join();
        if (err != null) return new { ok = false, erro = err.Message };
        if (pasta == null) return new { ok = false, erro = "cancelado" };

        return new { ok = true, pasta, achados = Buscar(pasta, nomes) };
    }

    // Nome -> caminho. O primeiro arquivo achado com aquele nome vale.
    public static Dictionary<string, string> Buscar(string pasta, ISet<string> nomes)
    {
        var achado = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var fila = new Queue<string>();
        fila.Enqueue(pasta);
        var inicio = DateTime.UtcNow;
        int vistos = 0;

        // Breadth-first. It stops once every name is found, after 200000 files or after 60
        // seconds, so the result can be partial.
        while (fila.Count > 0 && achado.Count < nomes.Count && vistos < MaxArquivos && DateTime.UtcNow - inicio < MaxTempo)
        {
            var dir = fila.Dequeue();
            // An error inside a folder drops the rest of that folder and the search moves on with
            // the queue.
            try
            {
                foreach (var f in Directory.EnumerateFiles(dir))
                {
                    vistos++;
                    var nome = Path.GetFileName(f);
                    // A match in a shallower folder wins over deeper ones.
                    if (nomes.Contains(nome) && !achado.ContainsKey(nome)) achado[nome] = f;
                }
                foreach (var d in Directory.EnumerateDirectories(dir))
                {
                    // Pula pastas de sistema e links.
                    var attr = File.GetAttributes(d);
                    if ((attr & (FileAttributes.System | FileAttributes.ReparsePoint)) != 0) continue;
                    fila.Enqueue(d);
                }
            }
            catch { }
        }
        return achado;
    }

    private sealed class Owner(nint handle) : IWin32Window
    {
        public nint Handle { get; } = handle;
    }
}
