namespace DorveFen.Dxv;

/// <summary>
/// Saída de uma decodificação, reaproveitável entre quadros: os vetores crescem só quando o próximo quadro for
/// maior que a capacidade atual, então, depois de aquecer, decodificar não aloca nada.
/// </summary>
public sealed class DxvFrameBuffer
{
    /// <summary>Folga no fim dos vetores; nunca entra nos tamanhos reportados.</summary>
    internal const int Padding = 64;

    /// <summary>
    /// Plane0 is longer than Plane0Size by at least Padding bytes, and may be longer still when it
    /// was grown for an earlier, larger frame.
    /// </summary>
    public byte[] Plane0 { get; private set; } = Array.Empty<byte>();

    /// <summary>Segunda plana, presente só nos formatos que a têm.</summary>
    public byte[] Plane1 { get; private set; } = Array.Empty<byte>();

    /// <summary>Formato do conteúdo, repetido do cabeçalho para quem lê o buffer sozinho.</summary>
    public DxvTextureFormat Format { get; private set; }

    /// <summary>Largura codificada em pixels.</summary>
    public int CodedWidth { get; private set; }

    /// <summary>Altura codificada em pixels.</summary>
    public int CodedHeight { get; private set; }

    /// <summary>Largura da plana 0 em pixels: igual ao codificado.</summary>
    public int Plane0Width => CodedWidth;

    /// <summary>Altura da plana 0 em pixels: igual ao codificado.</summary>
    public int Plane0Height => CodedHeight;

    /// <summary>Tamanho em bytes da plana 0, sem a folga do vetor.</summary>
    public int Plane0Size { get; private set; }

    /// <summary>Bytes por linha de blocos da plana 0.</summary>
    public int Plane0RowPitch { get; private set; }

    /// <summary>Largura da plana 1 em pixels: metade do codificado, arredondada a blocos de 4.</summary>
    public int Plane1Width { get; private set; }

    /// <summary>Altura da plana 1 em pixels.</summary>
    public int Plane1Height { get; private set; }

    /// <summary>Tamanho em bytes da plana 1, ou zero quando o formato não a tem: teste esse antes de ler os
    /// bytes, eles não são válidos fora do tamanho.</summary>
    public int Plane1Size { get; private set; }

    /// <summary>Bytes por linha de blocos da plana 1 (16 bytes por bloco).</summary>
    public int Plane1RowPitch { get; private set; }

    /// <summary>Indica se há plana 1 neste quadro.</summary>
    public bool HasPlane1 => Plane1Size > 0;

    /// <summary>
    /// Sizes the planes for a frame. Coded dimensions are truncated to whole 4x4 blocks. Bc1 and
    /// HqYCoCg use 8-byte blocks, the rest 16. For example, Bc1 at 1920x1080 gives 480 blocks per
    /// row, 270 rows, pitch 3840 and size 1,036,800.
    /// </summary>
    internal void Prepare(DxvTextureFormat fmt, int cw, int ch)
    {
        Format = fmt;
        CodedWidth = cw;
        CodedHeight = ch;
        int wb = cw / 4, hb = ch / 4;
        int bloco = fmt switch
        {
            DxvTextureFormat.Bc1 => 8,
            DxvTextureFormat.HqYCoCg => 8,
            _ => 16
        };
        Plane0RowPitch = wb * bloco;
        Plane0Size = Plane0RowPitch * hb;
        // Arrays only grow and are never cleared, so bytes past the reported size may hold an
        // older frame.
        if (Plane0.Length < Plane0Size + Padding) Plane0 = new byte[Plane0Size + Padding];
        if (fmt is DxvTextureFormat.HqYCoCg or DxvTextureFormat.HqYcg6Yg10)
        {
            // Plane 1 is half size, truncated to whole blocks. At 1920x1080 that is 960x540,
            // 240x135 blocks, pitch 3840 and size 518,400.
            int w1 = cw / 2, h1 = ch / 2;
            int wb1 = w1 / 4, hb1 = h1 / 4;
            Plane1Width = wb1 * 4;
            Plane1Height = hb1 * 4;
            Plane1RowPitch = wb1 * 16;
            Plane1Size = Plane1RowPitch * hb1;
            if (Plane1.Length < Plane1Size + Padding) Plane1 = new byte[Plane1Size + Padding];
        }
        else
        {
            // Zeroing the size is what makes HasPlane1 false. The Plane1 array itself is kept,
            // with stale contents.
            Plane1Size = Plane1Width = Plane1Height = Plane1RowPitch = 0;
        }
    }
}
