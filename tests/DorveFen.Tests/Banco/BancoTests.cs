extern alias app;
using Xunit;
using System.Text.Json;
using DorveFen.Banco;

namespace DorveFen.Tests.Banco;

[CollectionDefinition("Banco", DisableParallelization = true)]
public class ColecaoBanco { }

/// <summary>
/// As rotas banco/* pelo Servico, como o MainForm as chama, com uma pasta de dados temporária. A licença recusa
/// (Servico.RenovarLicenca), não há concessão do cofre, e as chaves públicas são as embutidas.
/// </summary>
[Collection("Banco")]
public sealed class BancoTests : IDisposable
{
    readonly string raiz = Directory.CreateTempSubdirectory("banco-").FullName;

    public BancoTests()
    {
        Config.DirDados = Path.Combine(raiz, "dados");
        Config.ChaveCatalogo = ContentUpdate.ReleasePub;
        Config.ChaveCofre = License.ChavePublica;
        Config.Servidor = () => "http://127.0.0.1:" + Show.Pagina.PortaTcp();   // ninguém ouvindo
        Servico.RenovarLicenca = () => Task.FromResult(false);
        Local.Recarregar();
        Catalogo.Limpar();
        Local.Mudar(d => d.Pasta = Path.Combine(raiz, "videos"));
    }

    public void Dispose()
    {
        Baixador.Cancelar(null);
        Baixador.Limpar();
        try { Directory.Delete(raiz, true); } catch { }
    }

    static JsonElement Rota(string metodo, string rota, object? corpo = null)
        => JsonSerializer.SerializeToElement(Servico.Executar(metodo, rota, JsonSerializer.SerializeToElement(corpo ?? new { })));

    static string? S(JsonElement e, string k) => e.GetProperty(k).ValueKind == JsonValueKind.Null ? null : e.GetProperty(k).ToString();

    static void Esperar(Func<bool> ate)
    {
        var fim = Environment.TickCount64 + 10_000;
        while (!ate())
        {
            Assert.True(Environment.TickCount64 < fim, "tempo esgotado");
            Thread.Sleep(20);
        }
    }

    /// <summary>Um vídeo no índice com o arquivo na pasta, como o Instalar deixa.</summary>
    static void NoDisco(string id)
    {
        Directory.CreateDirectory(Local.Pasta);
        File.WriteAllBytes(Local.Caminho(id), new byte[1000]);
        Local.Mudar(d => d.Videos[id] = new ItemLocal { Arquivo = Local.NomeArquivo(id), Nome = id, Tamanho = 1000, Sha256 = "00", Cofre = new app::DorveFen.Banco.CofreInfo() });
    }

    [Fact]
    public void Status_SemLicencaNemSessao()
    {
        NoDisco("v1");
        var r = Rota("GET", "banco/status");
        Assert.True(r.GetProperty("ok").GetBoolean());
        Assert.False(r.GetProperty("logado").GetBoolean());
        Assert.Equal(Path.Combine(raiz, "videos"), S(r, "pasta"));
        Assert.Equal(1, r.GetProperty("noDisco").GetInt32());
        var cofre = r.GetProperty("cofre");
        Assert.Equal("parado", S(cofre, "estado"));
        Assert.False(cofre.GetProperty("autorizado").GetBoolean());
        Assert.Equal("sem_login", S(cofre, "motivo"));
        Assert.Equal(1, cofre.GetProperty("abertos").GetInt32());
    }

    [Fact]
    public void Config_GuardaOTermoUmaVezELimita()
    {
        var r = Rota("POST", "banco/config", new { termoAceito = true, limiteKBs = 99_000_000, seguidos = new[] { "a", "a", "b" } });
        Assert.True(r.GetProperty("termoAceito").GetBoolean());
        Assert.Equal(10_000_000, r.GetProperty("limiteKBs").GetInt64());
        Local.Recarregar();   // relido do disco
        var em = Local.Dados.TermoEm;
        Assert.True(em > 0);
        Assert.Equal(["a", "b"], Local.Dados.Seguidos);
        Thread.Sleep(5);
        Rota("POST", "banco/config", new { termoAceito = true });
        Assert.Equal(em, Local.Dados.TermoEm);
    }

    [Fact]
    public void Pasta_TrocaEMoveOsVideos()
    {
        var a = Path.Combine(raiz, "a");
        var r = Rota("POST", "banco/pasta", new { caminho = a });
        Assert.True(r.GetProperty("ok").GetBoolean());
        Assert.Equal(a, Local.Pasta);

        NoDisco("v1");
        // Um vídeo registrado cujo arquivo já foi apagado não impede a mudança.
        NoDisco("v2");
        File.Delete(Local.Caminho("v2"));
        var b = Path.Combine(raiz, "b");
        r = Rota("POST", "banco/pasta", new { caminho = b });
        Assert.Equal("tem_videos", S(r, "erro"));
        Assert.Equal(a, Local.Pasta);

        r = Rota("POST", "banco/pasta", new { caminho = b, mover = true });
        Assert.True(r.GetProperty("movendo").GetBoolean());
        Esperar(() => Local.Pasta == b);
        Assert.True(File.Exists(Path.Combine(b, Local.NomeArquivo("v1"))));
        Assert.False(File.Exists(Path.Combine(a, Local.NomeArquivo("v1"))));
    }

    [Fact]
    public void Remover_ApagaArquivoERegistro()
    {
        NoDisco("v1");
        var r = Rota("POST", "banco/remover", new { ids = new[] { "v1" } });
        Assert.True(r.GetProperty("ok").GetBoolean());
        Assert.Equal("v1", r.GetProperty("removidos")[0].GetString());
        Assert.False(File.Exists(Local.Caminho("v1")));
        Assert.Null(Local.Item("v1"));
    }

    /// <summary>O vigia (--banco-vigia, como o Program.Main o chama) espera enquanto a trava do app aberto existe.</summary>
    [Fact]
    public void Vigia_EsperaOAppFechar()
    {
        var app = new Mutex(true, "StudioApp.DorveFen.Instance", out var criado);
        Assert.True(criado);
        var vigia = Task.Run(Rotas.Vigia);
        Assert.False(vigia.Wait(1000));
        app.ReleaseMutex();
        app.Dispose();
        Assert.True(vigia.Wait(15_000));
    }

    [Fact]
    public void Catalogo_RecusadoOuOffline()
    {
        using var srv = new ServidorLocal();
        Config.Servidor = () => srv.Url;
        var payload = Convert.ToBase64String("""{"versao":1,"videos":[{"id":"v1","sha256":"ab","tamanho":5}]}"""u8.ToArray());
        var casos = new (int, string, string, Action<JsonElement>)[]
        {
            // assinatura que não é da chave embutida: nada entra, nem no cache
            (200, "application/json", JsonSerializer.Serialize(new { payload, sig = Convert.ToBase64String(new byte[64]) }),
                r => Assert.Equal("assinatura", S(r, "erro"))),
            // página de erro em HTML: vira código, sem quebrar a leitura
            (502, "text/html", "<html><body>Bad gateway</body></html>",
                r => { Assert.Equal("http_502", S(r, "erro")); Assert.True(r.GetProperty("offline").GetBoolean()); }),
            (403, "application/json", """{"erro":"sem_permissao","pedidoPendente":true}""",
                r => { Assert.False(r.GetProperty("permitido").GetBoolean()); Assert.True(r.GetProperty("pedidoPendente").GetBoolean()); }),
        };
        foreach (var (cod, tipo, corpo, conferir) in casos)
        {
            srv.Responder = _ => (cod, tipo, corpo);
            var r = Rota("GET", "banco/catalogo");
            Assert.False(r.GetProperty("ok").GetBoolean());
            conferir(r);
        }
        Assert.Equal(3, srv.Pedidos.Count(p => p == "GET /api/banco/catalogo"));
        Assert.False(File.Exists(Path.Combine(Config.DirDados, "catalogo.json")));

        Config.Servidor = () => "http://127.0.0.1:" + Show.Pagina.PortaTcp();
        var off = Rota("GET", "banco/catalogo");
        Assert.Equal("sem_conexao", S(off, "erro"));
        Assert.True(off.GetProperty("offline").GetBoolean());
    }

    [Fact]
    public void Baixar_RecusaSemTermoESemCatalogo()
    {
        var ids = new { ids = new[] { "v1", "v2" } };
        Assert.Equal("termo", S(Rota("POST", "banco/baixar", ids), "erro"));
        Rota("POST", "banco/config", new { termoAceito = true });
        var r = Rota("POST", "banco/baixar", ids);
        Assert.Equal(0, r.GetProperty("adicionados").GetInt32());
        Assert.Equal(2, r.GetProperty("pulados").GetInt32());
        Assert.Empty(Baixador.Fila());
    }

    [Fact]
    public void Fila_PausaCancelaETentaDeNovo_SemChaveNadaBaixa()
    {
        // O servidor recusa tudo, como um real sem concessão para esta máquina. O download começa pela chave do
        // cofre (GarantirChave, antes do link e do arquivo); aqui o pedido da chave nem sai, porque o par da
        // máquina (Chaves.PubMaquina) precisa do DPAPI: a falta da chave conta como falha de conexão, e o item
        // espera para tentar de novo sem nunca pedir o link nem o arquivo.
        using var srv = new ServidorLocal();
        Config.Servidor = () => srv.Url;
        srv.Responder = _ => (403, "application/json", """{"erro":"sem_permissao","pedidoPendente":false}""");
        var espera = Baixador.Espera;
        try
        {
            Baixador.Espera = _ => TimeSpan.FromSeconds(30);
            Directory.CreateDirectory(Local.Pasta);
            File.WriteAllBytes(Local.CaminhoParte("b"), new byte[10]);
            var (ok, _, _, _, qtd) = Baixador.Enfileirar([new Catalogo.Video("a", "A", 100, new string('0', 64), []),
                                                          new Catalogo.Video("b", "B", 100, new string('0', 64), [])]);
            Assert.True(ok);
            Assert.Equal(2, qtd);
            Tarefa T(string id) => Baixador.Achar(id)!;
            Assert.Equal(2, Rota("GET", "banco/fila").GetProperty("itens").GetArrayLength());
            Esperar(() => T("a").Estado == "aguardando" && T("b").Estado == "aguardando");

            Rota("POST", "banco/pausar", new { ids = new[] { "a" } });
            Esperar(() => T("a").Estado == "pausado");

            Rota("POST", "banco/cancelar", new { ids = new[] { "b" } });
            Esperar(() => Baixador.Achar("b") == null && !File.Exists(Local.CaminhoParte("b")));

            // de volta à fila, sem espera entre as tentativas: desiste depois das tentativas sem avanço
            Baixador.Espera = _ => TimeSpan.Zero;
            var f = Rota("POST", "banco/pausar", new { ids = new[] { "a" }, retomar = true });
            Assert.Equal("a", S(f.GetProperty("itens")[0], "id"));
            Esperar(() => T("a").Estado == "erro");
            Assert.Equal(Baixador.MaxFalhasSemAvanco, T("a").Tentativas);
        }
        finally { Baixador.Espera = espera; }
        Assert.Equal("sem_conexao", Baixador.Achar("a")!.Erro);
        Assert.DoesNotContain(srv.Pedidos, p => p is "POST /api/banco/link" || p.StartsWith("GET "));
        Assert.False(File.Exists(Local.Caminho("a")));
        Assert.Null(Local.Item("a"));

        // Parar tudo (o app fechando) com mais itens que vagas: o que esperava na fila também fica pausado.
        var paralelos = Baixador.Paralelos;
        try
        {
            Baixador.Paralelos = 1;
            Baixador.Espera = _ => TimeSpan.FromSeconds(30);
            Baixador.Enfileirar([new Catalogo.Video("c", "C", 100, new string('0', 64), []),
                                 new Catalogo.Video("d", "D", 100, new string('0', 64), [])]);
            Esperar(() => Baixador.Achar("c")!.Estado == "aguardando");
            Assert.Equal("fila", Baixador.Achar("d")!.Estado);
            Servico.PararTudo();
            Esperar(() => Baixador.Achar("c")!.Estado == "pausado");
            Thread.Sleep(200);
            Assert.Equal("pausado", Baixador.Achar("d")!.Estado);
        }
        finally { Baixador.Paralelos = paralelos; Baixador.Espera = espera; }
    }
}
