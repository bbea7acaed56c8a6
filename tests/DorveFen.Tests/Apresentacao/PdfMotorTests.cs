/*
 * These tests read and write the PDF engine preference through PdfSource.RotaPref. The route
 * reports the stored preference, the effective mode, whether PDFium is present and its state. A
 * valid POST persists the choice to pdf-motor-pref.txt in the app data folder, and that file
 * outlives the test, so the test ends by setting the preference back to windows.
 */
using DorveFen.Apresentacao;
using Xunit;
using static DorveFen.Tests.Apresentacao.Apoio;

namespace DorveFen.Tests.Apresentacao;

/// <summary>prefs/pdf-motor: qual motor abre os PDFs e o estado do PDFium.</summary>
public class PdfMotorTests
{
    [Fact]
    public void LeEGravaAPreferencia()
    {
        var g = J(PdfSource.RotaPref("GET", Vazio));
        Assert.True(g.GetProperty("ok").GetBoolean());
        // The test starts from windows with PDFium absent, so it depends on no earlier run leaving
        // the file at pdfium.
        Assert.Equal("windows", g.GetProperty("pref").GetString());
        Assert.Equal("windows", g.GetProperty("modo").GetString());
        Assert.False(g.GetProperty("pdfium").GetBoolean());
        Assert.Equal("ausente", g.GetProperty("pdfiumEstado").GetString());

        var p = J(PdfSource.RotaPref("POST", J("""{"modo":"pdfium"}""")));
        Assert.Equal("pdfium", p.GetProperty("pref").GetString());
        Assert.Equal("pdfium", p.GetProperty("modo").GetString());
        Assert.Equal("pdfium", File.ReadAllText(Path.Combine(Dados, "pdf-motor-pref.txt")));
        Assert.Equal("pdfium", J(PdfSource.RotaPref("GET", Vazio)).GetProperty("pref").GetString());

        // modo desconhecido não mexe na preferência guardada
        var e = J(PdfSource.RotaPref("POST", J("""{"modo":"rapido"}""")));
        Assert.False(e.GetProperty("ok").GetBoolean());
        Assert.Equal("pdfium", J(PdfSource.RotaPref("GET", Vazio)).GetProperty("pref").GetString());

        PdfSource.RotaPref("POST", J("""{"modo":"windows"}"""));
    }
}
