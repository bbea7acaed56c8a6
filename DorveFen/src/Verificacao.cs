using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace DorveFen;

/// <summary>
/// Verificação do app instalado ("DorveFen.exe --verificar"): abre com a licença guardada, sem
/// login, sem rede e sem nenhuma janela que tome o foco ou a tela; quando a página carrega, passa
/// pelas rotas que não abrem nada, diz cada resposta a quem chamou e sai com o próprio código.
/// Códigos: 0 tudo respondeu, 1 alguma rota falhou, 2 linha de comando errada (4, 5 e 7 são do
/// Program e da MainForm).
/// </summary>
public static class Verificacao
{
    public const string Opcao = "--verificar";
    public const int Ok = 0, Falhou = 1, Argumentos = 2;

    public static bool Ativo { get; private set; }

    /// <summary>Lê a linha de comando: sem "--verificar" é a abertura normal (-1). Com ela, liga a
    /// verificação (-1) ou, com outra opção que não conhece, diz qual e devolve 2.</summary>
    public static int Preparar(string[] args)
    {
        Ativo = args.Contains(Opcao);
        if (!Ativo) return -1;
        var outra = args.FirstOrDefault(a => a != Opcao);
        if (outra != null)
        {
            Falar("argumento desconhecido: " + outra + " (uso: DorveFen.exe " + Opcao + ")");
            Ativo = false;
            return Argumentos;
        }
        Falar("abrindo o DorveFen sem janela");
        return -1;
    }

    static bool console;
    static readonly object lkFala = new();

    /// <summary>Diz uma linha a quem começou a verificação: o processo não tem janela nem console
    /// próprios, então a linha vai para a saída herdada ou para o console de quem chamou. Vai
    /// também para o log.</summary>
    public static void Falar(string texto)
    {
        lock (lkFala)
        {
            if (!console)
            {
                console = true;
                // Saída redirecionada (um script): já está herdada. Senão, o console de quem chamou.
                try { if (!Console.IsOutputRedirected) AttachConsole(ATTACH_PARENT_PROCESS); } catch { }
            }
            try { Console.Out.WriteLine(texto); Console.Out.Flush(); } catch { }
        }
        MainForm.Log("verificação: " + texto);
    }

    /// <summary>A janela principal na verificação: fora da barra de tarefas, invisível e sem tomar
    /// a tela (o CreateParams da MainForm a faz sem ativar e transparente ao mouse). Chamada no
    /// construtor, antes do handle: só propriedades.</summary>
    public static void Aplicar(Form f)
    {
        if (!Ativo) return;
        f.ShowInTaskbar = false;
        f.StartPosition = FormStartPosition.Manual;
        f.Location = new System.Drawing.Point(0, 0);
        f.Opacity = 0;
    }

    const int WM_MOUSEACTIVATE = 0x0021, MA_NOACTIVATE = 3, WM_WINDOWPOSCHANGING = 0x0046, SWP_NOACTIVATE = 0x0010;

    /// <summary>Mensagens da janela na verificação: clique não ativa, e nenhuma mudança de posição a
    /// ativa. true = tratada (m.Result já posto).</summary>
    public static bool TratarMensagem(ref Message m)
    {
        if (m.Msg == WM_MOUSEACTIVATE) { m.Result = MA_NOACTIVATE; return true; }
        if (m.Msg == WM_WINDOWPOSCHANGING && m.LParam != 0)
        {
            // WINDOWPOS.flags fica depois de hwnd, hwndInsertAfter, x, y, cx e cy.
            int off = 2 * IntPtr.Size + 4 * sizeof(int);
            Marshal.WriteInt32(m.LParam, off, Marshal.ReadInt32(m.LParam, off) | SWP_NOACTIVATE);
        }
        return false;
    }

    /// <summary>Rotas que abrem janela ou diálogo, reiniciam ou saem da conta.</summary>
    static readonly HashSet<string> Proibidas = new(StringComparer.Ordinal)
    {
        "apres/pick", "apres/open", "apres/focus", "apres/audio-mixer", "apres/midias/escolher", "apres/midias/loja",
        "evento/pickimg", "evento/pickdir", "evento/relatorio", "evento/abrirpasta", "mesa/registro/exportar",
        "midias/procurar", "dxv/escolher", "dxv/alley", "fxopen",
        "motor/video-escolher", "motor/relatorio", "motor/relatorio-abrir", "motor/audio-mixer-windows",
        "motor/saida", "motor/testar", "motor/trazer",
        "exedl/open", "open-settings", "open-download", "logout",
        "displays/identificar", "mapping/mostrar", "rzrestart", "rzopen", "rzpick",
        "palco/janela", "palco/firewall", "banco/pasta",
        "nova/rcfg", "nova/usb/pasta-drivers", "nova/usb/referencia", "nova/usb/devolver", "nova/usb/devolver-a", "nova/usb/parar-servico",
    };
    static readonly string[] ProibidasPrefixo = { "arquivo/", "unico/", "novalct/" };

    /// <summary>Na verificação recusa as rotas que abrem janela ou diálogo, reiniciam ou saem da
    /// conta. Fora dela não recusa nada.</summary>
    public static bool RotaProibida(string rota)
        => Ativo && (Proibidas.Contains(rota) || ProibidasPrefixo.Any(rota.StartsWith));

    /// <summary>As rotas que a verificação percorre: só leituras que não abrem nada e não usam a
    /// rede.</summary>
    static readonly (string Method, string Rota)[] Percurso =
    {
        ("GET", "license"), ("GET", "status"), ("GET", "sistema/uso"), ("GET", "sistema/otimizar"),
        ("GET", "show"), ("GET", "telacheia"), ("GET", "displays"), ("GET", "dxv/estado"),
        ("GET", "prefs/recursos-teste"), ("GET", "prefs/camada-sempre"), ("GET", "mesa/estado"), ("GET", "mesa/modelos"),
        ("GET", "rzfiles"), ("GET", "rzprefs"), ("GET", "rzinfo"), ("GET", "motionspout"),
        ("GET", "motor/estado"), ("GET", "motor/atalho"), ("GET", "motor/atalho-blackout"), ("GET", "exedl"),
    };

    /// <summary>Fora da verificação não faz nada. Nela, espera a página carregar, roda o percurso
    /// fora da thread da janela e fecha o app com o código do resultado.</summary>
    public static void IniciarAutoTeste(MainForm f, CoreWebView2 cw, Func<string, string, JsonElement, object?> helper)
    {
        if (!Ativo) return;
        var carregou = 0;
        cw.NavigationCompleted += (_, a) =>
        {
            if (Interlocked.Exchange(ref carregou, 1) != 0) return;
            Falar("página carregada" + (a.IsSuccess ? "" : " (" + a.HttpStatusCode + ")"));
            Task.Run(() => Encerrar(f, Percorrer(helper)));
        };
    }

    /// <summary>Passa por cada rota do percurso, diz a resposta e confere o atalho global, a amostra
    /// da máquina e o relatório do motor. Devolve 0 ou 1.</summary>
    static int Percorrer(Func<string, string, JsonElement, object?> helper)
    {
        var falhas = 0;
        foreach (var (method, rota) in Percurso)
        {
            try
            {
                var r = helper(method, rota, default);
                if (r == null) falhas++;
                Falar($"{method} {rota}: {(r == null ? "sem resposta" : JsonSerializer.Serialize(r))}");
            }
            catch (Exception e) { falhas++; Falar($"{method} {rota}: ERRO {e.Message}"); }
        }
        falhas += Conferir("atalho global", () =>
        {
            using var a = new AtalhoGlobal("atalho global (verificação)");
            using var disparou = new ManualResetEventSlim();
            a.Disparou = _ => disparou.Set();
            return a.Simular() && disparou.Wait(3000) ? $"disparos {a.Disparos}" : null;
        });
        falhas += Conferir("uso da máquina", () => Maquina.AmostraUnica() is { } u ? JsonSerializer.Serialize(u) : null);
        falhas += Conferir("relatório do motor", () =>
            MotorMesa.MontarRelatorio(MotorPonte.Atual, JsonDocument.Parse("{}").RootElement, out _)["resumo"]?.GetValue<string>());
        Falar(falhas == 0 ? "tudo respondeu" : $"{falhas} falha(s)");
        return falhas == 0 ? Ok : Falhou;
    }

    /// <summary>Uma conferência avulsa: o texto é a resposta; null ou exceção conta uma falha.</summary>
    static int Conferir(string nome, Func<string?> f)
    {
        try
        {
            var r = f();
            Falar(nome + ": " + (r ?? "sem resposta"));
            return r == null ? 1 : 0;
        }
        catch (Exception e) { Falar(nome + ": ERRO " + e.Message); return 1; }
    }

    static void Encerrar(MainForm f, int codigo)
    {
        Environment.ExitCode = codigo;
        // Fechar a janela principal termina o Application.Run; o processo sai com o código.
        try { f.BeginInvoke(() => f.Close()); } catch { Environment.Exit(codigo); }
    }

    const int ATTACH_PARENT_PROCESS = -1;
    [DllImport("kernel32.dll")] static extern bool AttachConsole(int pid);
}
