using System.Threading;
using System.Windows.Forms;

namespace DorveFen;

internal static class ArquivoTela
{
    // Fica em <perfil do usuário>\DorveFen\Processadora; a pasta é criada se não existir.
    public static string Pasta()
    {
        var pasta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "DorveFen", "Processadora");
        Directory.CreateDirectory(pasta);
        return pasta;
    }

    public static string Salvar(string b64, string nome)
    {
        // Invalid base64 throws FormatException here. Payloads under 16 bytes are refused as
        // empty.
        var dados = Convert.FromBase64String(b64);
        if (dados.Length < 16)
            throw new InvalidDataException("Arquivo de tela vazio.");

        // Strips characters Windows forbids in file names. An empty result becomes "DorveFen", and
        // anything longer is cut to 60 characters.
        nome = new string((nome ?? "").Where(c => !Path.GetInvalidFileNameChars().Contains(c)).ToArray()).Trim();
        if (nome.Length == 0) nome = "DorveFen";
        if (nome.Length > 60) nome = nome[..60];

        // Saving the same name twice in the same second overwrites the earlier file.
        var arquivo = Path.Combine(Pasta(), $"{nome}-{DateTime.Now:yyyyMMdd-HHmmss}.scr");
        File.WriteAllBytes(arquivo, dados);
        return arquivo;
    }

    // A área de transferência exige thread STA; tenta algumas vezes se ela estiver ocupada.
    public static bool Copiar(string texto)
    {
        bool ok = false;
        var shell = new Thread(() =>
        {
            for (int i = 0; i < 5 && !ok; i++)
                try { System.Windows.Forms.Clipboard.SetText(texto); ok = true; }
                catch { Thread.Sleep(80); } // outro processo está com a área; tenta de novo já
        });
        shell.SetApartmentState(ApartmentState.STA);
        shell.Start();
        shell.Join(2000);
        return ok;
    }
}
