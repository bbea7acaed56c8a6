/*
 * Runs the app's bridge to the motor against a fake motor that the test controls. It also checks
 * motor package extraction against a manifest and how desk deliveries are gated by the current
 * event. Subir installs the fake motor, points the static MotorPonte.Atual at a new bridge, and
 * starts the bridge with the start route. Descer tears everything down, so each test pairs the two
 * in try/finally. MotorPacote is fed zip archives built in memory with SHA-256 hashes. EntregaMesa
 * is fed a fixed event and a list that records what gets delivered.
 */
using Xunit;
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using static DorveFen.Tests.App.Pasta;

namespace DorveFen.Tests.App;

/// <summary>A ponte do app com o motor, como a MainForm a cria, com o motor jogado pelo teste.</summary>
public class PonteTests
{
    /// <summary>As rotas "motor/..." como o MainForm.Helper as despacha.</summary>
    static object? Rota(string m, string r, JsonElement d) => MotorMesa.Rota(m, r, d) ?? MotorPonte.Rota(m, r, d);

    /// <summary>
    /// protocolo is the version the fake motor announces: 5 connects normally, and 4 is expected to
    /// be refused.
    /// </summary>
    static async Task<(MotorPonte Ponte, MotorFalso? Motor, JsonElement Iniciar)> Subir(Pasta t, int protocolo = 5)
    {
        var ponte = new MotorPonte(MotorFalso.Instalar(t.Caminho), t["dados"]);
        MotorPonte.Atual = ponte;
        // The start route runs on a worker task so that the fake motor can accept the bridge's
        // connection in the meantime; its result is read only after Aceitar returns.
        var iniciar = Task.Run(() => Rota("POST", "motor/iniciar", default));
        var motor = await MotorFalso.Aceitar(t.Caminho, protocolo);
        return (ponte, motor, Json(await iniciar));
    }

    /// <summary>
    /// Stops the bridge first, then clears the static reference so later route calls cannot reach a
    /// disposed bridge. The fake motor may be null.
    /// </summary>
    static void Descer(MotorPonte p, MotorFalso? m)
    {
        p.Parar();
        MotorPonte.Atual = null!;
        p.Dispose();
        m?.Dispose();
    }

    [Fact]
    public async Task SobeFazOlaERespondeAsRotas()
    {
        using var t = new Pasta();
        var (ponte, motor, ini) = await Subir(t);
        try
        {
            Assert.True(ini.GetProperty("ponte").GetProperty("conectado").GetBoolean());
            var ola = motor!.Esperar("ola");
            Assert.Equal(5, ola["protocolo"]!.GetValue<int>());
            Assert.Equal("DorveFen", ola["cliente"]!.GetValue<string>());
            var a = motor.Args;
            // Each launch argument is checked as the item that follows its flag: the data folder,
            // and this test process's id as the parent.
            Assert.Equal(t["dados"], a[Array.IndexOf(a, "--dados") + 1]);
            Assert.Equal(Environment.ProcessId.ToString(), a[Array.IndexOf(a, "--pai") + 1]);

            var estado = Json(Rota("GET", "motor/estado", default));
            Assert.Equal("0.2.teste", estado.GetProperty("ponte").GetProperty("versao").GetString());

            // A valid size is echoed back under pedido.res and forwarded to the motor; the last
            // "resolucao" message it received carries h 720.
            var res = Json(Rota("POST", "motor/resolucao", Corpo("{\"w\":1280,\"h\":720}")));
            Assert.Equal(1280, res.GetProperty("pedido").GetProperty("res").GetProperty("w").GetInt32());
            var ultima = motor.Pedidos.Last(x => x["t"]!.GetValue<string>() == "resolucao");
            Assert.Equal(720, ultima["h"]!.GetValue<int>());

            // A width of 8 is refused with erro "resolucao".
            var fora = Json(Rota("POST", "motor/resolucao", Corpo("{\"w\":8,\"h\":720}")));
            Assert.Equal("resolucao", fora.GetProperty("erro").GetString());
        }
        finally { Descer(ponte, motor); }
    }

    [Fact]
    public async Task MotorQueCaiSobeDeNovoComOPedido()
    {
        using var t = new Pasta();
        var (ponte, motor, _) = await Subir(t);
        MotorFalso? novo = null;
        try
        {
            Rota("POST", "motor/resolucao", Corpo("{\"w\":1024,\"h\":768}"));
            // Killing the process whose id the bridge reports simulates a crash. The bridge is
            // expected to launch a new motor, which the fake accepts as a second connection and
            // which receives the saved 1024×768 request again.
            Process.GetProcessById(ponte.Pid!.Value).Kill();
            novo = await MotorFalso.Aceitar(t.Caminho);
            var res = novo.Esperar("resolucao");
            Assert.Equal(1024, res["w"]!.GetValue<int>());
            Assert.Equal(1, ponte.Reinicios);
            novo.Esperar("conteudo");
            Assert.True(ponte.Conectado);
        }
        finally { motor?.Dispose(); Descer(ponte, novo); }
    }

    [Fact]
    public async Task RecusaMotorDeOutroProtocolo()
    {
        using var t = new Pasta();
        var (ponte, motor, ini) = await Subir(t, protocolo: 4);
        try
        {
            Assert.False(ini.GetProperty("ponte").GetProperty("conectado").GetBoolean());
            Assert.Equal("versão do motor diferente", ini.GetProperty("ponte").GetProperty("erro").GetString());
            // A refused handshake must not be followed by any resolution request.
            Assert.DoesNotContain(motor!.Pedidos, x => x["t"]!.GetValue<string>() == "resolucao");
        }
        finally { Descer(ponte, motor); }
    }

    [Fact]
    public void ConferirAchaOMotorDaVersao()
    {
        using var t = new Pasta();
        var v = new Version(0, 2, 105);
        var o = new StringWriter();
        // With no motor folder present, the check returns 1 and prints NAO ACHADO.
        Assert.Equal(1, MotorPonte.Conferir(o, t.Caminho, v, true));
        Assert.Contains("NAO ACHADO", o.ToString());

        Directory.CreateDirectory(t["motor-0.2.06"]);
        File.WriteAllText(Path.Combine(t["motor-0.2.06"], "DorveFen.Motor.exe"), "x");
        o = new StringWriter();
        Assert.Equal(0, MotorPonte.Conferir(o, t.Caminho, v, true));
        // Once the motor exe exists in the folder, the check returns 0 and prints its path
        // relative to the base folder.
        Assert.Contains(Path.Combine("motor-0.2.06", "DorveFen.Motor.exe"), o.ToString());
        // A folder that does not exist still gives 0 when the last argument is false.
        Assert.Equal(0, MotorPonte.Conferir(new StringWriter(), Path.Combine(t.Caminho, "vazia"), v, false));
    }

    [Fact]
    public async Task RelatorioMontadoSalvoELido()
    {
        using var t = new Pasta();
        var (ponte, motor, _) = await Subir(t);
        try
        {
            var r = MotorMesa.MontarRelatorio(ponte, Corpo("{\"passos\":[\"abrir\",\"tocar\"],\"observacao\":\"obs\"}"), out var imagens);
            var maq = r["maquina"]!;
            Assert.Equal("Fab M1", maq["modelo"]!.GetValue<string>());
            Assert.Equal("na tomada, plano Alto desempenho, modo melhor", maq["energia"]!.GetValue<string>());
            Assert.Equal(59.94, maq["hz"]!.GetValue<double>());
            // The steps from the body are joined with an arrow in the summary.
            Assert.Contains("Passos: abrir → tocar", r["resumo"]!.GetValue<string>());

            var salvo = MotorRelatorio.Salvar(r, imagens, t["relatorios"]);
            Assert.True(File.Exists(salvo.Zip));
            var (lido, lidas) = MotorRelatorio.Ler(salvo.Pasta);
            // Saving and reading back must reproduce the exact same JSON, with no images.
            Assert.Equal(r.ToJsonString(), lido.ToJsonString());
            Assert.Empty(lidas);
            // A count of 0 passes the daily check (null), while a count of MaxPorDia is refused
            // (non-null).
            Assert.Null(MotorRelatorio.Conferir(lido, lidas, 0));
            Assert.NotNull(MotorRelatorio.Conferir(lido, lidas, MotorRelatorio.MaxPorDia));
        }
        finally { Descer(ponte, motor); }
    }
}

public class MotorPacoteTests
{
    /// <summary>
    /// Convert.ToHexString yields uppercase hex; the accepted call passes the exe hash lowercased.
    /// </summary>
    static string Sha(byte[] b) => Convert.ToHexString(SHA256.HashData(b));

    /// <summary>
    /// The writing archive leaves the stream open, so the stream can be rewound and reopened for
    /// reading; the returned archive then owns the stream.
    /// </summary>
    static ZipArchive Zip(params (string Nome, byte[] Dados)[] arqs)
    {
        var ms = new MemoryStream();
        using (var z = new ZipArchive(ms, ZipArchiveMode.Create, true))
            foreach (var (n, d) in arqs) using (var s = z.CreateEntry(n).Open()) s.Write(d);
        ms.Position = 0;
        return new ZipArchive(ms, ZipArchiveMode.Read);
    }

    [Fact]
    public async Task AceitaOQueBateComOManifestoERecusaOResto()
    {
        using var t = new Pasta();
        byte[] exe = [1, 2, 3], dll = [4, 5, 6, 7];
        var bloco = Corpo($"{{\"libs\":[{{\"file\":\"DorveFen.Dxv.dll\",\"sha256\":\"{Sha(dll)}\",\"size\":4}}]}}");
        // Accepted case: the exe matches its hash, the dll matches the manifest's sha256 and size,
        // and the file under LICENSES needs no manifest entry.
        using (var z = Zip(("motor/DorveFen.Motor.exe", exe), ("motor/DorveFen.Dxv.dll", dll), ("motor/LICENSES/x.txt", [9])))
        {
            var arqs = await MotorPacote.LerPastaMotor(z, Sha(exe).ToLowerInvariant(), bloco);
            MotorPacote.GravarPastaMotor(t["motor-0.2.06"], arqs);
        }
        Assert.Equal(dll, File.ReadAllBytes(Path.Combine(t["motor-0.2.06"], "DorveFen.Dxv.dll")));
        Assert.True(File.Exists(Path.Combine(t["motor-0.2.06"], "LICENSES", "x.txt")));

        // Refused cases, in order: dll with the same size but a changed last byte; changed exe; a
        // dll not in the manifest; a dll missing from the zip.
        using (var z = Zip(("motor/DorveFen.Motor.exe", exe), ("motor/DorveFen.Dxv.dll", [4, 5, 6, 8])))
            await Assert.ThrowsAsync<Exception>(() => MotorPacote.LerPastaMotor(z, Sha(exe), bloco));
        using (var z = Zip(("motor/DorveFen.Motor.exe", [1, 2, 4]), ("motor/DorveFen.Dxv.dll", dll)))
            await Assert.ThrowsAsync<Exception>(() => MotorPacote.LerPastaMotor(z, Sha(exe), bloco));
        using (var z = Zip(("motor/DorveFen.Motor.exe", exe), ("motor/DorveFen.Dxv.dll", dll), ("motor/outra.dll", dll)))
            await Assert.ThrowsAsync<Exception>(() => MotorPacote.LerPastaMotor(z, Sha(exe), bloco));
        using (var z = Zip(("motor/DorveFen.Motor.exe", exe)))
            await Assert.ThrowsAsync<Exception>(() => MotorPacote.LerPastaMotor(z, Sha(exe), bloco));
    }
}

public class EntregaMesaTests
{
    [Fact]
    public void TraduzDeixaDoEventoNoArERecusaOutro()
    {
        var fila = new List<(string, string, string, string)>();
        // The first delegate returns the current event, with its evId and actions; the second
        // records each delivery as (action, JSON, origin, event).
        var e = new EntregaMesa(() => "{\"evId\":\"ev1\",\"acoes\":[{\"id\":\"cena\"},{\"id\":\"take\",\"perigo\":true}]}",
            (a, j, o, d) => fila.Add((a, j, o, d)));

        // "/dorvefen/cena" with argument 3 becomes action "cena" with JSON {"n":3}, tagged with
        // the given origin and event.
        Assert.Null(e.Enviar(new Osc.Mensagem("/dorvefen/cena", [3]), "timecode", "ev1", out var acao));
        Assert.Equal("cena", acao);
        Assert.Equal(("cena", "{\"n\":3}", "timecode", "ev1"), fila.Single());

        // An event id other than ev1 is refused and leaves acao empty.
        Assert.Equal(EntregaMesa.MotivoOutroEvento, e.Enviar(new Osc.Mensagem("/dorvefen/cena", [3]), "timecode", "ev2", out acao));
        Assert.Equal("", acao);
        Assert.Equal(EntregaMesa.MotivoSemDono, e.Conferir(""));
        // The "take" action is marked perigo and gets a refusal, so the queue still holds only the
        // first delivery.
        Assert.NotNull(e.Enviar(new Osc.Mensagem("/dorvefen/take", [1]), "timecode", "ev1", out _));
        Assert.Single(fila);
        // An empty current event gives MotivoSemEvento.
        Assert.Equal(EntregaMesa.MotivoSemEvento, new EntregaMesa(() => "", (_, _, _, _) => { }).Conferir("ev1"));
    }
}
