namespace DorveFen.Motor;

/// <summary>Uma chamada do Media Foundation que falhou: onde, e o código explicado.</summary>
internal sealed class MfException : Exception
{
    public int Hr { get; }

    public MfException(int hr, string onde) : base($"{onde}: {Explicar(hr)}") => Hr = hr;

    /// <summary>O HRESULT em texto: o nome e o que quer dizer, para os códigos que aparecem abrindo
    /// e tocando vídeo; os outros, só o número.</summary>
    public static string Explicar(int hr) => unchecked((uint)hr) switch
    {
        0xC00D36B0 => "MF_E_PLATFORM_NOT_INITIALIZED: o Media Foundation não foi iniciado",
        0xC00D36B2 => "MF_E_INVALIDREQUEST: pedido fora de hora",
        0xC00D36B3 => "MF_E_INVALIDSTREAMNUMBER: o arquivo não tem essa faixa",
        0xC00D36B4 => "MF_E_INVALIDMEDIATYPE: o decodificador não entrega esse formato",
        0xC00D36B5 => "MF_E_NOTACCEPTING: o decodificador não aceita mais dados agora",
        0xC00D36B9 => "MF_E_NO_MORE_TYPES: não há mais formatos nessa faixa",
        0xC00D36BE => "MF_E_INVALID_FILE_FORMAT: o arquivo está num formato inválido",
        0xC00D36C3 => "MF_E_UNSUPPORTED_SCHEME: o caminho não é um arquivo que o Windows abra",
        0xC00D36C4 => "MF_E_UNSUPPORTED_BYTESTREAM_TYPE: o Windows não reconhece este tipo de arquivo",
        0xC00D36CB => "MF_E_INVALID_STREAM_DATA: dados do vídeo corrompidos",
        0xC00D3E84 => "MF_E_END_OF_STREAM: fim do arquivo",
        0xC00D3E85 => "MF_E_SHUTDOWN: o Media Foundation já foi encerrado",
        0xC00D5212 => "MF_E_TOPO_CODEC_NOT_FOUND: não há decodificador instalado para este formato",
        0xC00D6D60 => "MF_E_TRANSFORM_TYPE_NOT_SET: o decodificador ficou sem formato",
        0xC00D6D76 => "MF_E_UNSUPPORTED_D3D_TYPE: a placa de vídeo não decodifica este formato",
        0x80004001 => "E_NOTIMPL: operação não suportada",
        0x80004005 => "E_FAIL: falha sem detalhe",
        0x80070002 => "arquivo não encontrado",
        0x80070003 => "pasta não encontrada",
        0x80070005 => "acesso negado ao arquivo",
        0x8007000E => "memória insuficiente",
        0x80070020 => "o arquivo está em uso por outro programa",
        0x80070057 => "E_INVALIDARG: parâmetro inválido",
        0x887A0005 => "DXGI_ERROR_DEVICE_REMOVED: a placa de vídeo foi removida ou reiniciou",
        _ => "",
    } is { Length: > 0 } t ? $"{t} (0x{hr:X8})" : $"erro 0x{hr:X8}";
}
