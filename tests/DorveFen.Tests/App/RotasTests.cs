/*
 * Calls the route handlers that MainForm.Helper hands to app classes and checks their JSON replies
 * and the files they write. Work happens in temporary folders from Pasta, including a temporary
 * home, Casa, under which the Documents folder resolves. Corpo builds request bodies, and Json
 * reads the replies. Static state changed by a test is put back in finally so that later tests in
 * the process see the defaults: the desk folder and rehearsal flag, the forced ffmpeg path, and
 * the preference marker paths.
 */
using Xunit;
using System.Diagnostics;
using System.Text.Json;
using static DorveFen.Tests.App.Pasta;
using DxvApp = DorveFen.Dxv;

namespace DorveFen.Tests.App;

/// <summary>As rotas do MainForm.Helper que caem nas classes do app, com casa e dados temporários.</summary>
public class RotasTests
{
    /// <summary>
    /// EventoMesa.Pasta is static, so it is swapped to the temp folder and restored afterwards.
    /// Ensaio is reset because Mesa turns rehearsal on.
    /// </summary>
    [Fact]
    public void MesaRegistroEstadoEnsaioEModelos()
    {
        using var t = new Pasta();
        var antes = EventoMesa.Pasta;
        EventoMesa.Pasta = t.Caminho;
        try { Mesa(); }
        finally { EventoMesa.Pasta = antes; EventoMesa.Ensaio = false; }
    }

    static void Mesa()
    {
        object? R(string m, string r, string corpo = "{}") => EventoMesa.Rota(m, r, Corpo(corpo));

        // Of the three lines, only the two objects are stored; the string "x" is skipped, so
        // gravadas is 2.
        Assert.Equal(2, Json(R("POST", "mesa/registro", "{\"id\":\"ev1\",\"dia\":\"2024-05-01\",\"linhas\":[{\"a\":1},\"x\",{\"b\":2}]}")).GetProperty("gravadas").GetInt32());
        // An id containing "../" is refused with erro "id".
        Assert.Equal("id", Json(R("POST", "mesa/registro", "{\"id\":\"../ev\",\"dia\":\"2024-05-01\",\"linhas\":[{}]}")).GetProperty("erro").GetString());
        var lido = Json(R("POST", "mesa/registro/ler", "{\"id\":\"ev1\",\"dia\":\"2024-05-01\"}"));
        Assert.Equal(2, lido.GetProperty("linhas").GetArrayLength());
        Assert.Equal("2024-05-01", lido.GetProperty("dias")[0].GetString());

        Assert.True(Json(R("POST", "mesa/estado", "{\"cena\":3}")).GetProperty("ok").GetBoolean());
        Assert.Equal(3, Json(R("GET", "mesa/estado")).GetProperty("estado").GetProperty("cena").GetInt32());
        R("POST", "mesa/estado/limpar");
        // After limpar, estado comes back as JSON null.
        Assert.Equal(JsonValueKind.Null, Json(R("GET", "mesa/estado")).GetProperty("estado").ValueKind);

        // Turning rehearsal on blocks POST to nova/ routes but not GET.
        Assert.True(Json(R("POST", "mesa/ensaio", "{\"on\":true}")).GetProperty("on").GetBoolean());
        Assert.True(EventoMesa.BloqueiaNova("POST", "nova/brilho"));
        Assert.False(EventoMesa.BloqueiaNova("GET", "nova/brilho"));
        // "on" as the string "true" turns rehearsal off; only a JSON true keeps it on.
        R("POST", "mesa/ensaio", "{\"on\":\"true\"}");
        Assert.False(EventoMesa.BloqueiaNova("POST", "nova/brilho"));

        var salvo = Json(R("POST", "mesa/modelo/salvar", "{\"nome\":\"Show: A/B\",\"conteudo\":\"{\\\"tipo\\\":\\\"modelo\\\",\\\"nome\\\":\\\"Show A\\\"}\"}"));
        var arq = salvo.GetProperty("arquivo").GetString();
        // ':' and '/' in the name each become '-', so "Show: A/B" gives "Show- A-B" plus the
        // extension.
        Assert.Equal("Show- A-B.dorvefen", arq);
        // The list shows the nome from inside the content ("Show A"), not the file name.
        Assert.Equal("Show A", Json(R("GET", "mesa/modelos")).GetProperty("modelos")[0].GetProperty("nome").GetString());
        Assert.Contains("modelo", Json(R("POST", "mesa/modelo/ler", $"{{\"arquivo\":\"{arq}\"}}")).GetProperty("conteudo").GetString());
        // Content whose tipo is not "modelo" is refused with erro "tipo"; a file name with ".." is
        // refused with erro "nome".
        Assert.Equal("tipo", Json(R("POST", "mesa/modelo/salvar", "{\"nome\":\"x\",\"conteudo\":\"{\\\"tipo\\\":\\\"outro\\\"}\"}")).GetProperty("erro").GetString());
        Assert.Equal("nome", Json(R("POST", "mesa/modelo/ler", "{\"arquivo\":\"../x.dorvefen\"}")).GetProperty("erro").GetString());
        // Pontos seguidos no nome: o arquivo gravado ainda se lê e se exclui.
        var pontos = Json(R("POST", "mesa/modelo/salvar", "{\"nome\":\"Ato 1..2\",\"conteudo\":\"{\\\"tipo\\\":\\\"modelo\\\"}\"}")).GetProperty("arquivo").GetString();
        Assert.True(Json(R("POST", "mesa/modelo/ler", $"{{\"arquivo\":\"{pontos}\"}}")).GetProperty("ok").GetBoolean());
        R("POST", "mesa/modelo/excluir", $"{{\"arquivo\":\"{pontos}\"}}");
        R("POST", "mesa/modelo/excluir", $"{{\"arquivo\":\"{arq}\"}}");
        // After both files are deleted, the list is empty.
        Assert.Equal(0, Json(R("GET", "mesa/modelos")).GetProperty("modelos").GetArrayLength());
    }

    [Fact]
    public void ArquivoSalvaEAbreOEvento()
    {
        using var t = new Pasta();
        const string evento = "{\"nome\":\"Festa de São João\",\"local\":\"Praça da Sé\"}";
        // The save-then-open round trip must return the same text, accents included. Empty content
        // is refused with erro "vazio".
        var salvo = Janela("POST", "arquivo/salvar", new { conteudo = evento, caminho = t["festa.dorvefen"] });
        Assert.True(salvo.GetProperty("ok").GetBoolean());
        var aberto = Janela("POST", "arquivo/abrir", new { caminho = salvo.GetProperty("caminho").GetString() });
        Assert.Equal(evento, aberto.GetProperty("conteudo").GetString());
        Assert.Equal("vazio", Janela("POST", "arquivo/salvar", new { conteudo = "", caminho = t["festa.dorvefen"] }).GetProperty("erro").GetString());
    }

    [Fact]
    public void EventoGuardaOPngUmaVez()
    {
        var png = Convert.ToBase64String(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10 });
        var r = Janela("POST", "evento/save", new { name = "palco-1.png", pasta = "show-a", b64 = png });
        var path = r.GetProperty("path").GetString()!;
        // The file lands under Casa/DorveFen/Efeitos/Evento/Exemplos, in the given pasta, with the
        // bytes decoded from b64.
        Assert.Equal(Path.Combine(Casa, "DorveFen", "Efeitos", "Evento", "Exemplos", "show-a", "palco-1.png"), path);
        Assert.Equal(Convert.FromBase64String(png), File.ReadAllBytes(path));
        // Saving the same name again reports existed instead of writing; a name containing "../"
        // is refused with erro "nome".
        Assert.True(Janela("POST", "evento/save", new { name = "palco-1.png", pasta = "show-a", b64 = png }).GetProperty("existed").GetBoolean());
        Assert.Equal("nome", Janela("POST", "evento/save", new { name = "../palco.png", b64 = png }).GetProperty("erro").GetString());
    }

    [Fact]
    public void FxsaveEmDuasPartesEWireSemPatch()
    {
        var casa = Pasta.Casa;
        // Parts 0 and 1 of the same dir and name are appended in order, and the file is complete
        // after the part with last true. Together they give the five bytes asserted below, under
        // Casa/DorveFen/Efeitos/dir.
        var p0 = Json(FxFiles.Save(Corpo("{\"dir\":\"Show 1\",\"name\":\"clip.mp4\",\"part\":0,\"last\":false,\"b64\":\"AAEC\"}")));
        Assert.True(p0.GetProperty("ok").GetBoolean());
        var fim = Json(FxFiles.Save(Corpo("{\"dir\":\"Show 1\",\"name\":\"clip.mp4\",\"part\":1,\"last\":true,\"b64\":\"AwQ=\"}")));
        var path = fim.GetProperty("path").GetString()!;
        Assert.Equal(Path.Combine(casa, "DorveFen", "Efeitos", "Show 1", "clip.mp4"), path);
        Assert.Equal(new byte[] { 0, 1, 2, 3, 4 }, File.ReadAllBytes(path));
        // A name containing ".." is refused with erro "nome", and an .exe with erro "tipo".
        Assert.Equal("nome", Json(FxFiles.Save(Corpo("{\"name\":\"a..b.mp4\",\"b64\":\"AA==\"}"))).GetProperty("erro").GetString());
        Assert.Equal("tipo", Json(FxFiles.Save(Corpo("{\"name\":\"x.exe\",\"b64\":\"AA==\"}"))).GetProperty("erro").GetString());

        // Here InstallWire is expected to fail, with every patch error starting with "sem_patch:".
        var wire = Json(FxFiles.InstallWire());
        Assert.False(wire.GetProperty("ok").GetBoolean());
        Assert.All(wire.GetProperty("patches").EnumerateArray(), p => Assert.StartsWith("sem_patch:", p.GetProperty("erro").GetString()));
    }

    [Fact]
    public void ResolumeLePrefsEAplicaComBackup()
    {
        _ = Pasta.Casa;
        var docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        // Documents must resolve inside the temporary home, so the Resolume preference files below
        // are written only there.
        Assert.StartsWith(Pasta.Casa, docs);
        var prefs = Path.Combine(docs, "Resolume Arena", "Preferences");
        Directory.CreateDirectory(prefs);
        const string antigo = "<?xml version=\"1.0\"?><ScreenSetup name=\"antigo\"/>";
        File.WriteAllText(Path.Combine(prefs, "AdvancedOutput.xml"), antigo);
        File.WriteAllText(Path.Combine(prefs, "server.xml"), "<ServerController enabled=\"0\"/>");

        var info = Json(ResolumeFiles.Info());
        Assert.True(info.GetProperty("installed").GetBoolean());
        Assert.Equal(antigo, info.GetProperty("prefs").GetString());
        Assert.Contains("enabled=\"0\"", Json(ResolumeFiles.ReadPrefs()).GetProperty("server").GetString());

        const string novo = "<?xml version=\"1.0\"?><ScreenSetup name=\"novo\"/>";
        // mode "prefs" overwrites AdvancedOutput.xml and returns a backup path that holds the
        // previous content.
        var ap = Json(ResolumeFiles.Apply(JsonSerializer.SerializeToElement(new { mode = "prefs", xml = novo })));
        Assert.True(ap.GetProperty("ok").GetBoolean());
        Assert.Equal(novo, File.ReadAllText(Path.Combine(prefs, "AdvancedOutput.xml")));
        Assert.Equal(antigo, File.ReadAllText(ap.GetProperty("backup").GetString()!));

        // Without a mode, the xml is saved as a preset named after name, with '/' replaced by '-'.
        // A call with neither mode nor name is refused with erro "xml".
        var pr = Json(ResolumeFiles.Apply(JsonSerializer.SerializeToElement(new { name = "Tela 1/2", xml = novo })));
        Assert.EndsWith(Path.Combine("Presets", "Advanced Output", "Tela 1-2.xml"), pr.GetProperty("path").GetString());
        Assert.Equal("xml", Json(ResolumeFiles.Apply(JsonSerializer.SerializeToElement(new { xml = "<x/>" }))).GetProperty("erro").GetString());
    }

    [Fact]
    public void RelinkAchaOArquivoMovidoPeloNome()
    {
        using var t = new Pasta();
        Directory.CreateDirectory(t["a/b"]); Directory.CreateDirectory(t["c"]);
        File.WriteAllText(t["a/b/clip.mov"], ""); File.WriteAllText(t["c/clip.mov"], ""); File.WriteAllText(t["a/logo.png"], "");
        // The names are matched case-insensitively. Of the two copies of clip.mov, the one in c is
        // expected; falta.mp4 does not exist, so only two names are found.
        var achados = RelinkMidias.Buscar(t.Caminho, new HashSet<string>(["CLIP.MOV", "logo.png", "falta.mp4"], StringComparer.OrdinalIgnoreCase));
        Assert.Equal(2, achados.Count);
        Assert.Equal(t["c/clip.mov"], achados["clip.mov"]);
        Assert.Equal(t["a/logo.png"], achados["logo.png"]);
    }

    [Fact]
    public void PreferenciasLigamEFicamGuardadas()
    {
        using var t = new Pasta();
        var local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorveFen");
        try
        {
            // Starts from a file that does not exist, with true as the initial value. POST off is
            // then written, so configuring again reads it back as off. A POST without "on" returns
            // ok false.
            RecursosTeste.Configurar(t["rt.txt"], true);
            Assert.True(Json(RecursosTeste.Rota("GET", default)).GetProperty("on").GetBoolean());
            Assert.False(Json(RecursosTeste.Rota("POST", Corpo("{\"on\":false}"))).GetProperty("on").GetBoolean());
            RecursosTeste.Configurar(t["rt.txt"], true);
            Assert.False(RecursosTeste.Ligado);
            Assert.False(Json(RecursosTeste.Rota("POST", Corpo("{}"))).GetProperty("ok").GetBoolean());

            // AjusteCamadaSempre starts on, and turning it off persists "0" to its file.
            AjusteCamadaSempre.Configurar(t["cs.txt"]);
            Assert.True(Json(AjusteCamadaSempre.Rota("GET", default)).GetProperty("on").GetBoolean());
            AjusteCamadaSempre.Rota("POST", Corpo("{\"on\":false}"));
            AjusteCamadaSempre.Configurar(t["cs.txt"]);
            Assert.False(AjusteCamadaSempre.Ligado);
            Assert.Equal("0", File.ReadAllText(t["cs.txt"]));
        }
        finally
        {
            // Os outros testes do processo voltam a ler os marcadores de sempre.
            RecursosTeste.Configurar(Path.Combine(local, RecursosTeste.NomeArquivo(Canal.Motor)), Canal.Motor);
            AjusteCamadaSempre.Configurar(Path.Combine(local, "camada-sempre.txt"));
        }
    }

    [Fact]
    public void DxvConverteComOFfmpegLocal()
    {
        // ffmpeg is looked up by splitting PATH on ':', and the test fails if none is found. A
        // one-second 64×64 clip is then generated into the temp folder.
        var ff = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(':').Select(p => Path.Combine(p, "ffmpeg")).FirstOrDefault(File.Exists);
        Assert.True(ff != null, "falta o ffmpeg (apt-get install ffmpeg)");
        using var t = new Pasta();
        var clip = t["clip.mp4"];
        using (var p = Process.Start(new ProcessStartInfo(ff!, $"-hide_banner -nostdin -y -f lavfi -i testsrc=size=64x64:rate=10 -t 1 -pix_fmt yuv420p \"{clip}\"") { RedirectStandardError = true }))
        { p!.StandardError.ReadToEnd(); p.WaitForExit(); }
        try
        {
            // Forcar makes the dxv routes use this ffmpeg, and it is cleared in finally.
            FfmpegLocal.Forcar = ff;
            Assert.True(Json(DxvApp.Rota("GET", "dxv/estado", default)).GetProperty("ffmpeg").GetBoolean());
            // A list that names only a missing file gives erro "nada"; passing the folder instead
            // picks up the single clip, so total is 1.
            Assert.Equal("nada", Json(DxvApp.Rota("POST", "dxv/converter", Corpo($"{{\"arquivos\":[\"{t["falta.mp4"]}\"]}}"))).GetProperty("erro").GetString());
            var c = Json(DxvApp.Rota("POST", "dxv/converter", JsonSerializer.SerializeToElement(new { arquivos = new[] { t.Caminho } })));
            Assert.Equal(1, c.GetProperty("total").GetInt32());
            JsonElement job;
            var limite = DateTime.UtcNow.AddSeconds(30);
            // Polls the job every 50 ms for up to 30 s, until it stops running.
            do { Thread.Sleep(50); job = Json(DxvApp.Rota("GET", "dxv/job", default)); }
            while (job.GetProperty("rodando").GetBoolean() && DateTime.UtcNow < limite);
            Assert.True(job.GetProperty("fim").GetBoolean());
            var f = Assert.Single(job.GetProperty("feitos").EnumerateArray());
            Assert.Equal(clip, f.GetProperty("origem").GetString());
            // Sem o codificador DXV no ffmpeg da máquina, o resultado do arquivo é o erro.
            if (f.GetProperty("ok").GetBoolean()) Assert.True(File.Exists(DxvApp.Destino(clip)));
            else { Assert.Equal("falhou", f.GetProperty("erro").GetString()); Assert.False(File.Exists(DxvApp.Destino(clip) + ".parcial.mov")); }
        }
        finally { FfmpegLocal.Forcar = null; }
    }
}
