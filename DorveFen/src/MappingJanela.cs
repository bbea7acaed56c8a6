/*
 * Shows a PNG on screen at a given rectangle and closes it on request. Rota handles two routes:
 * "mapping/fechar" closes the open window, and "mapping/mostrar" checks the path and size, loads a
 * copy of the PNG and passes it to MainForm.OnUi to build a borderless, topmost black window. Only
 * one window is tracked at a time, in atual. Opening a new one first closes the previous one.
 * Escape, a mouse click or the close route all end in Fechar.
 */
using System.Drawing;
using System.Text.Json;

namespace DorveFen;

/// <summary>
/// Janela de alinhamento do mapping do monitor: mostra o PNG no retângulo do monitor e fecha com Esc ou clique.
/// </summary>
static class MappingJanela
{
    /// <summary>
    /// The single open window, or null when none is shown. Fechar reads and clears it, and each
    /// window's FormClosed handler clears it too.
    /// </summary>
    static Form? atual;

    public static object Rota(string method, string rota, JsonElement d)
    {
        if (rota == "mapping/fechar")
        {
            MainForm.OnUi(Fechar);
            return new { ok = true };
        }

        if (rota != "mapping/mostrar")
            return new { ok = false, erro = "rota" };

        // A missing or non-string "path" becomes an empty string, which then fails the File.Exists
        // check below.
        var path = d.ValueKind == JsonValueKind.Object && d.TryGetProperty("path", out var pe) ? (pe.GetString() ?? "") : "";
        // Numbers are rounded, so 1919.6 becomes 1920. A missing or non-numeric key gives 0, which
        // makes w or h fail the 64-pixel minimum, while x and y may legitimately be 0.
        int Int(string k) => d.ValueKind == JsonValueKind.Object && d.TryGetProperty(k, out var e) && e.ValueKind == JsonValueKind.Number ? (int)Math.Round(e.GetDouble()) : 0;
        int x = Int("x"), y = Int("y"), w = Int("w"), h = Int("h");
        if (!File.Exists(path) || !path.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
            return new { ok = false, erro = "arquivo" };
        // Rectangles smaller than 64 pixels on either side are rejected before any file is opened.
        if (w < 64 || h < 64)
            return new { ok = false, erro = "monitor" };

        Bitmap bmp;
        try
        {
            using var fs = File.OpenRead(path);
            using var img = new Bitmap(fs);
            bmp = new Bitmap(img); // cópia solta o arquivo — o PNG pode ser apagado depois
        }
        catch (Exception ex) { return new { ok = false, erro = ex.Message }; }

        // From here on the window owns bmp and disposes it when it closes.
        MainForm.OnUi(() => MostrarImagem(x, y, w, h, bmp));
        return new { ok = true };
    }

    static void MostrarImagem(int x, int y, int w, int h, Bitmap bmp)
    {
        // Closes any earlier window, so repeated "mostrar" calls never stack windows.
        Fechar();
        var mp = new Form
        {
            FormBorderStyle = FormBorderStyle.None,
            StartPosition = FormStartPosition.Manual,
            Bounds = new Rectangle(x, y, w, h),
            TopMost = true,
            ShowInTaskbar = false,
            BackColor = Color.Black,
            KeyPreview = true,
            Text = "DorveFen · mapping",
        };
        // Só o próprio PNG, em tamanho original.
        mp.Paint += (_, e) =>
        {
            e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
            // Draws at the bitmap's own pixel size from the top-left corner. Anything larger than
            // the window is clipped, and any uncovered area stays black.
            e.Graphics.DrawImage(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height));
        };
        mp.KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Fechar(); };
        mp.MouseClick += (_, _) => Fechar();
        // The atual == mp check stops an older window that closes late from clearing the reference
        // to a newer one.
        mp.FormClosed += (_, _) => { bmp.Dispose(); if (atual == mp) atual = null; };
        atual = mp;
        mp.Show();
        mp.Bounds = new Rectangle(x, y, w, h);
    }

    static void Fechar()
    {
        // Clears atual before calling Close, so the FormClosed handler finds nothing to reset.
        // Calling this with no window open, or with one already disposed, does nothing.
        var f = atual;
        atual = null;
        if (f != null && !f.IsDisposed) f.Close();
    }
}
