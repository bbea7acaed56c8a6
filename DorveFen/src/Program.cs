/*
 * Main picks a run mode from command-line switches: the watcher, PDF worker and engine check each
 * run alone and set the exit code. Otherwise it prepares verification, keeps to one instance
 * through a named mutex, gets a license content key, unlocks the content pack with it and opens
 * the main window. When Verificacao.Ativo is set, dialogs become Verificacao.Falar messages with
 * exit codes 4 or 5.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using DorveFen.Banco;

namespace DorveFen;

static class Program
{
    [STAThread]
    static void Main()
    {
        var dadosMotorSolo = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorveFen", "motor");
        // A delegate is stored, so it is evaluated on each call: it prefers the live engine
        // bridge's value and falls back to the saved value under the local data folder.
        Config.SoloAtivo = () => MotorPonte.Atual?.SoloAtivo ?? MotorPonte.SoloGuardado(dadosMotorSolo);
        if (Environment.GetCommandLineArgs().Contains("--banco-vigia"))
        {
            Rotas.Vigia();
            return;
        }
        if (Environment.GetCommandLineArgs().Contains("--pdf-worker"))
        {
            Environment.ExitCode = Apresentacao.PdfiumWorker.Run();
            return;
        }
        if (Environment.GetCommandLineArgs().Contains("--conferir-motor"))
        {
            Environment.ExitCode = MotorPonte.Conferir(Console.Out);
            return;
        }
        var argsVerif = Environment.GetCommandLineArgs().Skip(1).ToArray();
        int cod = Verificacao.Preparar(argsVerif);
        // A negative code means continue into the normal start; zero or above ends the process
        // with that code.
        if (cod >= 0) { Environment.ExitCode = cod; return; }
        // The mutex is requested as owned, and created reports whether this process made it; the
        // using holds it until Main returns.
        using var single = new Mutex(true, @"StudioApp.DorveFen.Instance", out bool created);
        if (!created && Verificacao.Ativo)
        {
            Verificacao.Falar("o DorveFen já está aberto (mesmos dados): não abro outro");
            Environment.ExitCode = 4;
            return;
        }
        if (!created)
        {
            MessageBox.Show("O DorveFen já está aberto.", "DorveFen", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        ApplicationConfiguration.Initialize();
        Application.ApplicationExit += (_, _) => { ShowMode.Off(); Otimizar.AoSair(); };
        // ShowMode is also turned off on ProcessExit, not only on ApplicationExit.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => ShowMode.Off();

        string? msg = null;
        if (License.ContentKey == null && !License.LoadLocal())
        {
            if (Verificacao.Ativo)
            {
                Verificacao.Falar("sem licença guardada neste PC: não abro tela de login nem uso a rede");
                Environment.ExitCode = 5;
                return;
            }
            if (License.Current is { } v && v.Exp < DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())
                msg = "Seu acesso sem internet venceu. Conecte-se e entre de novo.";
            // A successful refresh that yields a key clears any expiry message and skips login;
            // otherwise the login dialog shows msg, and cancelling it ends Main.
            if (License.Current is not null && License.Refresh().GetAwaiter().GetResult().Ok
                && License.ContentKey != null) msg = null;
            else
            {
                using var login = new LoginForm(msg);
                if (login.ShowDialog() != DialogResult.OK) return;
            }
        }
        // This is also reached after login; if the pack fails to load, the license is logged out
        // before exiting.
        if (License.ContentKey == null || !Pack.Load(License.ContentKey))
        {
            if (Verificacao.Ativo)
            {
                Verificacao.Falar("não foi possível abrir o conteúdo com a licença guardada");
                Environment.ExitCode = 5;
                return;
            }
            MessageBox.Show("Não foi possível abrir o conteúdo do DorveFen com esta licença. Entre de novo ou fale com o administrador.",
                "DorveFen", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            License.Logout();
            return;
        }

        if (!Verificacao.Ativo) Shortcut.OfferOnce();

        if (!Verificacao.Ativo) Rotas.Iniciar();
        // This is registered in every mode, even when Iniciar was skipped for verification.
        Application.ApplicationExit += (_, _) => Rotas.AoFechar();
        Application.Run(new MainForm());
    }

    public const string Dev = "";
}
