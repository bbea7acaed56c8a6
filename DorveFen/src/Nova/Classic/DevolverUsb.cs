using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.Json;

namespace DorveFen.Nova.Classic;

/// <summary>
/// DevolverUsb
/// Solta o USB do controle da NovaStar para o DorveFen e o devolve depois.
/// Encerra os processos da Nova que seguram o USB, anota o que encerrou e
/// grava a lista em arquivo. Reabre os mesmos programas quando o usuário
/// devolve, ao fechar o DorveFen ou, se ele caiu, na abertura seguinte.
/// Também deixa o usuário escolher a qual instalação (V-Can ou NovaLCT)
/// devolver o USB.
/// </summary>
public static class DevolverUsb
{
    private const uint ProcessQueryLimited = 0x1000;
    private const uint TokenQuery = 8;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint acesso, bool herdar, int pid);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr h);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryFullProcessImageName(IntPtr h, int flags, StringBuilder nome, ref int tam);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr h, uint acesso, out IntPtr token);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(IntPtr token, int classe, out int valor, int tam, out int devolvido);

    // NomesProgramasNova consolida os nomes de programa da Nova que rodam nesta sessão:
    // NovaLCT, V-Can, MonitorDaemon e NovaMonitorManager. Usar onde o código
    // só precisa saber se algo é da Nova, sem distinguir LCT de V-Can.
    public static readonly string[] NomesProgramasNova = new[]
    {
        "NovaLCT", "NovaLCT_semadmin", "V-Can", "VCan", "V_Can",
        "MonitorDaemon",
        "NovaMonitorManager",
        "LCT_XCenter",
    };

    public static bool EhProgramaNova(string nome)
        => !string.IsNullOrEmpty(nome) && NomesProgramasNova.Any(x => string.Equals(x, nome, StringComparison.OrdinalIgnoreCase));

    // --- Regra de ouro: o que eu lembro dos encerramentos de programas -----

    public sealed record ProcUsb(string Nome, int Pid, bool MinhaSessao, string Caminho, string Args, bool Elevado, int PaiPid = 0, string PaiNome = "", string PaiCaminho = "");
    public sealed record Anotado(string Nome, string Caminho, string Args, bool Elevado, DateTime Quando);
    public sealed record ResultadoLiberar(List<string> Encerrados, List<string> Falhou, List<string> DeOutro);
    public sealed record ResultadoDevolver(bool Ok, bool Nada, List<string> Reabertos, List<string> JaRodando, bool PrecisaAdmin, bool Cancelado, string Erro);
    public sealed record Reabridor(string Tipo, string Nome, string Detalhe, int Pid = 0);
    public sealed record Aberto(string Nome, int Pid, string Caminho, DateTime Quando);
    private sealed record Guardado(List<Anotado> Encerrados, List<Aberto> Abertos);
    public sealed record Servidor(string Nome, int Pid, string Caminho, string Pasta, bool MinhaSessao, bool AbertoPeloDorveFen);
    public sealed record ResultadoDevolverA(bool Ok, string Erro, List<string> Encerrados, List<Servidor> Ficou, bool PrecisaAdmin, bool Cancelado, string Programa = "", string Outro = "");

    /// <summary>
    /// These hooks can be swapped out. By default Servicos, Tarefas and Registro find nothing, and
    /// SoDorveFen is false.
    /// </summary>
    public static Func<IReadOnlyList<string>> Nomes = () => Suportados.ProcessosQueSeguramUsb;
    public static Func<string, List<ProcUsb>> Listar = ListarPeloProcess;
    public static Func<int, string, string?> Encerrar = EncerrarPeloPid;
    public static Func<string, string, bool, (bool ok, string erro, bool precisaAdmin, bool cancelado)> Abrir = AbrirPeloWindows;
    public static Func<string, bool> Existe = System.IO.File.Exists;
    public static Func<bool> EuAdmin = SouAdmin;
    public static Action<int> Dormir = ms => System.Threading.Thread.Sleep(ms);
    public static Action<string> Log = m => { try { MainForm.Log(m); } catch { } };

    public static Func<List<Reabridor>> ProgramasNova = ProgramasPeloProcess;
    public static Func<List<Reabridor>> Servicos = () => new List<Reabridor>();
    public static Func<List<Reabridor>> Tarefas = () => new List<Reabridor>();
    public static Func<List<Reabridor>> Registro = () => new List<Reabridor>();
    public static Func<bool> SoDorveFen = () => false;

    // Reabertura do NovaLCT/V-Can é assíncrona: espera antes de conferir.
    public static int EsperaVoltarMs = 3000;

    private static readonly object _trava = new object();
    private static readonly List<Anotado> _anotados = new List<Anotado>();
    private static readonly List<Aberto> _abertos = new List<Aberto>();

    // Arquivo onde a lista do que encerramos sobrevive a uma queda do DorveFen.
    public static Func<string?> ArquivoAnotados = () => null;

    private static void Gravar()
    {
        var arquivo = ArquivoAnotados();
        // By default no file is set, so the list lives only in memory and cannot survive a crash.
        if (arquivo == null) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(arquivo)!);
            // Callers hold _trava. The lists are copied so the snapshot written is consistent.
            File.WriteAllText(arquivo, JsonSerializer.Serialize(new Guardado(_anotados.ToList(), _abertos.ToList()),
                new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex)
        {
            Log?.Invoke($"nova/usb: não gravei {arquivo}: {ex.Message}");
        }
    }

    public static void Carregar()
    {
        var arquivo = ArquivoAnotados();
        if (arquivo == null || !File.Exists(arquivo)) return;
        try
        {
            // JSON "null" gives null. Null lists inside a readable file are treated as empty
            // below.
            var guardado = JsonSerializer.Deserialize<Guardado>(File.ReadAllText(arquivo));
            if (guardado == null) return;
            lock (_trava)
            {
                // Entries merge by name plus path, ignoring case. When both exist, the one already
                // in memory wins over the file.
                foreach (var a in guardado.Encerrados ?? new List<Anotado>())
                {
                    if (!_anotados.Any(x => Mesmo(x, a.Nome, a.Caminho)))
                        _anotados.Add(a);
                }
                foreach (var a in guardado.Abertos ?? new List<Aberto>())
                {
                    // Launched processes are deduplicated by PID alone.
                    if (!_abertos.Any(x => x.Pid == a.Pid))
                        _abertos.Add(a);
                }
            }
            if (_anotados.Count > 0)
                Log?.Invoke($"nova/usb: do arquivo {arquivo}: a devolver {string.Join(", ", _anotados.Select(a => a.Nome + " " + a.Caminho))}");
        }
        catch (Exception ex)
        {
            Log?.Invoke($"nova/usb: não li {arquivo}: {ex.Message}");
        }
    }

    // Na abertura: se o DorveFen caiu segurando o USB, devolve o que ficou anotado.
    public static ResultadoDevolver? DevolverPendenteNaAbertura()
    {
        List<Anotado> pendentes;
        // The list is copied under the lock, and the lock is not held while logging or deciding.
        lock (_trava) pendentes = _anotados.ToList();
        if (pendentes.Count == 0) return null;
        var lista = string.Join(", ", pendentes.Select(a => a.Nome + " " + a.Caminho));
        // In this mode the list is kept on disk, so the hand-back happens on close instead of now.
        if (SoDorveFen())
        {
            Log?.Invoke($"nova/usb: pendência de uma queda anterior ({lista}); \"Só DorveFen\" ligado: sigo segurando o USB e devolvo ao fechar");
            return null;
        }
        var r = Devolver(false, "ao abrir o DorveFen");
        Log?.Invoke($"nova/usb: o DorveFen fechou de forma anormal; devolvi o USB à NovaStar ao abrir ({lista})"
            + (r.Reabertos.Count > 0 ? "; reabertos [" + string.Join(", ", r.Reabertos) + "]" : "")
            + (r.JaRodando.Count > 0 ? "; já rodando [" + string.Join(", ", r.JaRodando) + "]" : "")
            + (r.Ok ? "" : "; ficou pendente" + (r.Erro != "" ? ": " + r.Erro : "")));
        return r;
    }

    private static bool Mesmo(Anotado a, string nome, string caminho)
        => string.Equals(a.Nome, nome, StringComparison.OrdinalIgnoreCase)
           && string.Equals(a.Caminho, caminho, StringComparison.OrdinalIgnoreCase);

    public static bool Pendente
    {
        get { lock (_trava) return _anotados.Count > 0; }
    }

    public static IReadOnlyList<Anotado> Anotados
    {
        get { lock (_trava) return _anotados.ToList(); }
    }

    public static bool PrecisaAdmin { get; private set; }

    public static void Esquecer()
    {
        lock (_trava)
        {
            _anotados.Clear();
            _abertos.Clear();
            PrecisaAdmin = false;
            Gravar();
        }
    }

    // Há anotado que não sabemos de qual pasta era: o usuário escolhe a qual programa devolver.
    public static bool PrecisaEscolher
    {
        get
        {
            lock (_trava)
                return _anotados.Any(a => !EhProxy(a.Nome) && (a.Caminho == "" || !Existe(a.Caminho)));
        }
    }

    public static IReadOnlyList<Aberto> AbertosPeloDorveFen
    {
        get { lock (_trava) return _abertos.ToList(); }
    }

    private static bool EhProxy(string nome) => nome.StartsWith("marsproxy", StringComparison.OrdinalIgnoreCase);

    public static List<Reabridor> QuemReabre(List<ProcUsb> voltaram)
    {
        var achados = new List<Reabridor>();
        foreach (var p in voltaram)
        {
            // A parent that is missing, that itself holds the USB, or that is the shell or the
            // service host does not show who relaunched, so it is skipped.
            if (string.IsNullOrEmpty(p.PaiNome) || Suportados.SeguraUsb(p.PaiNome)
                || p.PaiNome.Equals("explorer", StringComparison.OrdinalIgnoreCase)
                || p.PaiNome.Equals("services", StringComparison.OrdinalIgnoreCase))
                continue;
            Ajuntar(new Reabridor(EhProgramaNova(p.PaiNome) ? "programa" : "processo", p.PaiNome, p.PaiCaminho, p.PaiPid), achados);
        }

        foreach (var buscar in new Func<List<Reabridor>>[] { ProgramasNova, Servicos, Tarefas, Registro })
        {
            // Each source gets its own try, so one failing source leaves the others' results in.
            try { foreach (var r in buscar()) Ajuntar(r, achados); }
            catch { /* uma fonte fora do ar não pode esconder as outras */ }
        }
        return achados;
    }

    private static void Ajuntar(Reabridor r, List<Reabridor> achados)
    {
        // The key is type, name and PID. The same name under different PIDs is listed once per
        // PID.
        if (!achados.Any(x => x.Tipo == r.Tipo && string.Equals(x.Nome, r.Nome, StringComparison.OrdinalIgnoreCase) && x.Pid == r.Pid))
            achados.Add(r);
    }

    public static List<Reabridor> ProgramasAbertos(bool segura)
    {
        if (!segura) return new List<Reabridor>();
        try
        {
            // GroupBy+First: cada processo conta uma vez.
            return ProgramasNova()
                .Where(r => r.Pid > 0 && EhProgramaNova(r.Nome))
                .GroupBy(r => r.Pid).Select(g => g.First()).ToList();
        }
        catch { return new List<Reabridor>(); }
    }

    private static List<ProcUsb> ListarPeloProcess(string nome)
    {
        var res = new List<ProcUsb>();
        int minha;
        // Processes in other sessions are flagged as not ours, and Liberar and DevolverA never
        // stop those.
        using (var eu = Process.GetCurrentProcess()) minha = eu.SessionId;
        Process[] ps;
        try { ps = Process.GetProcessesByName(nome); } catch { return res; }
        foreach (var p in ps)
        {
            using (p)
            {
                try
                {
                    // This lister always sets Args to "" and leaves the parent fields at their
                    // defaults. Entries from it are therefore relaunched without arguments, and
                    // QuemReabre's parent step skips them.
                    res.Add(new ProcUsb(p.ProcessName, p.Id, p.SessionId == minha,
                                     CaminhoDe(p.Id) ?? "", "", Elevado(p.Id)));
                }
                catch { /* processo sumiu */ }
            }
        }
        return res;
    }

    private static List<Reabridor> ProgramasPeloProcess()
    {
        var achados = new List<Reabridor>();
        int minha;
        using (var eu = Process.GetCurrentProcess()) minha = eu.SessionId;
        foreach (var nome in NomesProgramasNova)
        {
            Process[] ps;
            try { ps = Process.GetProcessesByName(nome); } catch { continue; }
            foreach (var p in ps)
            {
                using (p)
                {
                    try
                    {
                        if (p.SessionId == minha)
                            achados.Add(new Reabridor("programa", p.ProcessName, CaminhoDe(p.Id) ?? "", p.Id));
                    }
                    catch { /* processo sumiu */ }
                }
            }
        }
        return achados;
    }

    private static string? EncerrarPeloPid(int pid, string nome)
    {
        try
        {
            using var p = Process.GetProcessById(pid);
            // The PID may now belong to another program. A name mismatch means the old process is
            // already gone, so nothing is killed and no error is reported.
            if (!string.Equals(p.ProcessName, nome, StringComparison.OrdinalIgnoreCase))
                return null;               // o PID virou outra coisa: se foi
                                           // sozinho é o que queremos, não erro
            p.Kill();
            // The wait result is ignored. After 4 s the call reports success even if the process
            // has not exited yet.
            p.WaitForExit(4000);
            return null;
        }
        catch (ArgumentException) { return null; }
        catch (Exception ex) { return ex.Message; }
    }

    private static (bool ok, string erro, bool precisaAdmin, bool cancelado) AbrirPeloWindows(string caminho, string args, bool comAdmin)
    {
        var pasta = Path.GetDirectoryName(caminho) ?? "";
        try
        {
            if (comAdmin)
            {
                var si = new ProcessStartInfo(caminho, args)
                {
                    UseShellExecute = true,
                    Verb = "runas",
                    WorkingDirectory = pasta,
                    WindowStyle = ProcessWindowStyle.Hidden,
                };
                // Success here only means the elevated launch was handed to the shell. Whether the
                // program stays up is checked by the caller.
                using (Process.Start(si)) { /* o processo de verdade é do UAC */ }
                return (true, "", false, false);
            }
            using var p = Process.Start(new ProcessStartInfo(caminho, args)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = pasta,
                Environment = { ["__COMPAT_LAYER"] = "RunAsInvoker" },
            });
            return p != null
                ? (true, "", false, false)
                : (false, "o Windows não abriu o programa", false, false);
        }
        catch (System.ComponentModel.Win32Exception w) when (w.NativeErrorCode == 1223)
        {
            return (false, "pedido de administrador cancelado", false, true);  // nunca clicar Sim por nós
        }
        catch (System.ComponentModel.Win32Exception w) when (w.NativeErrorCode == 740)
        {
            return (false, "precisa de administrador", true, false);   // ERROR_ELEVATION_REQUIRED
        }
        catch (Exception ex) { return (false, ex.Message, false, false); }
    }

    // Caminho do executável de um processo, ou null se o Windows não deixar.
    public static string? CaminhoDe(int pid)
    {
        var h = OpenProcess(ProcessQueryLimited, false, pid);
        if (h == IntPtr.Zero) return null;
        try
        {
            var nome = new StringBuilder(1024);
            int tam = nome.Capacity;
            // tam goes in as the buffer capacity and comes back as the number of characters
            // written. A path longer than 1024 characters makes the call fail, which returns null.
            return QueryFullProcessImageName(h, 0, nome, ref tam) ? nome.ToString(0, tam) : null;
        }
        finally { CloseHandle(h); }
    }

    // Elevado(pid): true quando o processo roda com o token elevado (o tipo
    // "completo" do UAC). Sempre para o processo em si, não para o PAI: quem
    // chama passa o PID dele. Se o Windows recusar a leitura, responde que é
    // elevado quando nós não somos administrador: na dúvida, pedir
    // administrador é melhor que abrir sem e ver o programa falhar em silêncio.
    public static bool Elevado(int pid)
    {
        var h = OpenProcess(ProcessQueryLimited, false, pid);
        if (h == IntPtr.Zero) return !SouAdmin();   // não consegui abrir o processo
        try
        {
            if (!OpenProcessToken(h, TokenQuery, out var token))
                return !SouAdmin();                 // sem acesso ao token: mesma resposta
            try
            {
                return GetTokenInformation(token, 20 /* TokenElevation */, out var elevado, 4, out _)
                       && elevado != 0;
            }
            finally { CloseHandle(token); }
        }
        finally { CloseHandle(h); }
    }

    private static bool SouAdmin()
    {
        try
        {
            using var eu = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(eu).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch { return false; }
    }

    /// <summary>
    /// Instalado: um servidor da Nova instalado neste PC, com o programa
    /// (V-Can ou NovaLCT) e o caminho do MarsServerProvider.exe dele.
    /// </summary>
    public sealed record Instalado(string Programa, string Caminho);

    // Nomes dos processos que rodam a partir da pasta de um programa da Nova.
    public static readonly string[] NomesDaPasta = {
        "MarsServerProvider", "marsproxy", "MarsServerProvider.vshost",
        "MonitorDaemon"
    };

    public static Func<IEnumerable<Instalado>> Candidatos = CandidatosPadrao;

    private static IEnumerable<Instalado> CandidatosPadrao()
    {
        // SpecialFolder e não a variável APPDATA fixa em \Roaming.
        var app = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var x86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        var pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        yield return new Instalado("V-Can", Path.Combine(x86, "Nova Star", "V-Can", "Bin", "MarsServerProvider", "MarsServerProvider.exe"));
        yield return new Instalado("V-Can", Path.Combine(pf, "Nova Star", "V-Can", "Bin", "MarsServerProvider", "MarsServerProvider.exe"));
        yield return new Instalado("NovaLCT", Path.Combine(app, "Nova Star", "NovaLCT", "Bin", "MarsServerProvider", "MarsServerProvider.exe"));
        yield return new Instalado("NovaLCT", Path.Combine(x86, "Nova Star", "NovaLCT", "Bin", "MarsServerProvider", "MarsServerProvider.exe"));
        yield return new Instalado("NovaLCT", Path.Combine(pf, "Nova Star", "NovaLCT", "Bin", "MarsServerProvider", "MarsServerProvider.exe"));
    }

    public static List<Instalado> Instalados()
        => Candidatos().Where(c => Existe(c.Caminho))
            .GroupBy(c => c.Programa).Select(g => g.First()).ToList();

    /// <summary>
    /// Pasta de um servidor pelo caminho do .exe: a do V-Can, a do NovaLCT,
    /// outra pasta ou não lida.
    /// </summary>
    public static string Pasta(string? caminho)
    {
        // O caminho pode chegar com "/": normaliza antes de procurar a pasta.
        var c = (caminho ?? "").Replace('/', '\\');
        // The first folder marker found wins. A path containing both markers gets the first label.
        if (c.Contains(@"\V-Can\", StringComparison.OrdinalIgnoreCase)) return "pasta do V-Can";
        if (c.Contains(@"\NovaLCT\", StringComparison.OrdinalIgnoreCase)) return "pasta do NovaLCT";
        return c == "" ? "pasta não lida" : "outra pasta";
    }

    private static List<ProcUsb> SafeListar(string nome)
    {
        try { return Listar(nome); }
        catch { return new List<ProcUsb>(); }
    }

    private static void AnotarAberto(string nome, string caminho)
    {
        try
        {
            foreach (var p in Listar(nome).Where(p => p.MinhaSessao && string.Equals(p.Caminho, caminho, StringComparison.OrdinalIgnoreCase)))
            {
                if (!_abertos.Any(x => x.Pid == p.Pid))
                    _abertos.Add(new Aberto(nome, p.Pid, caminho, DateTime.Now));
            }
        }
        catch { /* nada conhecido: o "Ficou rodando" cobre */ }
    }

    /// <summary>
    /// Os servidores que seguram o USB agora, com a pasta de cada um e se
    /// foi o DorveFen quem o abriu.
    /// </summary>
    public static List<Servidor> Servidores()
    {
        var abertos = AbertosPeloDorveFen;
        return Segurando().Select(p => new Servidor(p.Nome, p.Pid, p.Caminho,
            Pasta(p.Caminho), p.MinhaSessao,
            abertos.Any(a => a.Pid == p.Pid))).ToList();
    }

    // Encerra os que seguram o USB na nossa sessão e anota cada um para reabrir.
    public static ResultadoLiberar Liberar()
    {
        var todos = Segurando();
        // Only processes in our session are stopped. The others are only named in the result.
        var meus = todos.Where(p => p.MinhaSessao).ToList();
        var deOutro = todos.Where(p => !p.MinhaSessao).Select(p => p.Nome).Distinct().ToList();
        var encerrados = new List<string>();
        var falhou = new List<string>();
        // o proxy primeiro
        foreach (var p in meus.OrderBy(p => EhProxy(p.Nome) ? 0 : 1))
        {
            var erro = Encerrar(p.Pid, p.Nome);
            if (erro != null)
            {
                falhou.Add(p.Nome + ": " + erro);
            }
            else
            {
                encerrados.Add(p.Nome);
                lock (_trava)
                {
                    if (!_anotados.Any(a => Mesmo(a, p.Nome, p.Caminho)))
                        _anotados.Add(new Anotado(p.Nome, p.Caminho, p.Args, p.Elevado, DateTime.Now));
                    // A stopped PID can no longer count as launched by this app.
                    _abertos.RemoveAll(a => a.Pid == p.Pid);
                    Gravar();
                }
            }
        }
        // The admin flag is cleared only when at least one process was actually stopped.
        if (encerrados.Count > 0) PrecisaAdmin = false;
        Log?.Invoke("nova/usb: liberar USB a pedido do usuário: encerrados [" + string.Join(", ", encerrados) + "]"
            + (falhou.Count > 0 ? "; falhou [" + string.Join("; ", falhou) + "]" : "")
            + (deOutro.Count > 0 ? "; de outra sessão (não mexi) [" + string.Join(", ", deOutro) + "]" : "")
            + "; reabro ao terminar: " + string.Join(", ", Anotados.Select(a => a.Nome + (a.Args != "" ? " " + a.Args : ""))));
        return new ResultadoLiberar(encerrados, falhou, deOutro);
    }

    // Reabre o que foi anotado ao liberar, com os mesmos argumentos.
    public static ResultadoDevolver Devolver(bool comAdmin = false, string motivo = "")
    {
        lock (_trava)
        {
            if (_anotados.Count == 0)
            {
                PrecisaAdmin = false;
                return new ResultadoDevolver(true, true, new List<string>(), new List<string>(), false, false, "");
            }
            if (SoDorveFen())
            {
                Log?.Invoke("nova/usb: \"Só DorveFen\" ligada: não reabro " + string.Join(" + ", _anotados.Select(a => a.Nome))
                    + (motivo != "" ? " (" + motivo + ")" : ""));
                // This mode drops the list without relaunching. It also saves the empty list, so
                // the next start finds nothing pending.
                _anotados.Clear();
                PrecisaAdmin = false;
                Gravar();
                return new ResultadoDevolver(true, true, new List<string>(), new List<string>(), false, false, "");
            }
            var reabertos = new List<string>();
            var jaRodando = new List<string>();
            var erros = new List<string>();
            bool precisaAdm = false, cancelado = false;
            // o proxy por último: espera o servidor subir antes dele
            foreach (var k in _anotados.OrderBy(x => EhProxy(x.Nome) ? 1 : 0).ToList())
            {
                // This runs only if a server was reopened in this pass. It waits up to 10 × 300 ms
                // = 3 s for a same-named proxy in our session, so one that returns on its own
                // lands in "already running" instead of being opened twice.
                if (EhProxy(k.Nome) && reabertos.Count > 0)
                {
                    for (int n = 0; n < 10 && !Rodando(k.Nome); n++)
                        Dormir(300);
                }
                // The match is by name in our session only, not by path or args. Any process with
                // that name counts as back, and its entry is dropped.
                if (RodandoComo(k))
                {
                    jaRodando.Add(k.Nome);
                    _anotados.Remove(k);
                }
                else if (k.Caminho == "" || !Existe(k.Caminho))
                {
                    // A proxy with no usable path is dropped silently. Any other entry stays
                    // recorded with an error, which keeps PrecisaEscolher true until the user
                    // picks a folder through DevolverA.
                    if (EhProxy(k.Nome))
                        _anotados.Remove(k);
                    else
                        erros.Add("não sei de qual pasta era o " + k.Nome + " encerrado: escolha a qual programa devolver");
                }
                else
                {
                    var caminho = k.Caminho;
                    var (ok, erro, admin, canc) = Abrir(caminho, k.Args, comAdmin);
                    // A declined prompt stops the loop. This entry and all later ones stay
                    // recorded, and nothing more is launched.
                    if (canc)
                    {
                        cancelado = true;
                        break;
                    }
                    if (!ok)
                    {
                        // && binds tighter than ||. Admin is needed when Windows said so, or when
                        // the stopped process was elevated and neither the request nor this
                        // process has admin.
                        if (admin || k.Elevado && !comAdmin && !EuAdmin())
                            precisaAdm = true;
                        else
                            erros.Add(k.Nome + ": " + erro);
                    }
                    else
                    {
                        // Gives a launched program 1.5 s to either stay up or exit before the
                        // check.
                        Dormir(1500);
                        if (!RodandoComo(k))
                        {
                            if (k.Elevado && !comAdmin && !EuAdmin())
                                precisaAdm = true;
                            else
                                erros.Add(k.Nome + " abriu e fechou sozinho");
                        }
                        else
                        {
                            reabertos.Add(k.Nome);
                            _anotados.Remove(k);
                            AnotarAberto(k.Nome, caminho);
                        }
                    }
                }
            }
            // The admin flag is kept only while something is still waiting to be reopened.
            PrecisaAdmin = precisaAdm && _anotados.Count > 0;
            Gravar();
            var erroTexto = string.Join("; ", erros);
            Log?.Invoke($"nova/usb: devolver o USB ao NovaLCT{(motivo != "" ? " (" + motivo + ")" : "")}{(comAdmin ? " como administrador" : "")}: reabertos [{string.Join(", ", reabertos)}]"
                + (jaRodando.Count > 0 ? "; já rodando [" + string.Join(", ", jaRodando) + "]" : "")
                + (PrecisaAdmin ? "; precisa de administrador" : "")
                + (cancelado ? "; UAC cancelado" : "")
                + (erroTexto != "" ? "; " + erroTexto : ""));
            // Ok means every entry was reopened or found running. Entries with errors, or left
            // after a cancel, remain recorded and are saved.
            return new ResultadoDevolver(_anotados.Count == 0, false, reabertos, jaRodando, PrecisaAdmin, cancelado, erroTexto);
        }
    }

    // Ao fechar: solta a conexão do DorveFen e devolve o USB, sem travar o fechamento.
    public static void AoFecharApp(Action soltar)
    {
        // The app's own connection is dropped before the hand-back. A failure here is logged and
        // does not stop the hand-back.
        try { soltar(); }
        catch (Exception ex) { Log?.Invoke("nova/usb: ao fechar, não soltou a conexão: " + ex.Message); }
        try
        {
            if (Pendente)
                Task.Run(() => Devolver(false, "ao fechar o DorveFen")).Wait(TimeSpan.FromSeconds(8));
        }
        catch (Exception ex) { Log?.Invoke("nova/usb: ao fechar, não devolveu o USB: " + ex.Message); }
    }

    public static ResultadoDevolverA DevolverA(string caminho, bool comAdmin = false)
    {
        lock (_trava)
        {
            var instalados = Instalados();
            var esc = instalados.FirstOrDefault(i => string.Equals(i.Caminho, caminho, StringComparison.OrdinalIgnoreCase));
            // A path that is not an existing install stops nothing and returns the current
            // servers.
            if (esc == null) return new ResultadoDevolverA(false, "Escolha o V-Can ou o NovaLCT instalado neste PC.", new List<string>(), Servidores(), false, false);
            var encerrados = new List<string>();
            var falhas = new List<string>();
            var minha = "pasta do " + esc.Programa;
            // Any program other than the first label maps to it. Candidatos yields only these two
            // labels.
            var outro = esc.Programa == "V-Can" ? "NovaLCT" : "V-Can";  // o outro programa
            // False sorts before true, so servers this app opened from other folders come first.
            // Those already in the chosen folder are skipped just below, so only the ones
            // elsewhere get stopped.
            foreach (var a in _abertos.ToList().OrderBy(x => Pasta(x.Caminho) == minha))
            {
                if (Pasta(a.Caminho) == minha) continue;              // é nosso: não mexemos
                if (Encerrar(a.Pid, a.Nome) == null)
                {
                    encerrados.Add($"{a.Nome} (PID {a.Pid}, {Pasta(a.Caminho)})");
                    _abertos.Remove(a);
                }
            }
            // E os do outro que apareceram por si (que a gente não abriu):
            // a pasta que manda, não o _abertos.
            foreach (var nome in NomesDaPasta)
                foreach (var p in SafeListar(nome).Where(p => p.MinhaSessao && Pasta(p.Caminho) == "pasta do " + outro))
                {
                    var erro = Encerrar(p.Pid, p.Nome);
                    if (erro == null)
                    {
                        encerrados.Add($"{p.Nome} (PID {p.Pid}, pasta do {outro})");
                        _abertos.RemoveAll(a => a.Pid == p.Pid);
                    }
                    else falhas.Add($"{p.Nome} (PID {p.Pid}): {erro}");
                }

            bool precisaAdm = false, cancelado = false;
            string erroReabrir = "";

            // Só abre o servidor da pasta escolhida se ele ainda não roda na nossa sessão.
            if (!SafeListar("MarsServerProvider").Any(p => p.MinhaSessao && Pasta(p.Caminho) == minha))
            {
                // Args recorded for exactly this path are reused, otherwise the launch runs with
                // none.
                var args = _anotados.FirstOrDefault(a => string.Equals(a.Caminho, esc.Caminho, StringComparison.OrdinalIgnoreCase))?.Args ?? "";
                var (okA, erroA, admA, canA) = Abrir(esc.Caminho, args, comAdmin);
                if (canA) cancelado = true;
                else if (!okA) { precisaAdm = admA; erroReabrir = erroA; }
                else
                {
                    Dormir(1500);          // dá tempo do servidor subir antes de anotar
                    AnotarAberto("MarsServerProvider", esc.Caminho);
                }
            }
            // Stop failures become the error only when the launch itself had none. Either way the
            // request stays pending.
            if (erroReabrir == "" && falhas.Count > 0) erroReabrir = "Não encerrou: " + string.Join("; ", falhas);
            // Cancelar o UAC, precisar de admin ou falhar ao abrir deixa o pedido
            // pendente: não apaga os nomes guardados.
            if (!cancelado && erroReabrir == "" && !precisaAdm)
            {
                // Success clears every recorded entry, including entries from the other folder.
                _anotados.Clear();
                PrecisaAdmin = false;
            }
            else
            {
                PrecisaAdmin = precisaAdm;
            }
            Gravar();
            var servidores = Servidores();
            Log?.Invoke($"nova/usb: devolver o USB à NovaStar ({esc.Programa}, {esc.Caminho}) a pedido do usuário: encerrados [{string.Join(", ", encerrados)}]; rodando agora [{string.Join("; ", servidores.Select(x => $"{x.Nome} PID {x.Pid} {x.Pasta} {x.Caminho}"))}]"
                    + (erroReabrir != "" ? "; " + erroReabrir : ""));
            return new ResultadoDevolverA(!cancelado && erroReabrir == "" && !precisaAdm, cancelado ? "Pedido de administrador cancelado." : precisaAdm ? "Esse servidor pede administrador." : erroReabrir, encerrados, servidores, precisaAdm, cancelado, esc.Programa, outro);
        }
    }

    public static (List<string> Voltaram, List<Reabridor> Achados) ConferirSeVoltou()
    {
        // Waits EsperaVoltarMs (3000 ms by default) before sampling, so relaunches that are still
        // starting are caught.
        Dormir(EsperaVoltarMs);
        var voltaram = Segurando().Where(p => p.MinhaSessao).ToList();
        var nomes = voltaram.Select(p => p.Nome).Distinct().ToList();
        return (nomes, nomes.Count > 0 ? QuemReabre(voltaram) : new List<Reabridor>());
    }

    // Os que seguram o USB, de todas as sessões.
    public static List<ProcUsb> Segurando()
        => Nomes().SelectMany(nome => { try { return Listar(nome); } catch { return new List<ProcUsb>(); } }).ToList();

    // Há um processo com esse nome aberto agora na nossa sessão?
    private static bool Rodando(string nome)
    {
        try { return Listar(nome).Any(p => p.MinhaSessao); }
        catch { return false; }
    }

    // Há um processo com o nome do anotado aberto agora na nossa sessão?
    private static bool RodandoComo(Anotado a)
    {
        try { return Listar(a.Nome).Any(p => p.MinhaSessao); }
        catch { return false; }
    }
}
