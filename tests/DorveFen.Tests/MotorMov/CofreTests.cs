using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using DorveFen.Motor;
using Xunit;

namespace DorveFen.Tests.MotorMov;

public sealed class CofreTests : IDisposable
{
    readonly string pasta = Directory.CreateTempSubdirectory("dorvefen-cofre").FullName;
    public void Dispose() => Directory.Delete(pasta, true);

    // CofreArquivo is compiled into both exes from one source, so its name is ambiguous here: the
    // app's copy (DorveFen.exe) is reached by reflection and locks the file, as the app does.
    static readonly Type CofreDoApp = typeof(MotorPonte).Assembly.GetType("DorveFen.Banco.CofreArquivo")!;
    static object Chamar(Type t, string metodo, params object[] a) => t.GetMethod(metodo)!.Invoke(null, a)!;

    static byte[] LerTudo(LeitorCofre lc)
    {
        var b = new byte[lc.Tamanho];
        lc.Ler(0, b);
        return b;
    }

    [Fact]
    public void ArquivoDoCofre_LeIgualAbertoOuTrancado_EBlocoAlteradoFalha()
    {
        // Mais de 4 MiB: a cabeça e o moov são regiões do cofre; o meio do mdat fica fora.
        var caminho = Path.Combine(pasta, "banco.mov");
        File.WriteAllBytes(caminho, Mov.Arquivo(RandomNumberGenerator.GetBytes((4 << 20) + 100_000),
            Mov.Trak("vide", 30, 1, Mov.Video("DXD3", 16, 4), [(1, 1)], [(1, 1)], 36, new int[1], [Mov.Dados])));
        var original = File.ReadAllBytes(caminho);
        var chave = RandomNumberGenerator.GetBytes(32);
        var info = Chamar(CofreDoApp, "Preparar", caminho, chave);
        // O que o app manda ao motor no pedido "video" (banco:{regioes,bloco,macs,tamanho}).
        var json = (JsonObject)Chamar(typeof(MotorPonte), "CofreJson", info);
        var cofre = CofreDados.De(JsonDocument.Parse(json.ToJsonString()).RootElement);

        using (var lc = new LeitorCofre(caminho, chave, cofre))
        {
            Assert.Equal(original, LerTudo(lc));
            Assert.Equal((65L, 0L), (lc.BlocosAbertos, lc.BlocosTrancados));
        }

        Assert.Equal("Ok", Chamar(CofreDoApp, "Aplicar", caminho, chave, info, true).ToString());
        Assert.NotEqual(original, File.ReadAllBytes(caminho));
        using (var lc = new LeitorCofre(caminho, chave, cofre))
        {
            Assert.Equal(original, LerTudo(lc));
            Assert.Equal((0L, 65L), (lc.BlocosAbertos, lc.BlocosTrancados));
            Assert.Equal("DXD3", QtDemuxer.Abrir(lc).Video!.Fourcc);
        }

        using (var fs = File.Open(caminho, FileMode.Open))
        {
            fs.Position = 100_000;
            int b = fs.ReadByte();
            fs.Position = 100_000;
            fs.WriteByte((byte)(b ^ 1));
        }
        using (var lc = new LeitorCofre(caminho, chave, cofre))
        {
            Assert.Throws<CofreException>(() => lc.Ler(99_000, new byte[2000]));
            Assert.Equal(1, lc.Releituras);
        }
    }
}
