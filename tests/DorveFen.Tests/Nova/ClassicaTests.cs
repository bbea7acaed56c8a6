using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using DorveFen.Nova;
using DorveFen.Nova.Classic;
using Xunit;
using static DorveFen.Tests.App.Pasta;
using static DorveFen.Tests.Nova.Ambiente;

namespace DorveFen.Tests.Nova;

/// <summary>A VX1000 simulada, achada uma vez pela rota nova/procurar: a procura pelo endereço
/// passa antes pelo driver Pro, que espera a API dele na porta do simulador.</summary>
public sealed class SimuladorAchado : IAsyncLifetime
{
    public SimuladorClassico Sim { get; } = new() { OcupadoMs = 150 };
    public JsonElement Procura { get; private set; }
    public string Endereco => "127.0.0.1:" + Sim.PortaTcp;

    public Task InitializeAsync()
    {
        Sim.Iniciar();
        // As receptoras da porta 1 dizem o próprio tamanho (128×128), como no cabo de verdade.
        for (var i = 0; i < 4; i++) Sim.DefinirRx(0, i, 0x02000017, 128, 0, 128, 0);
        // This Ambiente covers only the discovery call; its JSON result is kept in Procura and
        // reused by every test instead of searching again.
        using var amb = new Ambiente();
        Procura = Rota("POST", "nova/procurar", new { endereco = Endereco });
        return Task.CompletedTask;
    }

    public async Task DisposeAsync() => await Sim.DisposeAsync();
}

/// <summary>A linha clássica pelas rotas nova/*, contra a VX1000 simulada em 127.0.0.1.</summary>
[Collection("Nova")]
public sealed class ClassicaTests(SimuladorAchado achado) : IClassFixture<SimuladorAchado>, IDisposable
{
    /// <summary>
    /// Each test gets a fresh Ambiente, disposed after it, while the simulator behind achado is the
    /// same for all tests.
    /// </summary>
    private readonly Ambiente amb = new();
    private SimuladorClassico sim => achado.Sim;
    private string Endereco => achado.Endereco;

    public void Dispose() => amb.Dispose();

    private void AbrirSimulador()
    {
        // Opens the first device of the stored discovery with an empty password; on failure the
        // assertion shows the route's error text.
        var id = achado.Procura.GetProperty("aparelhos")[0].GetProperty("Id").GetString()!;
        var r = Rota("POST", "nova/abrir", new { id, senha = "" });
        Assert.True(Ok(r), Erro(r));
    }

    /// <summary>Uma tela .scr de uma tela Standard: 2×2 receptoras de 128×128 na porta 1.</summary>
    private static byte[] Scr(int colunas = 2, int linhas = 2)
    {
        // Layout as written: "DSCI" at 0, lib at 6, arq (the bytes after o) at 10, total width and
        // height at 60 and 62, then data from o = 64. The receiver block starts at o + 137, with
        // columns and rows at +6 and +8, followed by one 17-byte entry per receiver. For 2×2: tam
        // = 10 + 68 = 78, arq = 133 + 4 + 78 = 215, and the file is 64 + 215 = 279 bytes.
        const int lib = 10, o = 54 + lib;
        int tam = 10 + 17 * colunas * linhas, arq = 133 + 4 + tam;
        var s = new byte[o + arq];
        "DSCI"u8.CopyTo(s);
        BinaryPrimitives.WriteUInt32LittleEndian(s.AsSpan(6), lib);
        BinaryPrimitives.WriteUInt32LittleEndian(s.AsSpan(10), (uint)arq);
        BinaryPrimitives.WriteUInt16LittleEndian(s.AsSpan(60), (ushort)(128 * colunas));
        BinaryPrimitives.WriteUInt16LittleEndian(s.AsSpan(62), (ushort)(128 * linhas));
        s[o + 132] = 1;
        BinaryPrimitives.WriteUInt32LittleEndian(s.AsSpan(o + 133), (uint)tam);
        int b = o + 137;
        s[b] = 1;
        BinaryPrimitives.WriteUInt16LittleEndian(s.AsSpan(b + 6), (ushort)colunas);
        BinaryPrimitives.WriteUInt16LittleEndian(s.AsSpan(b + 8), (ushort)linhas);
        for (var k = 0; k < colunas * linhas; k++)
        {
            // Entry k holds its index at +2, x = 128 × (k % colunas) at +4, y = 128 × (k /
            // colunas) at +6, and the 128×128 size at +12 and +14. For k = 3 in a 2×2 grid, x =
            // 128 and y = 128.
            var c = b + 10 + 17 * k;
            s[c] = 0; s[c + 1] = 0;
            BinaryPrimitives.WriteUInt16LittleEndian(s.AsSpan(c + 2), (ushort)k);
            BinaryPrimitives.WriteUInt16LittleEndian(s.AsSpan(c + 4), (ushort)(128 * (k % colunas)));
            BinaryPrimitives.WriteUInt16LittleEndian(s.AsSpan(c + 6), (ushort)(128 * (k / colunas)));
            BinaryPrimitives.WriteUInt16LittleEndian(s.AsSpan(c + 12), 128);
            BinaryPrimitives.WriteUInt16LittleEndian(s.AsSpan(c + 14), 128);
        }
        return s;
    }

    /// <summary>
    /// Reads a little-endian 16-bit value from the first two bytes.
    /// </summary>
    private static int U16(byte[] b) => b[0] | b[1] << 8;

    [Fact]
    public async Task Procurar_AchaOSimuladorPeloEnderecoEPelaProcuraUdp()
    {
        var r = achado.Procura;
        Assert.True(Ok(r), r.ToString());
        var a = r.GetProperty("aparelhos")[0];
        Assert.Equal("VX1000", a.GetProperty("Modelo").GetString());
        Assert.Equal("VX1000 Simulada", a.GetProperty("Nome").GetString());
        Assert.Equal("123456789ABCDEF0", a.GetProperty("Serie").GetString());

        // A UDP search aimed at the loopback and the simulator's ports, network only, must return
        // exactly one device with the same address as the route found.
        var udp = await ProcessadorClassico.Procurar(CancellationToken.None,
            new ProcessadorClassico.OpcoesBusca(IPAddress.Loopback, sim.PortaUdp, sim.PortaTcp, 0, 400, Rede: true, Usb: false));
        Assert.Equal(Endereco, Assert.Single(udp).Endereco);
    }

    [Fact]
    public void AbrirEstadoComandosEFechar()
    {
        AbrirSimulador();
        // Opening sets the static Rotas.Conectado; the checks that follow read the simulator
        // itself, not the route's own report.
        Assert.Equal(Endereco, Rotas.Conectado?.Endereco);

        var estado = Rota("GET", "nova/estado");
        Assert.True(Ok(estado), Erro(estado));
        Assert.Equal(U16(sim.LerProc(Reg.LarguraEntrada, 2)), estado.GetProperty("resolucao").GetProperty("w").GetInt32());
        Assert.Equal("ok", estado.GetProperty("portas")[0].GetProperty("estado").GetString());

        // Brightness is given in percent and reaches the receivers as a byte: 50 is expected as
        // 128 (127.5 rounded), checked here on receiver 3 of the first port.
        Assert.True(Ok(Rota("POST", "nova/brilho", new { valor = 50 })));
        Assert.Equal(128, sim.LerRx(0, 3, 0x02000001, 1)[0]);
        Assert.True(Ok(Rota("POST", "nova/preto", new { on = true })));
        Assert.Equal(0xFF, sim.LerRx(0, 0, 0x02000100, 1)[0]);

        // Closing must clear Rotas.Conectado, so that later tests start without a connection.
        Assert.True(Ok(Rota("POST", "nova/fechar")));
        Assert.Null(Rotas.Conectado);
    }

    [Fact]
    public void EnviarTelaGravarEGirar()
    {
        AbrirSimulador();
        // Sends a 2×2 screen directly. The first port should end with 4 receivers, an area 256
        // wide and receiver 1 at x = 128, and the second port should be empty.
        var scr = Convert.ToBase64String(Scr());
        var envio = Rota("POST", "nova/enviar-tela", new { scrBase64 = scr, direto = true });
        Assert.True(Ok(envio), envio.ToString());
        // A tela na processadora: a porta 1 com 4 receptoras em 256×256, e o backup de antes.
        Assert.Equal(4, U16(sim.LerProc(Reg.QtdReceptoras(0), 2)));
        Assert.Equal(256, U16(sim.LerProc(Reg.AreaPorta(0) + 1, 2)));
        Assert.Equal(0, U16(sim.LerProc(Reg.QtdReceptoras(1), 2)));
        Assert.Equal(128, U16(sim.LerProc(Reg.Posicao(0, 1), 2)));
        Assert.True(File.Exists(Path.Combine(ProcessadorClassico.PastaBackup, envio.GetProperty("backup").GetString()!)));
        // A camada principal da VX1000 acompanha a tela (bloco 0x13020000, janela 1).
        Assert.Equal(256, BinaryPrimitives.ReadInt32LittleEndian(sim.LerProc(0x13020000 + 29, 4)));

        // The counters are captured before saving because the shared simulator keeps counts from
        // earlier tests; saving must add exactly one processor write and one receiver write.
        var (proc, rx, giros) = (sim.GravacoesProc, sim.GravacoesRxTipo1, sim.AplicacoesGiro);
        var grava = Rota("POST", "nova/gravar-tela");
        Assert.True(Ok(grava), grava.ToString());
        Assert.Equal((proc + 1, rx + 1), (sim.GravacoesProc, sim.GravacoesRxTipo1));
        Assert.Equal(4, U16(sim.LerFlash(Reg.QtdReceptoras(0), 2)));

        // The route numbers ports and order from 1: port 1, order 2 reaches receiver index 1 on
        // port index 0, which gets rotation value 1 for 90°, while receiver 0 stays at 0.
        var giro = Rota("POST", "nova/giro", new
        {
            itens = new[] { new { porta = 1, ordem = 2, angulo = 90 } },
            confirmacao = GiroClassico.TextoConfirmacao,
        });
        Assert.True(Ok(giro), giro.ToString());
        Assert.Equal(1, sim.LerRx(0, 1, GiroClassico.RegRotacao, 1)[0]);
        Assert.Equal(0, sim.LerRx(0, 0, GiroClassico.RegRotacao, 1)[0]);
        Assert.Equal(giros + 1, sim.AplicacoesGiro);
    }

    [Fact]
    public void CamadaEMapping()
    {
        AbrirSimulador();
        // Sem a confirmação, a camada pelo bloco 0x0220 fica travada; confirmada, escreve e confere.
        var travada = Rota("POST", "nova/camada", new { acao = "janela", layerId = 1, x = 10, y = 20, w = 320, h = 180 });
        Assert.True(travada.GetProperty("travado").GetBoolean());
        // Com o arquivo das confirmações preso por outro, a confirmação falha e não apaga as das outras placas.
        File.WriteAllText(ConfirmacaoCamadas.Arquivo, "{\"outra:AB1\":{\"Em\":\"x\"}}");
        // Inside the using, the file is held with FileShare.None, so the confirmation must fail.
        // Once the handle closes, the retry must succeed and still keep the entry for outra:AB1.
        using (new FileStream(ConfirmacaoCamadas.Arquivo, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            Assert.False(Ok(Rota("POST", "nova/camada", new { acao = "confirmar", sim = true })));
        Assert.True(Ok(Rota("POST", "nova/camada", new { acao = "confirmar", sim = true })));
        Assert.NotNull(ConfirmacaoCamadas.Ler("outra:AB1"));
        var camada = Rota("POST", "nova/camada", new { acao = "janela", layerId = 1, x = 10, y = 20, w = 320, h = 180 });
        Assert.True(Ok(camada), camada.ToString());
        // The window 320 × 180 at (10, 20) is written as little-endian 16-bit fields: 0x0140,
        // 0x00B4, 10, 20.
        Assert.Equal(new byte[] { 0x40, 0x01, 0xB4, 0x00, 10, 0, 20, 0 }, sim.LerProc(0x02200033, 8));
        // A entrada da camada principal pelo V-Can.
        var fonte = Rota("POST", "nova/camada", new { acao = "fonte", layerId = 0, fonte = 105, vcan = true });
        Assert.True(Ok(fonte), fonte.ToString());
        Assert.Equal(105, sim.LerProc(0x13020014, 1)[0]);

        // Turning mapping on is expected to reach the simulator as 0x05, and the GET must report
        // it back as on.
        Assert.True(Ok(Rota("POST", "nova/mapping", new { on = true })));
        Assert.Equal((byte)0x05, sim.UltimoMapping);
        Assert.True(Rota("GET", "nova/mapping").GetProperty("on").GetBoolean());
        // Fechar a conexão desliga o mapping que o DorveFen ligou.
        Rota("POST", "nova/fechar");
        Assert.Equal((byte)0x01, sim.UltimoMapping);
    }

    [Fact]
    public void EnvioQueNaoConfere_ParaNoPassoEGuardaOBackup()
    {
        AbrirSimulador();
        // Baseline of processor writes, used to show that the later save wrote nothing.
        var gravacoes = sim.GravacoesProc;
        // A tabela de posições não fica: a leitura de volta mostra a de antes (2×2), não a nova (4×1).
        sim.IgnorarEscritaEm.Add(Reg.Posicao(0, 0));
        JsonElement r;
        // The finally clears the ignore list even when the route throws, because the next tests
        // use the same simulator.
        try { r = Rota("POST", "nova/enviar-tela", new { scrBase64 = Convert.ToBase64String(Scr(4, 1)), direto = true }); }
        finally { sim.IgnorarEscritaEm.Clear(); }
        Assert.False(Ok(r));
        Assert.Matches("Parou no passo \\d+ .*não bate", Erro(r));
        // podeVoltar tells the caller that the backup taken before the failed step is there to go
        // back to.
        Assert.True(r.GetProperty("podeVoltar").GetBoolean());
        // Sem envio conferido, nada vai para a memória.
        var grava = Rota("POST", "nova/gravar-tela");
        Assert.True(grava.GetProperty("precisaEnviar").GetBoolean());
        Assert.Equal(gravacoes, sim.GravacoesProc);
    }

    [Fact]
    public void EnderecoSemResposta_ConexaoDerrubada_TerminamCadaUmNoSeuErro()
    {
        // The port is taken and released at once, so nothing listens there and the search gets no
        // answer.
        var fechada = new TcpListener(IPAddress.Loopback, 0);
        fechada.Start();
        var porta = ((IPEndPoint)fechada.LocalEndpoint).Port;
        fechada.Stop();
        var nada = Rota("POST", "nova/procurar", new { endereco = "127.0.0.1:" + porta });
        Assert.False(Ok(nada));
        Assert.Empty(nada.GetProperty("aparelhos").EnumerateArray());
        Assert.Contains("127.0.0.1", Erro(nada));

        AbrirSimulador();
        // With every connection dropped, the brightness write finds no path and fails with
        // CaminhoDuplo.MsgSemCaminho. 10 % would arrive as 26 (25.5 rounded), and receiver 0 must
        // not hold that value.
        sim.DerrubarConexoes();
        var r = Rota("POST", "nova/brilho", new { valor = 10 });
        Assert.False(Ok(r));
        Assert.Contains(CaminhoDuplo.MsgSemCaminho, Erro(r));
        Assert.NotEqual(26, sim.LerRx(0, 0, 0x02000001, 1)[0]);

    }

    [Fact]
    public void EnsaioDaMesa_RecusaAEscritaNaProcessadora()
    {
        // Pelo despachante da janela, como a página chama.
        AbrirSimulador();
        // 20 % becomes 51 (20 × 255 / 100) before rehearsal mode starts, giving a known value to
        // compare against.
        Assert.True(Ok(Janela("POST", "nova/brilho", new { valor = 20 })));
        Janela("POST", "mesa/ensaio", new { on = true });
        // The try/finally switches rehearsal mode back off even when an assertion fails, since
        // while it is on the tests show writes being refused.
        try
        {
            // In rehearsal the write is refused with ensaio true and the receiver keeps 51; saving
            // is refused as well, with no processor write.
            var r = Janela("POST", "nova/brilho", new { valor = 90 });
            Assert.False(Ok(r));
            Assert.True(r.GetProperty("ensaio").GetBoolean());
            Assert.Equal(51, sim.LerRx(0, 0, 0x02000001, 1)[0]);
            var gravacoes = sim.GravacoesProc;
            Assert.True(Janela("POST", "nova/gravar-tela", new { }).GetProperty("ensaio").GetBoolean());
            Assert.Equal(gravacoes, sim.GravacoesProc);
            // Ler a processadora continua valendo no ensaio.
            Assert.True(Ok(Janela("GET", "nova/estado", new { })));
        }
        finally { Janela("POST", "mesa/ensaio", new { on = false }); }
    }
}
