/*
 * Checks the static command-line verification mode and the choice of which screens get an
 * identification card. Verificacao keeps its state across calls, so each test resets it with
 * Preparar([]) in finally. IdentificarTelas is fed a displays JSON, a reading of the motor
 * output's health and the desk's rectangle. It must leave out the screen the motor outputs to,
 * and, when that screen is unknown, show only the desk.
 */
using Xunit;
using System.Text.Json.Nodes;
using static DorveFen.Tests.App.Pasta;

namespace DorveFen.Tests.App;

public class VerificacaoTests
{
    [Fact]
    public void PrepararLeALinhaDeComando()
    {
        try
        {
            // Preparar returns -1 to let startup continue, and Ativo follows --verificar. An
            // unknown extra argument returns Argumentos and leaves the mode off.
            Assert.Equal(-1, Verificacao.Preparar([]));
            Assert.False(Verificacao.Ativo);
            Assert.Equal(-1, Verificacao.Preparar(["--verificar"]));
            Assert.True(Verificacao.Ativo);
            var outra = "--outra-" + Guid.NewGuid().ToString("N");
            Assert.Equal(Verificacao.Argumentos, Verificacao.Preparar(["--verificar", outra]));
            Assert.False(Verificacao.Ativo);
            // a linha do log leva o prefixo da verificação uma vez só
            var linha = File.ReadLines(Path.Combine(Path.GetTempPath(), "dorvefen-desktop.log")).Last(l => l.Contains(outra));
            // The first nine characters written before the message are skipped, and the prefix
            // must appear only once.
            Assert.Equal($"verificação: argumento desconhecido: {outra} (uso: DorveFen.exe --verificar)", linha[9..]);
        }
        finally { Verificacao.Preparar([]); }
    }

    [Fact]
    public void RotaProibidaSoNaVerificacao()
    {
        string[] abrem = ["apres/pick", "arquivo/salvar", "logout", "motor/video-escolher", "displays/identificar", "rzpick"];
        string[] quietas = ["status", "motor/estado", "mesa/estado", "dxv/estado"];
        try
        {
            Verificacao.Preparar([]);
            // With no --verificar no route is forbidden; with it, the routes in abrem are
            // forbidden and the ones in quietas stay allowed.
            Assert.All(abrem.Concat(quietas), r => Assert.False(Verificacao.RotaProibida(r)));
            Verificacao.Preparar(["--verificar"]);
            Assert.All(abrem, r => Assert.True(Verificacao.RotaProibida(r)));
            Assert.All(quietas, r => Assert.False(Verificacao.RotaProibida(r)));
        }
        finally { Verificacao.Preparar([]); }
    }
}

public class IdentificarTelasTests
{
    [Fact]
    public void PulaATelaDaSaidaDoMotorPelaSaude()
    {
        var displays = Corpo("""
            {"displays":[
              {"gdi":"\\\\.\\DISPLAY1","name":"Mesa","x":0,"y":0,"w":1920,"h":1080,"hz":60,"primary":true,"signalW":1920,"signalH":1080},
              {"gdi":"\\\\.\\DISPLAY2","name":"LED","x":1920,"y":0,"w":1920,"h":1080,"hz":59.94,"primary":false,"signalW":3840,"signalH":2160},
              {"gdi":"\\\\.\\DISPLAY3","name":"","x":0,"y":1080,"w":0,"h":0,"hz":60,"primary":false}]}
            """);
        var telas = IdentificarTelas.DeDisplays(displays);
        // The third display has zero size and is dropped, leaving two.
        Assert.Equal(2, telas.Count);
        var saude = JsonNode.Parse("{\"saidaAtiva\":true,\"monitor\":\"\",\"saidaX\":1920,\"saidaY\":0,\"saidaW\":1920,\"saidaH\":1080}")!.AsObject();
        var saida = IdentificarTelas.LerSaida(true, true, true, saude);
        Assert.False(saida.Duvida);
        var mesa = new IdentificarTelas.Ret(0, 0, 1920, 1080);
        // The output rectangle at 1920,0 with size 1920×1080 matches DISPLAY2, so that screen is
        // skipped with motivo "saida" and only DISPLAY1 is shown.
        var (mostrar, puladas) = IdentificarTelas.Escolher(telas, "todas", saida, mesa);
        Assert.Equal(@"\\.\DISPLAY1", Assert.Single(mostrar).Gdi);
        Assert.Equal((@"\\.\DISPLAY2", "saida"), (Assert.Single(puladas).T.Gdi, puladas[0].Motivo));

        var c = IdentificarTelas.Montar(telas[1], false, "en", 1500);
        Assert.Equal("SCREEN 2", c.Titulo);
        // The line shows the signal resolution, 3840×2160, rather than the desktop size.
        Assert.Equal("3840×2160 @ 59.94 Hz", c.Linhas[2]);

        // Sem saúde a saída está ligada em lugar incerto: só a tela da Mesa recebe cartaz.
        var duvida = IdentificarTelas.LerSaida(true, false, true, null);
        Assert.True(duvida.Duvida);
        // With no choice and an uncertain output, only the screen matching the desk rectangle is
        // shown.
        Assert.Equal(@"\\.\DISPLAY1", Assert.Single(IdentificarTelas.Escolher(telas, null, duvida, mesa).Mostrar).Gdi);
    }
}
