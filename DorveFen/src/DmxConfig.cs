namespace DorveFen;

/// <summary>Configuração das duas entradas DMX pela rede: Art-Net e sACN (porta, universo, endereço).</summary>
public sealed record DmxConfig(
    bool ArtNetLigado = false, int ArtNetPorta = ArtNet.Porta, int ArtNetUniverso = 0, int ArtNetEndereco = 1,
    bool SacnLigado = false, int SacnPorta = Sacn.Porta, int SacnUniverso = 1, int SacnEndereco = 1);
