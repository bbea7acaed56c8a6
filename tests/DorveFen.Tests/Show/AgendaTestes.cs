/*
 * Tests the schedule controller, which is driven by a hand-set clock, and the schedule's HTTP
 * route. Fired entries land in the deck's external queue, which Pagina.Publicar reads. Each test
 * calls Publicar first to empty that queue. The shared "Show" xUnit collection keeps these classes
 * from running in parallel against it.
 */
using Xunit;
namespace DorveFen.Tests.Show;

[Collection("Show")]
public class AgendaTestes
{
    [Fact]
    public void DisparaNaHora()
    {
        Pagina.Publicar();
        var agora = new DateTimeOffset(2026, 3, 2, 11, 59, 59, TimeSpan.Zero);
        // The clock lambda captures agora, so reassigning it moves the controller's time. comTimer
        // false makes Tick the only trigger.
        using var ag = new AgendaControle(() => Deck.EstadoPublicado, (acao, arg, de, ev) => Deck.EnfileirarExterno(acao, arg, de, ev),
            relogio: () => agora, fuso: TimeZoneInfo.Utc, comTimer: false);
        Assert.Equal(1, ag.Instalar("abre;12:00;todos;cena;2\n", "ev1"));
        Assert.True(ag.Ligar().ok);
        Assert.Null(ag.Armar(true));
        ag.Tick();
        Assert.Empty(Pagina.Publicar());
        // 11:59:59 plus 2 s is 12:00:01, past the 12:00 entry, so this Tick fires it exactly once.
        agora = agora.AddSeconds(2);
        ag.Tick();
        var c = Assert.Single(Pagina.Publicar());
        Assert.Equal(("cena", 2, "ag:abre", "ev1"),
            (c.GetProperty("acao").GetString(), c.GetProperty("arg").GetProperty("n").GetInt32(),
             c.GetProperty("de").GetString(), c.GetProperty("ev").GetString()));
    }

    [Fact]
    public void RecusaLinhaRuim()
    {
        Pagina.Publicar();
        var r = Pagina.J(AgendaRede.Rota("POST", "agenda/entradas",
            Pagina.J(new { csv = "abre;12:00;todos;cena;2\nruim;25:00;todos;take\n" })));
        var linhas = r.GetProperty("previa").GetProperty("linhas");
        Assert.Equal("ok", linhas[0].GetProperty("situacao").GetString());
        Assert.Equal("erro", linhas[1].GetProperty("situacao").GetString());
        Assert.Contains("fora da faixa", linhas[1].GetProperty("motivo").GetString());
        // One bad row is enough for the table not to be installed.
        Assert.False(r.GetProperty("instalada").GetBoolean());
    }
}
