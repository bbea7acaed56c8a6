namespace DorveFen.Dxv;

/// <summary>
/// Members take implicit values 0..3, so reordering them changes their numbers.
/// </summary>
public enum DxvTextureFormat
{
    Bc1,               // BC1 plano
    Bc3Premultiplied,  // DXT5 pré-multiplicado
    HqYCoCg,           // HQ YCoCg
    HqYCoCgAlpha,      // HQ YCoCg + alfa
    Bc3 = Bc3Premultiplied,        // mesmo formato: BC3 (DXT5)
    HqYcg6Yg10 = HqYCoCgAlpha,     // mesmo formato: tag 'YG10'
}

public enum DxvCompression { Lz = 0, Lzf = 1, Raw = 2 }
