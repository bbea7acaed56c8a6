using Xunit;
using System.Reflection;
using System.Text;
using System.Text.Json;
using static DorveFen.Tests.App.Pasta;

namespace DorveFen.Tests.Banco;

/// <summary>Licença, atualizações e o pacote de conteúdo, sem servidor nenhum: tudo recusa ou fica offline.</summary>
public class LicencaTests
{
    static string B64u(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    [Fact]
    public void Verify_RecusaTokenForjadoEMalformado()
    {
        var payload = B64u(Encoding.UTF8.GetBytes("""{"email":"a@b.c","mid":"m","iat":1,"exp":99999999999999}"""));
        Assert.Null(License.Verify(payload + "." + B64u(new byte[64])));   // assinatura que não é do servidor
        Assert.Null(License.Verify(payload));                              // sem a parte da assinatura
        Assert.Null(License.Verify(payload + ".%%%"));                     // assinatura que nem é base64
    }

    [Fact]
    public void Atualizacoes_Offline()
    {
        var r = JsonSerializer.SerializeToElement(ContentUpdate.Check().GetAwaiter().GetResult());
        Assert.False(r.GetProperty("available").GetBoolean());
        Assert.True(r.GetProperty("offline").GetBoolean());
        Assert.Equal(0, r.GetProperty("current").GetInt32());
        var v = JsonSerializer.SerializeToElement(Versions.Check().GetAwaiter().GetResult());
        Assert.True(v.GetProperty("offline").GetBoolean());
        Assert.Null(Versions.LastUrl);
    }

    /// <summary>Um manifesto assinado sem a parte exe fala do pacote de conteúdo: "update" diz que não há programa novo.</summary>
    [Fact]
    public void Update_ManifestoSemExe()
    {
        // o que o ContentUpdate guarda depois de um manifesto de assinatura válida (a chave privada não está aqui)
        var latest = typeof(ContentUpdate).GetField("latest", BindingFlags.NonPublic | BindingFlags.Static)!;
        latest.SetValue(null, JsonDocument.Parse("""{"build":999,"version":"9.9","file":"app-999.lhpk","sha256":"00"}""").RootElement.Clone());
        try
        {
            var v = Janela("GET", "update");
            Assert.False(v.GetProperty("available").GetBoolean());
            Assert.Equal(System.Windows.Forms.Application.ProductVersion.Split('+')[0], v.GetProperty("current").GetString());
        }
        finally { latest.SetValue(null, null); }
    }

    [Fact]
    public void ExeDownload_OfflineMandaPraPagina()
    {
        ExeDownload.Iniciar();
        var fim = Environment.TickCount64 + 10_000;
        JsonElement s;
        while ((s = JsonSerializer.SerializeToElement(ExeDownload.Status())).GetProperty("fase").GetString() == "verificando")
        {
            Assert.True(Environment.TickCount64 < fim, "tempo esgotado");
            Thread.Sleep(20);
        }
        Assert.Equal("pagina", s.GetProperty("fase").GetString());
        Assert.Equal("", s.GetProperty("caminho").GetString());
        Assert.False(JsonSerializer.SerializeToElement(ExeDownload.AbrirPasta()).GetProperty("ok").GetBoolean());
    }

    [Fact]
    public void Pack_FechadoSemLeitor()
    {
        var chave = new byte[32];
        Assert.False(Pack.Load(chave));
        Assert.Throws<NotSupportedException>(() => Pack.Open(new byte[64], chave));
        Assert.Throws<NotSupportedException>(() => Pack.BuildOf(new byte[64]));
        Assert.Equal(0, Pack.Build);
        Assert.Null(Pack.Files);
    }

    [Fact]
    public void Pack_Mime()
    {
        Assert.Equal("text/html; charset=utf-8", Pack.Mime("index.html"));
        Assert.Equal("application/json; charset=utf-8", Pack.Mime("js/lang/palco-keys.JSON"));   // extensão em maiúsculas
        Assert.Equal("application/octet-stream", Pack.Mime("sem-extensao"));
    }
}
