/*
 * Asks the user only once whether to put a desktop link to the running executable, builds that
 * link through the WScript.Shell COM object, and writes the answer to a marker file under local
 * application data. OfferOnce makes the decision and writes the marker, and Criar only builds and
 * saves the link.
 */
using System.Runtime.InteropServices;

namespace DorveFen;

/// <summary>Oferece, uma vez só, um atalho do DorveFen na área de trabalho; a resposta fica guardada.</summary>
public static class Shortcut
{
    static readonly string Marca = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorveFen", "atalho.txt");

    public static void OfferOnce()
    {
        try
        {
            // Any marker that exists ends the offer, whatever text it holds.
            if (File.Exists(Marca)) return;
            var exe = Environment.ProcessPath!;
            var lnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "DorveFen" + Canal.Sufixo + ".lnk");
            // If the link is already on the desktop, no dialog is shown and "ja" is recorded.
            string resposta = "ja";
            if (!File.Exists(lnk))
            {
                resposta = MessageBox.Show("Criar um atalho do DorveFen na área de trabalho?", "DorveFen",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes ? "sim" : "nao";
                // If Criar throws, the catch below logs the error before the marker is written, so
                // the question is asked again on the next call.
                if (resposta == "sim") Criar(lnk, exe);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Marca)!);
            File.WriteAllText(Marca, resposta);
        }
        catch (Exception e) { MainForm.Log("atalho: " + e.Message); }
    }

    /// <summary>O .lnk pelo WScript.Shell (COM).</summary>
    static void Criar(string lnk, string exe)
    {
        var tipo = Type.GetTypeFromProgID("WScript.Shell") ?? throw new InvalidOperationException("WScript.Shell indisponível");
        dynamic shell = Activator.CreateInstance(tipo)!;
        try
        {
            dynamic atalho = shell.CreateShortcut(lnk);
            try
            {
                atalho.TargetPath = exe;
                atalho.WorkingDirectory = Path.GetDirectoryName(exe);
                atalho.IconLocation = exe + ",0";
                atalho.Description = "DorveFen";
                atalho.Save();
            }
            finally { Marshal.FinalReleaseComObject(atalho); }
        }
        finally { Marshal.FinalReleaseComObject(shell); }
    }
}
