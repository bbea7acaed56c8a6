namespace DorveFen.Nova.Classic;

/// <summary>
/// "Liberar o USB sozinho": a preferência que o técnico liga na tela Conexão USB.
/// Com ela ligada, o DorveFen libera o USB sem perguntar. Encerra os processos da
/// sessão que seguram o USB e fecha o programa da NovaStar que reabre o
/// MarsServerProvider. Depois tenta conectar pelo USB.
///
/// O passo que a tela roda a cada atualização devolve o que foi feito. As linhas que
/// explicam o que aconteceu vão para a linha do tempo (`Log`).
///
/// "Só DorveFen": com a conexão USB caída de verdade, o passo reconecta sozinho, no
/// máximo uma vez a cada `IntervaloReconexao`. A desconexão pedida pelo técnico
/// suspende isso até o próximo "Conectar" (`Zerar`). O DorveFen não para serviço: só
/// avisa na linha do tempo.
///
/// O exe liga os delegados antes de usar. Sem delegado nada acontece e o passo
/// devolve o resultado inerte.
/// </summary>
public static class LiberarSozinho
{
    // ---- delegados que o exe liga (ver topo do arquivo) ----
    public static Func<bool> Ligado = () => false;
    public static Func<bool> UsbPresente = () => false;
    public static Func<bool> Conectado = () => false;
    public static Func<string?> Conectar = () => "sem a ponte do exe";
    /// <summary>Fecha o programa da NovaStar pelo PID. Devolve null = fechado, ou o
    /// motivo curto de não ter fechado.</summary>
    public static Func<int, string?> FecharPrograma = _ => "sem a ponte do exe";
    /// <summary>Linha do tempo da tela.</summary>
    public static Action<string> Log = m => DevolverUsb.Log.Invoke(m);
    /// <summary>A preferência "Só DorveFen": ligada, a queda do transporte é conexão caída
    /// de verdade e pode ser reconexão sozinha.</summary>
    public static Func<bool> SoDorveFen = () => false;
    /// <summary>O transporte aberto é o USB que o DorveFen escolheu.</summary>
    public static Func<bool> ConectadoUsb = () => false;
    /// <summary>A queda da conexão é a de verdade. Falso = ainda não caiu.</summary>
    public static Func<bool> ConexaoCaiu = () => false;
    /// <summary>Agora (em UTC). O delegado deixa o teste trocar o relógio.</summary>
    public static Func<DateTime> Agora = () => DateTime.UtcNow;
    /// <summary>Prazo mínimo entre uma tentativa de reconexão e a próxima.</summary>
    public static TimeSpan IntervaloReconexao = TimeSpan.FromSeconds(10);

    /// <summary>O resultado de um passo devolvido à tela: o que foi feito, o que ficou
    /// pendente e a linha de conexão para a tela exibir.</summary>
    public sealed record Resultado(bool Agiu, List<string> Encerrados, List<string> ProgramasFechados, List<DevolverUsb.Reabridor> Pendentes, string Conexao);

    /// <summary>
    /// Starts at MinValue so the first reconnect attempt is never held back by IntervaloReconexao.
    /// </summary>
    private static DateTime ultimaTentativa = DateTime.MinValue;

    // O que o passo anterior viu.
    private static bool viuUsb;
    private static bool viuPrograma;
    private static bool estavaConectado;
    private static bool pedida;
    // "Só DorveFen": queda de conexão de verdade com a preferência ligada → reconectar
    // sozinho até o transporte voltar.
    private static bool emQueda;
    /// <summary>
    /// Guards the step state; Zerar, Passo and DesconexaoPedida all take it.
    /// </summary>
    private static readonly object trava = new();
    /// <summary>
    /// Serializes LiberarParaAbrir only; it does not take trava, so it can run alongside a step.
    /// </summary>
    private static readonly object travaAbrir = new();

    /// <summary>Esquece o que o passo anterior tinha visto e libera a próxima
    /// tentativa de reconexão na hora.</summary>
    public static void Zerar()
    {
        lock (trava)
        {
            // Clearing pedida here is what lifts the suspension after a technician disconnect.
            viuUsb = estavaConectado = pedida = emQueda = false;
            viuPrograma = false;
            ultimaTentativa = DateTime.MinValue;
        }
    }

    /// <summary>O técnico pediu a desconexão (botão "Desconectar"): a preferência sai do
    /// modo até o próximo "Conectar", que é quando o passo volta a correr.</summary>
    public static bool DesconexaoPedida { get { lock (trava) return pedida; } }

    /// <summary>Um passo: olha o que mudou desde o passo anterior e resolve. Pode ser o
    /// USB que chegou, o programa da NovaStar que saiu ou a conexão de verdade caída.
    /// `abrindo`: o "Abrir DorveFen" pediu. Aí também vale o USB que já estava na máquina
    /// sem ser uma chegada nova.</summary>
    public static Resultado Passo(bool abrindo = false)
    {
        lock (trava)
        {
            var r = new Resultado(false, new List<string>(), new List<string>(), new List<DevolverUsb.Reabridor>(), "");
            // Preferência desligada: esquece o que viu e não faz nada.
            if (!Ligado()) { viuUsb = false; viuPrograma = false; return r; }
            var tem = Conectado();
            // Connected on the previous step but not now is read as a disconnect the technician
            // asked for, which also ends any reconnect mode.
            if (estavaConectado && !tem)
            {
                pedida = true;
                emQueda = false;
                if (SoDorveFen()) Log("nova/usb: Só DorveFen: desconexão pedida pelo técnico; não reconecta sozinho até o próximo Conectar");
            }
            // Any connection seen clears the request, so reconnecting by hand re-enables the
            // automatic path.
            if (tem) pedida = false;
            estavaConectado = tem;
            var agoraTem = UsbPresente();
            // True only on the absent-to-present edge, or on every step while abrindo.
            var usbVeio = agoraTem && (!viuUsb || abrindo); viuUsb = agoraTem;
            // Programs are looked for only while the USB is present; progSaiu is the
            // open-to-closed edge.
            var agoraP = agoraTem && DevolverUsb.ProgramasAbertos(true).Count > 0; var progSaiu = viuPrograma && !agoraP; viuPrograma = agoraP;
            // Entering reconnect mode needs the USB transport still reported as connected plus a
            // real drop or a USB arrival.
            if (SoDorveFen() && !pedida && tem && ConectadoUsb() && (ConexaoCaiu() || usbVeio))
            {
                emQueda = true;
                Log("nova/usb: Só DorveFen: a conexão USB caiu; reconectando sozinho");
            }
            // Turning Só DorveFen off or a requested disconnect cancels reconnect mode.
            if (!SoDorveFen() || pedida) emQueda = false;
            if (emQueda)
            {
                // emQueda stays set, so a later step retries. Example: attempt at 12:00:00 with a
                // 10 s interval, next no earlier than 12:00:10.
                if (!agoraTem || Agora() - ultimaTentativa < IntervaloReconexao)
                    return r;
                // Stamped before the attempt, so a failed attempt still counts toward the
                // interval.
                ultimaTentativa = Agora();
                var cx = Agir("reconexão (Só DorveFen)");
                // An empty Conexao means Conectar returned null, so reconnect mode ends; a failure
                // reason keeps it on.
                if (cx.Conexao == "") emQueda = false;
                return Depois(cx);
            }
            if (Conectado()) return r;
            // Resetting viuPrograma stops a program closed during Agir from being seen as an exit
            // on the next step.
            if (usbVeio) { var cxa = Depois(Agir(abrindo ? "ao abrir o DorveFen" : "processadora ligada no USB")); viuPrograma = false; return cxa; }
            // A program exit matters only if a session process still holds the USB.
            if (progSaiu && DevolverUsb.Segurando().Any(p => p.MinhaSessao))
                return Depois(Agir("programa da NovaStar saiu e o servidor ficou"));
            return r;
        }
    }

    /// <summary>
    /// Refreshes estavaConectado after acting, so the next step compares against the state Agir
    /// left.
    /// </summary>
    private static Resultado Depois(Resultado r)
    {
        estavaConectado = Conectado();
        return r;
    }

    /// <summary>
    /// O "Abrir DorveFen" pediu. Com "Só DorveFen" ligado, o passo fecha os programas da
    /// NovaStar abertos e libera o USB dos processos da sessão antes de o DorveFen abrir.
    /// Devolve true se nada voltou sozinho depois de liberar.
    /// </summary>
    public static bool LiberarParaAbrir()
    {
        // Returns false without doing anything when Só DorveFen is off, the same value as
        // "something came back".
        if (!SoDorveFen()) return false;
        lock (travaAbrir)
        {
            var fechados = new List<string>();
            foreach (var p in DevolverUsb.ProgramasAbertos(true))
            {
                var motivo = FecharPrograma(p.Pid);
                if (motivo is null)
                    fechados.Add($"{TransporteUsb.NomeBonito(p.Nome)} (PID {p.Pid})");
                else
                    Log($"nova/usb: Só DorveFen: não fechou {p.Nome} (PID {p.Pid}): {motivo}");
            }
            // Snapshot taken before Liberar so the PIDs of ended processes can still be listed.
            var nossos = DevolverUsb.Segurando().Where(s => s.MinhaSessao).ToList();
            var libera = DevolverUsb.Liberar();
            foreach (var n in nossos.Where(s => libera.Encerrados.Contains(s.Nome)))
                fechados.Add($"{n.Nome} (PID {n.Pid})");
            var (voltaram, reabridores) = DevolverUsb.ConferirSeVoltou();
            if (fechados.Count > 0)
                Log($"nova/usb: Só DorveFen ({DateTime.Now:dd/MM HH:mm:ss}): {string.Join(" e ", fechados)} {(fechados.Count > 1 ? "fechados" : "fechado")} para conectar pelo USB (volta ao fechar o DorveFen)");
            foreach (var s in reabridores.Where(q => q.Tipo == "servico"))
                Log("nova/usb: Só DorveFen: o serviço " + s.Nome + " reabre o MarsServerProvider; o DorveFen não para serviço (use \"Parar o serviço\" na tela)");
            if (voltaram.Count > 0)
                Log("nova/usb: Só DorveFen: voltou sozinho depois de liberar: " + string.Join(", ", voltaram));
            // Failures to close a program are only logged; the result depends only on
            // ConferirSeVoltou.
            return voltaram.Count == 0;
        }
    }

    /// <summary>O passo: a preferência está ligada e o estado mudou. Se há processo da
    /// sessão segurando o USB, libera, confere se algo voltou e fecha o programa da
    /// NovaStar que o reabriu. Se fechou algum, libera de novo. Os serviços que reabrem
    /// ficam pendentes, só com o aviso. Depois tenta conectar.</summary>
    private static Resultado Agir(string motivo)
    {
        var encerrados = new List<string>();
        var fechados = new List<string>();
        var ficaram = new List<DevolverUsb.Reabridor>();
        // Liberar runs only if a session process holds the USB, but Conectar is attempted either
        // way.
        if (DevolverUsb.Segurando().Any(p => p.MinhaSessao))
        {
            var libera = DevolverUsb.Liberar();
            encerrados.AddRange(libera.Encerrados);
            if (libera.Encerrados.Count > 0)
                Log($"nova/usb: liberar sozinho ({motivo}, {DateTime.Now:dd/MM HH:mm:ss}): encerrou {string.Join(" + ", libera.Encerrados)} sem perguntar (preferência ligada; volta ao fechar o DorveFen)");

            var (voltaram, reabridores) = DevolverUsb.ConferirSeVoltou();
            if (voltaram.Count > 0)
            {
                // Only NovaStar programs with a known PID are closed; other program-type reopeners
                // are not added to ficaram.
                foreach (var q in reabridores.Where(x => x.Tipo == "programa" && x.Pid > 0 && DevolverUsb.EhProgramaNova(x.Nome)))
                {
                    var falha = FecharPrograma(q.Pid);
                    if (falha is null)
                    {
                        fechados.Add(q.Nome);
                        Log($"nova/usb: liberar sozinho ({DateTime.Now:dd/MM HH:mm:ss}): fechou {q.Nome} (PID {q.Pid}), que reabria o MarsServerProvider");
                    }
                    else
                    {
                        ficaram.Add(q);
                        Log("nova/usb: liberar sozinho: não fechou " + q.Nome + ": " + falha);
                    }
                }
                // Services and other non-program reopeners are left pending, with a notice only.
                ficaram.AddRange(reabridores.Where(x => x.Tipo != "programa"));
                if (fechados.Count > 0)
                {
                    // A second Liberar runs only after closing a reopening program, since what it
                    // reopened may be back.
                    var deNovo = DevolverUsb.Liberar();
                    encerrados.AddRange(deNovo.Encerrados);
                    if (deNovo.Encerrados.Count > 0)
                        Log($"nova/usb: liberar sozinho ({DateTime.Now:dd/MM HH:mm:ss}): encerrou de novo {string.Join(" + ", deNovo.Encerrados)}");
                }
                foreach (var s in ficaram.Where(x => x.Tipo == "servico"))
                    Log("nova/usb: liberar sozinho: o serviço " + s.Nome + " reabre o MarsServerProvider; parar pede administrador (fica na tela, com clique)");
            }
        }

        var erroConexao = Conectar();
        Log($"nova/usb: liberar sozinho: {(erroConexao is null ? "conectado pelo USB" : "não conectou: " + erroConexao)}");
        // Agiu is always true here; Conexao carries the failure reason, or empty on success.
        return new Resultado(true, encerrados, fechados, ficaram, erroConexao ?? "");
    }
}
