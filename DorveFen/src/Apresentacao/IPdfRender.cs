namespace DorveFen.Apresentacao;

/// <summary>
/// Um motor que desenha páginas de PDF (Windows.Data.Pdf ou PDFium). Índices de página começam em 0.
/// </summary>
public interface IPdfRender : IDisposable
{
    /// <summary>"windows" ou "pdfium".</summary>
    string Nome { get; }
    int PageCount { get; }
    /// <summary>Desenha a página inteira, centrada, num quadro BGRA de w×h (canvas com w*h*4 bytes).</summary>
    void RenderInto(int index, byte[] canvas, int w, int h);
    /// <summary>Miniatura JPEG na largura pedida; a altura segue a proporção da página.</summary>
    byte[] ThumbJpeg(int index, int width);
}
