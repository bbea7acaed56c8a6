namespace DorveFen.Nova.Classic;

/// <summary>O byte de tipo do pacote 55 AA: a quem o pedido vai.</summary>
public enum TipoDestino : byte
{
    /// <summary>A placa de envio (a processadora).</summary>
    Processadora = 0,
    /// <summary>As receptoras, pela porta e pelo índice no cabo.</summary>
    Receptora = 1,
    /// <summary>O bloco de vídeo (0x0220) e a área 0x13: também é a processadora.</summary>
    EntradaDeVideo = 0,
    /// <summary>O 0x13022000 e as prioridades de entrada (0x0220002x), como o V-Can manda: a processadora.</summary>
    PeerNovaStar1126Siso = 0,
}
