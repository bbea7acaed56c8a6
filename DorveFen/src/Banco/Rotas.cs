namespace DorveFen.Banco;

/// <summary>
/// Conecta o banco de vídeos ao app do DorveFen: o caminho da pasta, a
/// licença, o servidor, as chaves e a escolha de pasta.
/// </summary>
public static class Rotas
{
    static bool pronto;

    public static void Configurar()
    {
        // Every entry point calls this, so it runs once; AoFechar relies on the flag to skip
        // closing a session never configured.
        if (pronto) return;
        pronto = true;
        Config.DirDados = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DorveFen", "banco");
        // Read through delegates on each call, so a refreshed license is seen without
        // reconfiguring.
        Config.Token = () => License.Current?.Token;
        Config.Email = () => License.Current?.Email;
        Config.LicencaValida = () =>
        {
            var lic = License.Current;
            return lic != null && lic.Exp > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        };
        Config.MaquinaId = License.MachineId;
        // Keeps only the part before '+', e.g. "1.2.3+abc" gives "1.2.3".
        Config.Versao = Application.ProductVersion.Split('+')[0];
        Config.Servidor = () => "https://servidor.example";
        Config.ChaveCatalogo = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEZ00aQeHwFpKD7FtQr5b4RUMRHhupUb8ISS3KUy3kK3h+uANe59TcJwotRXidpFYeIiiLQIAalKJDnd/XwCyHFQ==";
        Config.ChaveCofre = License.ChavePublica;
        Config.Log = MainForm.Log;
        Config.EscolherPasta = EscolherPasta;
        // Returns true only when the app's instance mutex already exists; Dispose releases the
        // handle opened just for this check and yields true so it fits in the expression.
        Config.AppAberto = () =>
            System.Threading.Mutex.TryOpenExisting("StudioApp.DorveFen.Instance", out var m) && Dispose(m);
        Config.NomeTrava = "StudioApp.DorveFen.Banco";
        Config.LancarVigia = true;
        Servico.RenovarLicenca = async () =>
        {
            var r = await License.Refresh().ConfigureAwait(false);
            return r.Ok && License.Current != null;
        };
    }

    static bool Dispose(System.Threading.Mutex m)
    {
        m.Dispose();
        return true;
    }

    public static object Executar(string metodo, string rota, System.Text.Json.JsonElement d)
    {
        Configurar();
        return Servico.Executar(metodo, rota, d);
    }

    /// <summary>Sobe o banco com o app.</summary>
    public static void Iniciar()
    {
        Configurar();
        Sessao.Iniciar();
    }

    /// <summary>Encerra a sessão do banco, se ela foi configurada.</summary>
    public static void AoFechar()
    {
        if (pronto) Sessao.AoFechar();
    }

    /// <summary>
    /// Roda como vigia: espera o app fechar, sem lançar outro vigia.
    /// </summary>
    public static void Vigia()
    {
        Configurar();
        // Must come after Configurar, which sets LancarVigia to true; otherwise the watcher would
        // start another watcher.
        Config.LancarVigia = false;
        Sessao.VigiaPosSaida(null, 5000);
    }

    /// <summary>
    /// Abre a escolha de pasta sobre a janela do app, no thread da
    /// interface, e devolve o caminho ou null ao cancelar.
    /// </summary>
    static string? EscolherPasta(string? atual)
    {
        string? r = null;
        var dono = MainForm.Janela;
        // Invoke blocks until the dialog closes, so r is set before returning.
        if (dono != null && !dono.IsDisposed && dono.InvokeRequired)
            dono.Invoke(new Action(() => r = Escolher(atual, dono)));
        else
            r = Escolher(atual, dono);
        return r;
    }

    static string? Escolher(string? atual, System.Windows.Forms.Form? dono)
    {
        using var fb = new System.Windows.Forms.FolderBrowserDialog();
        fb.Description = "Pasta do Banco de Vídeos do DorveFen";
        fb.UseDescriptionForTitle = true;
        fb.ShowNewFolderButton = true;
        try
        {
            if (atual != null)
            {
                string? abre = Directory.Exists(atual) ? atual : Path.GetDirectoryName(atual);
                if (abre != null && Directory.Exists(abre)) fb.InitialDirectory = abre;
            }
        }
        catch { }
        bool ok = dono != null && !dono.IsDisposed
            ? fb.ShowDialog(dono) == System.Windows.Forms.DialogResult.OK
            : fb.ShowDialog() == System.Windows.Forms.DialogResult.OK;
        return ok ? fb.SelectedPath : null;
    }
}
