/*
 * These tests exercise font listing and replacement on a .pptx built as a zip. The theme declares
 * a major and a minor font, two slides use fonts by name or by theme reference, and the master
 * names Arial. Installed fonts are faked by swapping the static Fontes.Instalada predicate, which
 * is restored in finally. A replacement writes a copy next to the deck and leaves the original as
 * it was.
 */
using DorveFen.Apresentacao;
using Xunit;
using static DorveFen.Tests.Apresentacao.Apoio;

namespace DorveFen.Tests.Apresentacao;

/// <summary>apres/fontes e apres/fontes/trocar num .pptx montado com zip.</summary>
public class FontesTests
{
    const string A = "xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\"";

    /// <summary>
    /// There is no slide2, so the reported slide numbers (1 and 3) come from the part names rather
    /// than from a running count.
    /// </summary>
    static string Deck(string pasta) => Pptx(pasta, "culto.pptx",
        ("ppt/theme/theme1.xml", $"<a:theme {A}><a:themeElements><a:fontScheme name=\"f\"><a:majorFont><a:latin typeface=\"Fonte Tema\"/></a:majorFont><a:minorFont><a:latin typeface=\"Calibri\"/></a:minorFont></a:fontScheme></a:themeElements></a:theme>"),
        ("ppt/slides/slide1.xml", $"<p:sld {A}><a:rPr><a:latin typeface=\"Fonte Sumida\"/></a:rPr><a:rPr><a:latin typeface=\"+mn-lt\"/></a:rPr></p:sld>"),
        ("ppt/slides/slide3.xml", $"<p:sld {A}><a:rPr><a:latin typeface=\"Fonte Sumida\"/><a:sym typeface=\"Fonte Tema\"/></a:rPr></p:sld>"),
        ("ppt/slideMasters/slideMaster1.xml", $"<p:sldMaster {A}><a:latin typeface=\"Arial\"/></p:sldMaster>"));

    [Fact]
    public void ListaETrocaAFonteQueFalta()
    {
        var antes = Fontes.Instalada;
        // Only Fonte Tema passes the predicate, yet Calibri is still reported as equivalente
        // rather than faltando.
        Fontes.Instalada = n => n == "Fonte Tema";
        try
        {
            var pasta = Pasta();
            var deck = Deck(pasta);
            var r = J(Fontes.Rota("POST", "apres/fontes", J(new { path = deck })));
            Assert.True(r.GetProperty("ok").GetBoolean());
            Assert.Equal(new[] { "Fonte Sumida" }, r.GetProperty("faltando").EnumerateArray().Select(x => x.GetString()));
            var fontes = r.GetProperty("fontes").EnumerateArray().ToDictionary(x => x.GetProperty("nome").GetString()!);
            // a que falta vem primeiro; "+mn-lt" é referência ao tema, não fonte
            Assert.Equal("Fonte Sumida", r.GetProperty("fontes")[0].GetProperty("nome").GetString());
            Assert.Equal(new[] { "Arial", "Calibri", "Fonte Sumida", "Fonte Tema" }, fontes.Keys.Order());
            Assert.Equal(new[] { 1, 3 }, fontes["Fonte Sumida"].GetProperty("slides").EnumerateArray().Select(x => x.GetInt32()));
            Assert.Equal("faltando", fontes["Fonte Sumida"].GetProperty("estado").GetString());
            Assert.True(fontes["Fonte Tema"].GetProperty("tema").GetBoolean());
            Assert.Equal("instalada", fontes["Fonte Tema"].GetProperty("estado").GetString());
            Assert.Equal("equivalente", fontes["Calibri"].GetProperty("estado").GetString());
            // Arial appears only in the master, so its slide list is empty.
            Assert.Empty(fontes["Arial"].GetProperty("slides").EnumerateArray());

            var t = J(Fontes.Rota("POST", "apres/fontes/trocar", J(new { path = deck, para = "Arial", de = new[] { "Fonte Sumida" } })));
            Assert.True(t.GetProperty("ok").GetBoolean());
            // Two replacements happen, one typeface attribute in slide1 and one in slide3. The
            // a:sym in slide3 names Fonte Tema, which is not in de, so it is left alone.
            Assert.Equal(2, t.GetProperty("trocadas").GetInt32());
            var copia = t.GetProperty("path").GetString()!;
            // The copy keeps the original's base name plus a fixed suffix and is written in the
            // same folder.
            Assert.Equal(Path.Combine(pasta, "culto (fonte trocada DorveFen).pptx"), copia);
            Assert.Empty(J(Fontes.Analisar(copia)).GetProperty("faltando").EnumerateArray());
            // o original fica como estava e a segunda cópia ganha outro nome
            Assert.Single(J(Fontes.Analisar(deck)).GetProperty("faltando").EnumerateArray());
            var t2 = J(Fontes.Rota("POST", "apres/fontes/trocar", J(new { path = deck, para = "Arial", de = new[] { "Fonte Sumida" } })));
            Assert.Equal(Path.Combine(pasta, "culto (fonte trocada DorveFen) (2).pptx"), t2.GetProperty("path").GetString());
        }
        finally { Fontes.Instalada = antes; }
    }

    [Fact]
    public void PedidosRecusados()
    {
        var pasta = Pasta();
        var deck = Deck(pasta);
        var txt = Path.Combine(pasta, "notas.txt");
        File.WriteAllText(txt, "x");
        // Each refusal comes back as an erro code in the response rather than as an exception.
        string Erro(string rota, object d) => J(Fontes.Rota("POST", rota, J(d))).GetProperty("erro").GetString()!;
        Assert.Equal("arquivo", Erro("apres/fontes", new { path = Path.Combine(pasta, "nao.pptx") }));
        Assert.Equal("tipo", Erro("apres/fontes", new { path = txt }));
        // Comic Sans MS is refused as a target while Arial is accepted, and an empty de list gives
        // nada.
        Assert.Equal("fonte", Erro("apres/fontes/trocar", new { path = deck, para = "Comic Sans MS", de = new[] { "Fonte Sumida" } }));
        Assert.Equal("nada", Erro("apres/fontes/trocar", new { path = deck, para = "Arial", de = Array.Empty<string>() }));
        File.WriteAllText(Path.Combine(pasta, "quebrado.pptx"), "não é zip");
        Assert.Equal("leitura", Erro("apres/fontes", new { path = Path.Combine(pasta, "quebrado.pptx") }));
        // No refused request leaves a file behind: the folder holds only the three files the test
        // wrote.
        Assert.Equal(new[] { "culto.pptx", "notas.txt", "quebrado.pptx" }, Directory.GetFiles(pasta).Select(Path.GetFileName).Order());
    }
}
