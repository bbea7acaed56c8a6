namespace DorveFen.Dxv;

/// <summary>Cabeçalho de um quadro DXV, lido sem decodificar os blocos.</summary>
/// <param name="Format">Formato do conteúdo.</param>
public readonly record struct DxvFrameHeader(
    DxvTextureFormat Format,
    DxvCompression Compression,
    int VersionMajor,
    int VersionMinor,
    bool LegacyHeader,
    int HeaderBytes);
