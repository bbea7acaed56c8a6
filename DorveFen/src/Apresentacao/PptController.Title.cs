using System;

namespace DorveFen.Apresentacao;

/// <summary>Operações em slides PPT via PowerPoint (late-bound).</summary>
public sealed partial class PptController : IDisposable
{
    private static object Title(dynamic pres, int idx, int rgb, string title, string? sub)
    {
        // Slide só com título: fundo sólido na cor indicada e texto branco.
    dynamic slide = pres.Slides.Add(idx, 11);
    // Cleared first so the slide stops using the master background and the fill below shows.
    slide.FollowMasterBackground = msoFalse;
    slide.Background.Fill.Solid();
    slide.Background.Fill.ForeColor.RGB = rgb;

    dynamic titulo = slide.Shapes.Title.TextFrame.TextRange;

    titulo.Text = title;
    titulo.Font.Size = 54;
    titulo.Font.Color.RGB = 16777215;
    // Automation expects -1 for true.
    titulo.Font.Bold = msoTrue;

    // Null skips the box; empty text still adds one.
    if (sub != null)
    {
      dynamic subt = slide.Shapes.AddTextbox(1, 60f, 400f, 840f, 80f).TextFrame.TextRange;
      subt.Text = sub;
      subt.Font.Size = 28;
      subt.Font.Color.RGB = 16777215;
    }

    return slide;
    }
}
