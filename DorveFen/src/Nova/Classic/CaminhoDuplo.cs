using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace DorveFen.Nova.Classic;

/// <summary>
/// Caminho duplo: por padrão abre TCP (a rede Ethernet da VX) e, se essa conexão
/// cair, passa a falar pelo USB da mesma processadora. Só volta para a rede com a
/// VX confirmada pela serie/UID do equipamento nos dois lados.
/// </summary>
public sealed partial class CaminhoDuplo : ITransporteClassico, IAsyncDisposable
{
    public const string MsgSemCaminho =
        "Sem caminho até a processadora: a rede caiu e o USB de reserva não está pronto.";

    // Tempos da vigilância em segundo plano (ajustáveis pelos testes).
    public static TimeSpan VoltaEstavel = TimeSpan.FromSeconds(10);   // rede estável por este tempo antes de voltar para ela
    public static TimeSpan IntervaloReserva = TimeSpan.FromSeconds(10); // pausa entre conferências/tentativas de pegar o USB
    public static TimeSpan IntervaloRede = TimeSpan.FromSeconds(3);   // pausa entre sondas e tentativas de voltar para a rede
    public static TimeSpan ValidadeSonda = TimeSpan.FromSeconds(2);
    public static int SondaMs = 600;

    // Caminhos duplos abertos, para o Programa vigiar todos juntos em segundo plano.
    static readonly List<CaminhoDuplo> ativos = new();
    /// <summary>
    /// Returns a copy taken under the lock, so callers can loop over it while paths are added or
    /// removed, or while they dispose themselves.
    /// </summary>
    public static IReadOnlyList<CaminhoDuplo> Ativos { get { lock (ativos) return ativos.ToList(); } }

    /// <summary>Algum caminho duplo guarda este USB como reserva?</summary>
    public static bool Reservado(string nomeUsb)
        => Ativos.Any(a => a.usb != null && string.Equals(a.UsbNome, nomeUsb, StringComparison.OrdinalIgnoreCase));

    // Como falar com a processadora (injetáveis para os testes).
    public static Func<string, int, CancellationToken, Task<ITransporteClassico>> AbrirRede =
        async (h, p, ct) => await TransporteTcp.Conectar(h, p, 2000, ct);
    public static Func<List<string>> ListarUsb = () => ProcessadorClassico.ListarUsb();
    public static Func<string, ITransporteClassico> AbrirUsb = n => ProcessadorClassico.AbrirUsb(n);
    // NovaLCT/V-Can com o USB.
    public static Func<bool> UsbOcupadoPorOutro = () => ProcessadorClassico.NovaLctSegura();
    public static Func<bool> SoDorveFen = () => LiberarSozinho.SoDorveFen();
    public static Func<string, bool> UsbJaAberto =
        n => ProcessadorClassico.UsbAbertos.Any(a =>
            string.Equals(a.Endereco, "USB@" + n, StringComparison.OrdinalIgnoreCase));
    // Recursos em teste ligados (sem eles o USB de reserva é solto).
    public static Func<bool> Ligado = () => RecursosTeste.Ligado;
    public static Func<ITransporteClassico, ITransporteClassico> EnvolverRede = t => t; // os testes podem envolver a rede
    public static Func<DateTime> Agora = () => DateTime.UtcNow;
    public static Action<string> Log = m => DevolverUsb.Log(m);

    ITransporteClassico? rede;
    ITransporteClassico? usb;
    readonly string host;
    readonly int porta;
    public string Serie { get; }
    public string Host => host;
    public int Porta => porta;
    public int Trocas { get; private set; }
    public string UsbNome { get; private set; } = "";
    DateTime ultimaTentativaRede = DateTime.MinValue;
    DateTime ultimaReserva = DateTime.MinValue;
    DateTime ultimaSonda = DateTime.MinValue;
    bool ultimaSondaOk = true;
    string reserva = "abrindo";
    string reservaMsg = "";
    readonly HashSet<string> avisados = new();
    // Mesma conexão, com instantes diferentes: um passo não pode entrar por cima de
    // outro, e o passo em segundo plano desiste na hora se a trava estiver ocupada.
    readonly SemaphoreSlim trava = new(1, 1);

    /// <summary>A operação atual (rede ou USB). O passo em segundo plano
    /// fica quieto enquanto ela roda — nunca briga pela conexão.</summary>
    public Func<bool> EmOperacao { get; set; } = () => false;

    bool usandoUsb;
    bool fechado;
    // Pedido do usuário: soltou o USB de reserva; não pega de volta sozinho.
    bool soltaPorPedido;
    // Desde quando a rede responde de forma contínua (apagado quando ela cai).
    DateTime? redeOkDesde;
    // Última vez que a rede respondeu.
    DateTime ultimoOkRede = DateTime.MinValue;
    // Sequência própria das sondas do caminho.
    byte seqPropria = (byte)Random.Shared.Next(256);
    int pegandoReserva;                    // alguém já está procurando/abrindo o USB de reserva

    /// <summary>Por que trocou da última vez.</summary>
    public string UltimaTroca { get; private set; } = "";

    public CaminhoDuplo(ITransporteClassico? rede, string host, int porta, string serie,
                        ITransporteClassico? usbAberto = null, string usbNome = "")
    {
        // The serial is the only proof that network and USB reach the same unit.
        if (string.IsNullOrEmpty(serie))
            throw new ArgumentException("série vazia: sem série não há como conferir a mesma VX");
        // A rede passa pelo envolvedor quando tem (testes).
        this.rede = rede == null ? null : EnvolverRede(rede);
        this.host = host;
        this.porta = porta;
        Serie = serie;
        // Nasce com a rede tida como estável.
        var agoraNasce = Agora();
        if (rede != null)
        {
            redeOkDesde = agoraNasce;
            ultimoOkRede = agoraNasce;
        }

        if (usbAberto != null)
        {
            this.usb = usbAberto;
            UsbNome = usbNome;
            reserva = "pronta"; // USB já conferido pela serie antes de abrir
        }
        // Rede caída na abertura com reserva pronta: já começa pelo USB.
        usandoUsb = rede == null && this.usb != null;
        // Throws before registration, so a failed constructor never shows up in Ativos.
        if (rede == null && this.usb == null)
            throw new ErroClassico(MsgSemCaminho, null, "sem-conexao");
        lock (ativos) ativos.Add(this);
        if (usandoUsb)
            Log($"nova: caminho duplo: a rede {host}:{porta} não respondeu; conectado pelo USB da mesma VX (série {Serie})");
    }

    /// <summary>Tipo do caminho que está sendo usado agora.</summary>
    public string Tipo => usandoUsb ? "usb" : "tcp";
    public string Endereco => usandoUsb ? usb?.Endereco ?? "USB" : host + ":" + porta;
    public bool UsandoUsb => usandoUsb;

    /// <summary>Tem um USB de reserva guardado (ao lado da rede)?</summary>
    public bool ReservaPronta => usb != null;

    /// <summary>A rede caiu de vez (o aparelho não responde). O USB de reserva, se
    /// houver, assume sozinho.</summary>
    public bool RedeCaida => rede == null;

    /// <summary>A caixa pode tentar alcançar a processadora por USB agora.</summary>
    public bool PodeTentarUsb => !fechado && rede == null && usb != null;

    /// <summary>Estado do USB de reserva.</summary>
    public string Reserva => reserva;

    // Quedas que valem a troca: o transporte fechou ou recusou, não erro de VX.
    static bool MotivoDeQueda(string m) => m is "fechou" or "caiu" or "recusou" or "sem-conexao";

    // Decide o caminho antes da troca: a rede caiu → USB; a rede voltou de verdade
    // e está estável → volta. No meio do caminho nada acontece.
    void DecidirTroca()
    {
        // The switch to USB needs a reserve. The switch back needs a live network that has been
        // stable for VoltaEstavel.
        if (!usandoUsb && rede == null && usb != null)
            PassarParaUsb("rede caiu → USB");
        else if (usandoUsb && rede != null && redeOkDesde is DateTime ok && Agora() - ok >= VoltaEstavel)
            PassarParaRede("rede voltou → rede");
    }

    void PassarParaUsb(string porque)
    {
        // Repeat calls do nothing, so Trocas counts only real switches.
        if (usandoUsb || usb == null) return;
        usandoUsb = true;
        Trocas++;
        UltimaTroca = porque;
        // The log uses local wall time, while state timing uses the injectable Agora.
        Log($"nova: {porque} ({DateTime.Now:dd/MM HH:mm:ss}; VX série {Serie}; {usb.Endereco})");
    }

    void PassarParaRede(string porque)
    {
        if (!usandoUsb || rede == null) return;
        usandoUsb = false;
        Trocas++;
        UltimaTroca = porque;
        Log($"nova: {porque} ({DateTime.Now:dd/MM HH:mm:ss}; VX série {Serie}; {host}:{porta})");
    }

    void MarcarRedeCaida(string porque)
    {
        var r = rede;
        rede = null;
        redeOkDesde = null;
        ultimaTentativaRede = Agora();
        if (r != null)
        {
            // Disposal is capped at 500 ms and its errors are swallowed, because this runs with
            // the lock held.
            try { r.DisposeAsync().AsTask().Wait(500); } catch { }
            Log($"nova: caminho duplo: a rede {host}:{porta} caiu ({porque})");
        }
    }

    void ReservaCaiu(string porque)
    {
        var u = usb;
        usb = null;
        ultimaReserva = Agora();
        if (u == null) return;
        reserva = "caiu";
        reservaMsg = porque;
        // Losing the reserve always clears usandoUsb, even when the network is down, so Tipo
        // reports tcp.
        usandoUsb = false; // se caiu quem estava de reserva, volta a valer a rede
        try { u.DisposeAsync().AsTask().Wait(500); } catch { }
        Log($"nova: caminho duplo: o USB de reserva caiu ({porque}); tento pegar de novo em {IntervaloReserva.TotalSeconds:0} s");
    }

    // Sonda leve pela rede; o resultado vale por ValidadeSonda.
    async Task<bool> SondarRede(CancellationToken ct)
    {
        var agora = Agora();
        if (agora - ultimaSonda < ValidadeSonda) return ultimaSondaOk; // já foi testada há pouco
        ultimaSonda = agora;
        bool ok = rede != null;
        if (ok) ok = await Ler(rede!, 2, 2, SondaMs, ct) != null;
        ultimaSondaOk = ok;
        if (ultimaSondaOk) ultimoOkRede = Agora();
        return ultimaSondaOk;
    }

    async Task<byte[]?> Ler(ITransporteClassico t, uint end, int qtd, int timeoutMs,
                             CancellationToken ct = default)
    {
        try
        {
            // The sequence byte wraps around, so after 255 the next request goes out with 0.
            var pedido = Pacote55AA.MontarLeitura(seqPropria = (byte)(seqPropria + 1), 0, TipoDestino.Processadora, 0, 0, end, qtd);
            var r = await t.Trocar(pedido, timeoutMs, ct);
            // Only a reply with Ack 0 and at least qtd bytes counts, and it is cut to qtd bytes. A
            // 2-byte read that gets 5 bytes back returns the first 2. Transport errors become
            // null, so callers treat them the same as silence.
            return r.Ack == 0 && r.Dados.Length >= qtd ? r.Dados[..qtd] : null;
        }
        catch (ErroClassico) { return null; }
    }

    // Série da VX: até duas tentativas de 1 s.
    async Task<string?> LerSerie(ITransporteClassico t)
    {
        for (int i = 0; i < 2; i++)
        {
            var s = await Ler(t, 22, 8, 1000);
            // The serial is compared as uppercase hex of the 8 bytes read, which is 16 characters.
            // The serie given to the constructor must be in this same form, because the checks
            // below use exact ordinal equality.
            if (s != null) return Convert.ToHexString(s);
        }
        return null;
    }

    void AvisarUmaVez(string chave, string msg)
    {
        lock (avisados) { if (!avisados.Add(chave)) return; }
        Log("nova: caminho duplo: " + msg);
    }

    // ---- Vigilância em segundo plano (chamada pelo Programa) ------
    // Confere a rede, pega ou confere o USB de reserva e ajusta o caminho.
    public async Task Passo()
    {
        if (fechado) return;
        if (!Ligado())
        {
            // Recursos em teste desligados: solta o USB de reserva, se não estiver em uso.
            if (usb != null && !usandoUsb)
                await SoltarReserva("Recursos em teste desligados", pedido: false);
            return;
        }
        await VigiarRede();
        await VigiarReserva();
        // Ajusta o caminho só se ninguém estiver usando a conexão.
        if (!await trava.WaitAsync(0)) return;
        try { if (!fechado && !EmOperacao()) DecidirTroca(); }
        finally { trava.Release(); }
    }

    async Task VigiarRede()
    {
        var agora = Agora();
        if (rede != null)
        {
            // While the network is in use and answered within IntervaloRede, no probe is sent.
            // While on USB, every step probes, which keeps the stability run alive.
            if (!usandoUsb && agora - ultimoOkRede < IntervaloRede) return;
            if (!await trava.WaitAsync(0)) return;
            try
            {
                // Checked again under the lock, because an operation or DisposeAsync may have
                // started since the first check.
                if (fechado || rede == null || EmOperacao()) return; // alguém assumiu
                if (await Ler(rede, 2, 2, SondaMs) != null)
                {
                    ultimoOkRede = Agora();
                    // ??= keeps the start of the current unbroken run. Only MarcarRedeCaida clears
                    // it.
                    redeOkDesde ??= ultimoOkRede;
                    ultimaSonda = ultimoOkRede;
                    ultimaSondaOk = true;
                }
                else if (usb != null)
                {
                    // The network is marked down before switching, because PassarParaUsb only acts
                    // when a reserve exists. Without a reserve, a failed probe leaves the network
                    // in place, since there is nowhere to go.
                    MarcarRedeCaida("sem resposta na sonda");
                    PassarParaUsb("rede caiu → USB");
                }
            }
            finally { trava.Release(); }
            return;
        }
        // The attempt time is stored before trying, so failed reconnects also wait a full
        // IntervaloRede.
        if (agora - ultimaTentativaRede < IntervaloRede) return;
        ultimaTentativaRede = agora;
        // Mesma VX de volta? A rede só volta com a confirmação pela serie (UID).
        ITransporteClassico t;
        // The open and the serial read happen without the lock so a slow connect never blocks
        // operations. That is why everything is checked again after the lock is taken.
        try { t = await AbrirRede(host, porta, CancellationToken.None); }
        catch (ErroClassico) { return; }
        catch (Exception e) when (e is IOException or SocketException or OperationCanceledException) { return; }
        string? sr = await LerSerie(t);
        // A null or different serial means the unit here may not be the same one, so the network
        // stays down and the fresh connection is thrown away.
        if (sr != Serie)
        {
            try { await t.DisposeAsync(); } catch { }
            // Each key is warned about only once per path. The key for another unit includes that
            // serial, so a different wrong unit warns again.
            if (sr == null) AvisarUmaVez("rede-sem-serie", $"a rede {host}:{porta} voltou, mas não deu para ler a série; continuo pelo USB (série {Serie})");
            else AvisarUmaVez("rede-outra:" + sr, $"em {host}:{porta} responde outra VX (série {sr}, esperada {Serie}); não troco");
            return;
        }
        // This waits for the lock instead of giving up, because a confirmed connection is already
        // open and must be either installed or disposed.
        await trava.WaitAsync();
        try
        {
            // Meanwhile the path may have closed, or another step may have restored the network.
            if (fechado || rede != null)
            {
                try { await t.DisposeAsync(); } catch { }
                return;
            }
            rede = t;
            // The stability clock starts here. If the network comes back at 12:00:00 with
            // VoltaEstavel at 10 s, the first Passo at or after 12:00:10 switches back, unless a
            // failed probe marks the network down again first.
            redeOkDesde = Agora();
            ultimoOkRede = redeOkDesde.Value;
            ultimaSonda = ultimoOkRede;
            ultimaSondaOk = true;
            Log($"nova: caminho duplo: a rede {host}:{porta} respondeu de novo (série {Serie}); " +
                (usandoUsb ? $"volto para ela depois de {VoltaEstavel.TotalSeconds:0} s estável" : "em uso"));
        }
        finally { trava.Release(); }
    }

    async Task VigiarReserva()
    {
        var agora = Agora();
        // After a user release, nothing here picks the USB up again.
        if (soltaPorPedido || agora - ultimaReserva < IntervaloReserva) return;
        if (usb != null)
        {
            // The USB in active use is not checked here, because failures show up in the
            // operations themselves.
            if (usandoUsb) return; // está na ponta, não precisa conferir a de reserva agora
            // Stored before trying the lock, so a busy lock still waits a full interval before the
            // next check.
            ultimaReserva = agora;
            if (!await trava.WaitAsync(0)) return;
            try
            {
                if (usb == null || fechado) return;
                if (await Ler(usb, 2, 2, 1000) == null)
                    ReservaCaiu("sem resposta na conferência");
            }
            finally { trava.Release(); }
            return;
        }
        await PegarReserva();
    }

    /// <summary>Pega o USB de reserva (conferindo a serie/UID da mesma VX). É seguro
    /// chamar de fora a qualquer hora: retoma depois de um USB de reserva "caiu" ou
    /// do recurso desligado e religado, e não faz nada com o pedido de soltar.</summary>
    public async Task PegarReserva()
    {
        if (fechado || soltaPorPedido || usb != null) return;
        // Exchange returns the previous value, so only the first of two concurrent callers goes on
        // to scan. The finally block always clears the flag.
        if (Interlocked.Exchange(ref pegandoReserva, 1) == 1) return;
        try
        {
        // Stored at the start, so VigiarReserva waits IntervaloReserva after every attempt,
        // whether it worked or not.
        ultimaReserva = Agora();
        List<string> portasUsb;
        try { portasUsb = ListarUsb(); }
        catch (ErroClassico e) { Estado("sem", e.Message); return; }
        // Só aparelhos que ninguém mais segura: nem abertos pelo programa nem reservados por outro caminho.
        portasUsb = portasUsb.Where(n => !UsbJaAberto(n) &&
            !Ativos.Any(a => !ReferenceEquals(a, this) && a.usb != null && a.UsbNome == n)).ToList();
        if (portasUsb.Count == 0)
        {
            // Sem USB neste computador: tenta de novo depois.
            Estado("sem", "nenhuma processadora no USB");
            return;
        }
        // The USB is left alone while another tool holds it, unless SoDorveFen says otherwise.
        if (UsbOcupadoPorOutro() && !SoDorveFen()) // NovaLCT/V-Can com o USB
        {
            // This is logged only when the state turns pending, not on every retry.
            if (reserva != "pendente")
                Log("nova: caminho duplo: o USB de reserva ficou pendente (o NovaLCT/V-Can segura o USB); a rede segue normal");
            Estado("pendente", "O NovaLCT/V-Can está com o USB.");
            return;
        }
        string? achou = null;
        ITransporteClassico? t = null;
        List<string> outras = new();
        bool semSerie = false;
        string erro = "";
        foreach (string n in portasUsb)
        {
            ITransporteClassico x;
            // AbrirUsb is synchronous, so it runs on the thread pool and the caller is not
            // blocked.
            try { x = await Task.Run(() => AbrirUsb(n)); }
            catch (ErroClassico e) { erro = e.Message; continue; }
            string? sr = await LerSerie(x);
            // The first device with the matching serial wins. Every other opened device is
            // disposed.
            if (sr == Serie) { achou = n; t = x; break; }
            try { await x.DisposeAsync(); } catch { }
            if (sr == null) semSerie = true; else outras.Add(sr);
        }
        if (t == null)
        {
            // An unreadable serial is reported before a wrong serial, and a wrong serial before
            // open errors. In the last case erro holds the message from the last failed open.
            if (semSerie)
            {
                AvisarUmaVez("usb-sem-serie", "não deu para ler a série pelo USB; sem reserva (a troca automática não acontece)");
                Estado("semSerie", "Não deu para ler a série pelo USB.");
            }
            else if (outras.Count > 0)
            {
                AvisarUmaVez("usb-outra:" + string.Join(",", outras), $"o USB é de outra VX (série {string.Join(", ", outras)}; a da rede é {Serie}); sem reserva");
                Estado("outra", "O USB é de outra processadora.");
            }
            else
            {
                if (erro != "" && reserva != "pendente")
                    Log("nova: caminho duplo: não peguei o USB de reserva: " + erro);
                Estado(UsbOcupadoPorOutro() ? "pendente" : "sem", erro);
            }
            return;
        }
        await trava.WaitAsync();
        try
        {
            // During the unlocked scan, the user may have released the reserve, the path may have
            // closed, or another caller may have taken a USB.
            if (fechado || soltaPorPedido || usb != null)
            {
                try { await t.DisposeAsync(); } catch { }
                return;
            }
            usb = t;
            UsbNome = achou!;
            Estado("pronta", "");
            Log($"nova: caminho duplo: reserva USB pronta ({t.Endereco}, mesma VX série {Serie})");
        }
        finally { trava.Release(); }
        }
        finally { Interlocked.Exchange(ref pegandoReserva, 0); }
    }

    void Estado(string e, string msg) { reserva = e; reservaMsg = msg; }

    /// <summary>Teste de queda imediato: sonda a rede agora e, sem resposta e com
    /// USB de reserva guardado, marca a rede como caída.</summary>
    public async Task<bool> RedeCaiuAgora()
    {
        await trava.WaitAsync();
        try
        {
            if (fechado) return false;
            if (rede == null) return true;
            // Returns false when there is nothing to switch to, even if the network may be dead.
            if (usandoUsb || usb == null) return false; // nada para trocar: fica como está
            if (await Ler(rede, 2, 2, SondaMs) != null)
            {
                ultimoOkRede = Agora();
                return false;
            }
            // This only marks the network down. The switch itself happens in DecidirTroca or
            // AssumirUsb.
            MarcarRedeCaida("sem resposta depois do passo que falhou");
            return true;
        }
        finally { trava.Release(); }
    }


    /// <summary>Passa para o USB de reserva de forma síncrona, quando a rede não
    /// está sendo usada.</summary>
    public bool AssumirUsb(string porque = "rede caiu → USB")
    {
        // Blocking wait: the calling thread sits here until any running operation releases the
        // lock.
        trava.Wait();
        try
        {
            if (fechado || usb == null) return false;
            // Se a rede continua viva, este caminho sozinho nunca provoca a troca.
            if (rede != null && !usandoUsb) return false;
            PassarParaUsb(porque);
            // Returns the real state after the attempt, not just whether a switch happened.
            return usandoUsb;
        }
        finally { trava.Release(); }
    }

    /// <summary>Solta o USB de reserva (o usuário pediu ao Programa).</summary>
    public async Task SoltarReserva(string motivo, bool pedido = true)
    {
        await trava.WaitAsync();
        try
        {
            if (pedido) soltaPorPedido = true;
            var u = usb;
            usb = null;
            // With the reserve gone, the flag points back at the network even if the network is
            // down.
            if (usandoUsb) usandoUsb = false; // sem os dois caminhos não tem para onde ir
            Estado(pedido ? "solta" : "sem", motivo);
            if (u == null) return;
            try { await u.DisposeAsync(); } catch { }
            Log($"nova: caminho duplo: USB de reserva solto ({motivo}; VX série {Serie})");
        }
        finally { trava.Release(); }
    }

    /// <summary>Solta o USB de reserva de todos os caminhos abertos; devolve quantos
    /// tinham reserva.</summary>
    public static int SoltarReservas(string motivo)
    {
        int r = 0;
        foreach (var a in Ativos)
        {
            // Counted before releasing. A release that takes more than 3 s is abandoned, and the
            // loop moves on.
            if (a.usb != null) r++;
            try { a.SoltarReserva(motivo).Wait(TimeSpan.FromSeconds(3)); } catch { }
        }
        return r;
    }

    /// <summary>Um passo em todos os caminhos abertos (vigilância em segundo plano).</summary>
    public static void VigiarTodos()
    {
        foreach (var a in Ativos)
            try { a.Passo().Wait(TimeSpan.FromSeconds(8)); }
            catch (Exception e) { Log("nova: caminho duplo: vigia: " + (e.InnerException ?? e).Message); }
    }

    /// <summary>Estado para o aparelho mostrar: qual caminho está ativo, se o USB de
    /// reserva está pronto, por que o outro caminho não está sendo usado.</summary>
    public object Estado()
    {
        string caminho = usandoUsb ? "usb" : "rede";
        string estadoRede;
        if (rede == null) estadoRede = "caiu";
        else if (!usandoUsb) estadoRede = "ok";
        else estadoRede = redeOkDesde is DateTime ok && Agora() - ok >= VoltaEstavel ? "ok" : "voltando";
        return new
        {
            caminho,
            rede = estadoRede,                 // ok | caiu | voltando
            reserva,                     // pronta | abrindo | sem | pendente | outra | semSerie | caiu | solta
            reservaPronta = usb != null,
            reservaMsg,
            serie = Serie,
            enderecoRede = host + ":" + porta,
            usb = usb?.Endereco ?? "",
            trocas = Trocas,
            ultimaTroca = UltimaTroca,
            podeTentarUsb = PodeTentarUsb
        };
    }

    public async ValueTask DisposeAsync()
    {
        await trava.WaitAsync();
        try
        {
        // Calling this twice does nothing the second time. The path leaves ativos before disposal,
        // so the watchers and Reservado stop seeing it.
        if (fechado) return;
        fechado = true;
        lock (ativos) ativos.Remove(this);
        var r = rede; var u = usb;
        rede = null; usb = null;
        if (r != null) try { await r.DisposeAsync(); } catch { }
        if (u != null) { try { await u.DisposeAsync(); } catch { } Log($"nova: caminho duplo: USB de reserva solto (conexão fechada; VX série {Serie})"); }
        }
        finally { trava.Release(); }
    }

    // ---- Endereço de rede por série ------------
    // Guarda o host/porta em que a processadora respondeu com cada série.
    static readonly Dictionary<string, (string host, int porta)> redes =
        new(StringComparer.OrdinalIgnoreCase);

    public static void LembrarRede(string serie, string host, int porta)
    {
        if (string.IsNullOrEmpty(serie)) return;
        lock (redes) redes[serie] = (host, porta);
    }

    public static void EsquecerRedes() { lock (redes) redes.Clear(); }

    public static (string host, int porta)? RedeDe(string serie)
    {
        // Null looks up "". LembrarRede never stores an empty serial, so null or empty always
        // gives null.
        lock (redes) return redes.TryGetValue(serie ?? "", out var e) ? e : null;
    }

    /// <summary>USB de reserva de uma série, para o caso da rede não estar acessível:
    /// varre os aparelhos USB livres e pergunta a serie/UID a cada um, até achar o
    /// que responde com a mesma série da VX.</summary>
    public static async Task<CaminhoDuplo?> SoPeloUsb(string host, int porta, string serie)
    {
        if (string.IsNullOrEmpty(serie)) return null; // sem série, sem duplo
        List<string> portasUsb;
        try { portasUsb = ListarUsb(); }
        catch (ErroClassico) { return null; } // sem USB aqui só pela rede
        // No path exists yet, so the serial probe uses its own sequence counter.
        var sonda = new Sonda();
        foreach (var n in portasUsb.Where(n => !UsbJaAberto(n) && !Reservado(n)))
        {
            ITransporteClassico x;
            try { x = await Task.Run(() => AbrirUsb(n)); }
            catch (ErroClassico) { continue; } // ocupado/indisponível: tenta o próximo
            if (await sonda.Serie(x) == serie)
                return new CaminhoDuplo(null, host, porta, serie, x, n);
            try { await x.DisposeAsync(); } catch { }
        }
        return null;
    }

    // Sonda de série com sequência própria, para antes de existir o caminho.
    sealed class Sonda
    {
        /// <summary>
        /// Starts at a random sequence byte, the same way the path's own counter does.
        /// </summary>
        byte s = (byte)Random.Shared.Next(256);
        public async Task<string?> Serie(ITransporteClassico t)
        {
            for (int i = 0; i < 2; i++)
            {
                try
                {
                    var r = await t.Trocar(Pacote55AA.MontarLeitura(s = (byte)(s + 1), 0,
                        TipoDestino.Processadora, 0, 0, 22, 8), 1000,
                        CancellationToken.None);
                    if (r.Ack == 0 && r.Dados.Length >= 8) return Convert.ToHexString(r.Dados[..8]);
                }
                catch (ErroClassico) { }
            }
            return null;
        }
    }
}
