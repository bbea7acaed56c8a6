/*
 * Keeps at most one OscServidor behind a single lock and starts, restarts or stops it, always
 * answering with a Situacao snapshot from Ler. Ligar first asks the podeLigar gate and then
 * normalizes the port. It replaces a server bound to a different port and, when Iniciar fails,
 * keeps the error code, text and port. Desligar stops the server and clears the error. Ligar and
 * Desligar call Ler while holding lk, which works because C# locks are reentrant.
 */
using System.Net;

namespace DorveFen;

/// <summary>
/// Liga, desliga e lê o receptor OSC; guarda a porta configurada e o último erro ao abrir a porta.
/// </summary>
public sealed class OscControle
{
    /// <summary>O que a parte de ligar/desligar expõe pra quem vai pintar a tela ou responder no HTTP.</summary>
    public sealed record Situacao(bool Escutando, int Porta, int PortaConfigurada, string? Erro, string ErroTexto, int PortaErro);

    public OscControle(
        Func<string> lerEstado,
        Action<string, string, string> enfileirar,
        Action<string>? log = null,
        IPAddress? bind = null,
        Func<bool>? podeLigar = null)
    {
        this.lerEstado = lerEstado; this.enfileirar = enfileirar; this.bind = bind;
        // With no callbacks given, log messages are dropped and podeLigar always allows.
        this.log = log ?? (_ => { });
        this.podeLigar = podeLigar ?? (() => true);
    }

    OscServidor? srv;
    int portaErro;
    readonly object lk = new();
    string erro = "";       // OscServidor.ErroCodigo: "ocupada" | "falha" | ""
    string erroTexto = "";  // a mensagem completa do erro
    int portaConfigurada = Osc.PortaPadrao;
    readonly Func<string> lerEstado;
    readonly Action<string, string, string> enfileirar;
    readonly IPAddress? bind;
    readonly Action<string> log;
    readonly Func<bool> podeLigar;

    public OscServidor? Servidor { get { lock (lk) return srv; } }

    public const string TextoCanal = "OSC só no canal de teste";

    public Situacao Ligar(int porta)
    {
        lock (lk)
        {
            if (!podeLigar())
            {
                // A refusal leaves the running server and the stored error untouched; only the
                // returned snapshot carries the "canal" error.
                var atual = Ler();
                log("osc: recusado (só no canal de teste)");
                return atual with { Erro = "canal", ErroTexto = TextoCanal };
            }
            // Out-of-range ports fall back to the default: 0 or 80 becomes Osc.PortaPadrao, while
            // 9000 is kept.
            if (porta < 1024 || porta > 65535) porta = Osc.PortaPadrao;
            portaConfigurada = porta;

            // The same port keeps the live server as it is; a different port stops the old one
            // first so the new one can bind.
            if (srv != null && srv.Porta != porta) { srv.Parar(); srv = null; }
            if (srv == null)
            {
                var novo = new OscServidor(porta, lerEstado, enfileirar, bind);
                // On failure srv stays null, so after a port change neither the old nor the new
                // server is listening.
                if (!novo.Iniciar())
                {
                    erro = novo.ErroCodigo;
                    erroTexto = novo.Erro;
                    portaErro = porta;
                    log("osc: " + novo.Erro);
                    return Ler();
                }
                srv = novo;
                log($"osc: ligado na porta {novo.Porta} (só rede local, sem senha)");
            }
            erro = ""; erroTexto = ""; portaErro = 0;
            return Ler();
        }
    }

    public Situacao Desligar()
    {
        lock (lk)
        {
            srv?.Parar(); srv = null;
            erro = ""; erroTexto = ""; portaErro = 0;
            log("osc: desligado");
            return Ler();
        }
    }

    public Situacao Ler()
    {
        lock (lk)
        {
            var esc = srv != null && srv.Ligado;
            // The reported port prefers the live server, then the failed port, then the configured
            // one; a failed attempt on 9001 reports 9001.
            var porta = esc ? srv!.Porta : erro.Length > 0 ? portaErro : portaConfigurada;
            return new Situacao(esc, porta, portaConfigurada, erro.Length > 0 ? erro : null, erroTexto, portaErro);
        }
    }
}
