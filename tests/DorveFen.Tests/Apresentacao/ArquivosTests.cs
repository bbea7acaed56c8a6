/*
 * These tests check what is read from presentation files before they are opened: the features the
 * static mode drops, password detection by file signature, how exceptions map to error codes, and
 * the media-conversion job. Each test builds its input in its own temp folder. A conversion runs
 * as a background job that a POST starts, and FimDoJob polls the job route until it stops running.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Json;
using DorveFen.Apresentacao;
using Xunit;
using static DorveFen.Tests.App.Pasta;
using static DorveFen.Tests.Apresentacao.Apoio;

namespace DorveFen.Tests.Apresentacao;

/// <summary>O que se lê dos arquivos antes de abrir: o que o modo estático perde, senha, os erros do PowerPoint e a cópia de mídias.</summary>
public class ArquivosTests
{
    /// <summary>
    /// Namespace declarations for the p: and a: prefixes, spliced into the slide XML so that
    /// p:transition, p:timing and p:cTn resolve.
    /// </summary>
    const string P = "xmlns:p=\"http://schemas.openxmlformats.org/presentationml/2006/main\" xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\"";

    [Fact]
    public void DetectarOQueOEstaticoPerde()
    {
        var pasta = Pasta();
        // A media entry with a video extension is enough to flag video, with no slide XML at all.
        var video = PptxEstatico.Detectar(Pptx(pasta, "video.pptx", ("ppt/media/media1.mp4", "x")));
        Assert.True(video.video);
        Assert.False(video.audio || video.animacao || video.transicao);

        // Audio is read from the relationship type in the rels part, the transition from an effect
        // child under p:transition, and the animation from presetClass inside p:timing.
        var tudo = PptxEstatico.Detectar(Pptx(pasta, "tudo.pptx",
            ("ppt/slides/_rels/slide1.xml.rels", "<Relationships><Relationship Type=\"http://schemas.microsoft.com/office/2007/relationships/audio\" Target=\"../media/a.wav\"/></Relationships>"),
            ("ppt/slides/slide1.xml", $"<p:sld {P}><p:transition><p:fade/></p:transition><p:timing><p:tnLst><p:par><p:cTn presetClass=\"entr\"/></p:par></p:tnLst></p:timing></p:sld>")));
        Assert.True(tudo.audio && tudo.animacao && tudo.transicao);
        Assert.False(tudo.video);

        // transição só com velocidade (sem efeito) e presetClass fora do <p:timing> não contam
        var nada = PptxEstatico.Detectar(Pptx(pasta, "nada.pptx",
            ("ppt/slides/slide1.xml", $"<p:sld {P}><p:cSld presetClass=\"entr\"/><p:transition spd=\"slow\"></p:transition></p:sld>")));
        Assert.False(nada.Tem);

        // A file that is not a zip gives an empty result instead of an exception.
        var quebrado = Path.Combine(pasta, "quebrado.pptx");
        File.WriteAllText(quebrado, "não é zip");
        Assert.False(PptxEstatico.Detectar(quebrado).Tem);
    }

    [Fact]
    public void SenhaPelaAssinaturaOle()
    {
        var pasta = Pasta();
        // Both files get the same OLE signature, yet only the .pptx counts as protected, so the
        // extension decides what the signature means. A readable zip and a missing file both give
        // false.
        byte[] ole = { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 };
        File.WriteAllBytes(Path.Combine(pasta, "protegido.pptx"), ole);
        File.WriteAllBytes(Path.Combine(pasta, "antigo.ppt"), ole);
        Assert.True(ErroApresentacao.TemSenha(Path.Combine(pasta, "protegido.pptx")));
        Assert.False(ErroApresentacao.TemSenha(Path.Combine(pasta, "antigo.ppt")));
        Assert.False(ErroApresentacao.TemSenha(Pptx(pasta, "aberto.pptx", ("ppt/presentation.xml", "<p/>"))));
        Assert.False(ErroApresentacao.TemSenha(Path.Combine(pasta, "nao-existe.pptx")));
    }

    [Fact]
    public void ErroDoPowerPointViraCodigo()
    {
        // Maps an exception and an optional dialog title to the code. The null-forgiving operator
        // lets a null title reach De.
        string C(Exception e, string? dialogo = null) => ErroApresentacao.De(e, dialogo!).Codigo;
        var morto = new COMException("O servidor RPC não está disponível.", unchecked((int)0x800706BA));
        // o título do diálogo ganha de tudo, até do PowerPoint morto
        Assert.Equal("senha", C(morto, "Digite a Senha"));
        Assert.Equal("dialogo", C(morto, "Microsoft PowerPoint"));
        // The COM failure is still recognised when it arrives as an inner exception.
        Assert.Equal("pptFechou", C(new InvalidOperationException("falhou", morto)));
        Assert.Equal("caminhoLongo", C(new Exception("The file name must be 255 characters or fewer")));
        Assert.Equal("arquivoInvalido", C(new Exception("PowerPoint could not open the file.")));
        // A SlideShowSettings message becomes slideshow only when it comes as a COMException. The
        // same text in a plain Exception falls through to desconhecido.
        Assert.Equal("slideshow", C(new COMException("SlideShowSettings (unknown member) : Invalid request.")));
        Assert.Equal("desconhecido", C(new Exception("SlideShowSettings sem COM")));
        // An exception that is already an ErroApresentacao comes back as the same instance,
        // whatever dialog title is passed.
        var ja = new ErroApresentacao("senha", "x.pptx");
        Assert.Same(ja, ErroApresentacao.De(ja, "Outro diálogo"));
    }

    /// <summary>Um .ppt (formato antigo) não tem mídia a converter: o conversor responde "nada" em vez de cair.</summary>
    [Fact]
    public void ConverterPptAntigo()
    {
        var ppt = Path.Combine(Pasta(), "antigo.ppt");
        File.WriteAllBytes(ppt, new byte[] { 0xD0, 0xCF, 0x11, 0xE0 });
        // Rota returns JSON text. Here ok only means the job started, and the outcome is read from
        // FimDoJob.
        Assert.True(J(Midias.Rota("POST", "apres/midias/converter", J(new { path = ppt }))).GetProperty("ok").GetBoolean());
        Assert.Equal("nada", FimDoJob().GetProperty("erro").GetString());
    }

    /// <summary>Um .pptx com um vídeo H.264 embutido em .mov: pela janela, o ffmpeg converte e a cópia
    /// leva o .mp4 no lugar, com o slide apontando para ele.</summary>
    [Fact]
    public void ConverterVideoEmbutidoComFfmpeg()
    {
        // Looks for ffmpeg in each PATH entry split on ':', so the lookup expects a Unix-style
        // PATH.
        var ff = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(':').Select(p => Path.Combine(p, "ffmpeg")).FirstOrDefault(File.Exists);
        Assert.True(ff != null, "falta o ffmpeg (apt-get install ffmpeg)");
        var pasta = Pasta();
        var mov = Path.Combine(pasta, "clip.mov");
        // Encodes a one-second 64x64 test pattern as H.264 in a .mov. Reading stderr to the end
        // before waiting keeps the child from blocking on a full pipe.
        using (var p = Process.Start(new ProcessStartInfo(ff!, $"-hide_banner -nostdin -y -f lavfi -i testsrc=size=64x64:rate=10 -t 1 -c:v libx264 -pix_fmt yuv420p \"{mov}\"") { RedirectStandardError = true }))
        { p!.StandardError.ReadToEnd(); p.WaitForExit(); }
        var pptx = Pptx(pasta, "show.pptx", ("ppt/slides/_rels/slide1.xml.rels",
            "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId2\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/video\" Target=\"../media/media1.mov\"/></Relationships>"));
        // Reopens the zip in Update mode to add the real movie as the media entry that the rels
        // part targets.
        using (var z = ZipFile.Open(pptx, ZipArchiveMode.Update)) z.CreateEntryFromFile(mov, "ppt/media/media1.mov");
        try
        {
            // Forcar is static and shared, so the finally block resets it for the other tests.
            FfmpegLocal.Forcar = ff;
            Assert.True(Janela("POST", "apres/midias/converter", new { path = pptx, ffmpeg = true }).GetProperty("ok").GetBoolean());
            var job = FimDoJob();
            Assert.True(job.GetProperty("fim").GetBoolean(), job.ToString());
            Assert.Equal("ffmpeg", job.GetProperty("itens")[0].GetProperty("motor").GetString());
            using var copia = ZipFile.OpenRead(job.GetProperty("copia").GetString()!);
            Assert.Null(copia.GetEntry("ppt/media/media1.mov"));
            Assert.True(copia.GetEntry("ppt/media/media1.mp4")!.Length > 0);
            using var rels = copia.GetEntry("ppt/slides/_rels/slide1.xml.rels")!.Open();
            Assert.Contains("Target=\"../media/media1.mp4\"", new StreamReader(rels).ReadToEnd());
        }
        finally { FfmpegLocal.Forcar = null; }
    }

    /// <summary>
    /// Polls the job route every 50 ms, up to 600 times (about 30 s), and fails if the job is still
    /// running after that.
    /// </summary>
    static JsonElement FimDoJob()
    {
        JsonElement job = default;
        for (int i = 0; i < 600; i++)
        {
            job = J(Midias.Rota("GET", "apres/midias/job", Vazio));
            if (!job.GetProperty("rodando").GetBoolean()) break;
            Thread.Sleep(50);
        }
        Assert.False(job.GetProperty("rodando").GetBoolean());
        return job;
    }
}
