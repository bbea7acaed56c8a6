using System.Net;

namespace DorveFen;

/// <summary>
/// O dono do ciclo do receptor DMX: liga, desliga, e diz como está (as duas portas, se
/// alguma já estava ocupada).
///
/// Só liga onde é permitido (o canal de teste).
/// </summary>
public sealed class DmxControle
{
    private readonly Func<string> lerEstado;
    private readonly Action<string, string, string> enfileirar;
    private readonly IPAddress? bind;
    private readonly Action<string> log;
    private readonly Func<bool> podeLigar;
    private DmxServidor? srv;
    private DmxServidor? ultimoErro;
    private readonly object lk = new();

    public DmxControle(Func<string> lerEstado, Action<string, string, string> enfileirar,
        Action<string>? log = null, IPAddress? bind = null, Func<bool>? podeLigar = null)
    {
        this.lerEstado = lerEstado;
        this.enfileirar = enfileirar;
        this.bind = bind;
        this.log = log ?? (_ => { });
        this.podeLigar = podeLigar ?? (() => true);
    }

    /// <summary>O servidor ligado, ou null.</summary>
    public DmxServidor? Servidor { get { lock (lk) return srv; } }

    /// <summary>Liga (recria se já estiver ligado: o operador trocou porta ou universo).</summary>
    public Situacao Ligar(DmxConfig c)
    {
        lock (lk)
        {
            // A refused start leaves whatever server is already running untouched.
            if (!podeLigar())
            {
                log("dmx: recusado (só no canal de teste)");
                return Ler() with { Erro = "canal", ErroTexto = TextoCanal };
            }
            c = Normalizar(c);
            // The running server is stopped before the new one opens its ports.
            srv?.Parar();
            var s = new DmxServidor(lerEstado, enfileirar, bind);
            s.Iniciar(c);
            // A server is kept only if at least one protocol is listening. Otherwise it is
            // disposed right away.
            srv = s.ArtNetLigado || s.SacnLigado ? s : null;
            if (srv == null) s.Dispose();
            if (s.ArtNetLigado)
                log($"dmx: Art-Net ligado na porta {s.PortaArtNet}, universo {c.ArtNetUniverso}, endereço {c.ArtNetEndereco} (só rede local, sem senha)");
            if (s.SacnLigado)
                log($"dmx: sACN ligado na porta {s.PortaSacn}, universo {c.SacnUniverso}, endereço {c.SacnEndereco} ({s.GruposMulticast} grupo(s) multicast; só rede local, sem senha)");
            if (s.ErroArtNet.Length > 0) log("dmx: Art-Net: " + s.ErroArtNet);
            if (s.ErroSacn.Length > 0) log("dmx: sACN: " + s.ErroSacn);
            // Kept even when nothing opened, so Ler can still show why each port failed.
            ultimoErro = s;
            return Ler();
        }
    }

    /// <summary>
    /// Porta fora de 1024–65535 volta à padrão do protocolo; universo e endereço ficam
    /// presos na faixa válida.
    /// </summary>
    private static DmxConfig Normalizar(DmxConfig c) => c with
    {
        ArtNetPorta = c.ArtNetPorta is >= 1024 and <= 65535 ? c.ArtNetPorta : ArtNet.Porta,
        SacnPorta = c.SacnPorta is >= 1024 and <= 65535 ? c.SacnPorta : Sacn.Porta,
        ArtNetUniverso = Math.Clamp(c.ArtNetUniverso, 0, 32767),
        SacnUniverso = Math.Clamp(c.SacnUniverso, 1, 63999),
        ArtNetEndereco = Math.Clamp(c.ArtNetEndereco, 1, 501),
        SacnEndereco = Math.Clamp(c.SacnEndereco, 1, 501),
    };

    public Situacao Desligar()
    {
        lock (lk)
        {
            srv?.Parar();
            srv = null;
            // Turning off also forgets the last errors, so the screen no longer shows them.
            ultimoErro = null;
            log("dmx: desligado");
            return Ler();
        }
    }

    public Situacao Ler()
    {
        lock (lk)
        {
            // Error codes and texts come from the running server or, failing that, from the last
            // failed attempt. Listening and port come only from a running server.
            var a = srv ?? ultimoErro;
            return new Situacao(
                ArtNetEscutando: srv?.ArtNetLigado ?? false,
                ArtNetPorta: srv?.PortaArtNet ?? 0,
                ErroArtNet: Nulo(a?.CodigoErroArtNet),
                ErroArtNetTexto: a?.ErroArtNet ?? "",
                SacnEscutando: srv?.SacnLigado ?? false,
                SacnPorta: srv?.PortaSacn ?? 0,
                ErroSacn: Nulo(a?.CodigoErroSacn),
                ErroSacnTexto: a?.ErroSacn ?? "",
                Erro: null,
                ErroTexto: "");
        }
    }

    private static string? Nulo(string? x) => string.IsNullOrEmpty(x) ? null : x;

    /// <summary>
    /// Como está o ciclo. Os códigos de erro são para decidir o que fazer;
    /// o texto é o que mostra na tela.
    /// </summary>
    public sealed record Situacao(
        bool ArtNetEscutando,
        int ArtNetPorta,
        string? ErroArtNet,
        string ErroArtNetTexto,
        bool SacnEscutando,
        int SacnPorta,
        string? ErroSacn,
        string ErroSacnTexto,
        string? Erro,
        string? ErroTexto);

    public const string TextoCanal = "DMX só no canal de teste";
}
