namespace DorveFen.Motor;

/// <summary>Uma trilha de um .mov/.mp4: formato, medidas e a tabela de amostras
/// (vídeo: uma por quadro; PCM: uma por chunk).</summary>
public sealed class TrilhaMov
{
    /// <summary>Posição no arquivo, bytes e instante (unidades de <see cref="Escala"/>, já descontado o início da edit list).</summary>
    public readonly record struct Amostra(long Pos, int Tam, long Tempo);

    public string Fourcc = "";
    public int Canais, Bits, Largura, Altura;
    /// <summary>
    /// Taxa de amostragem do áudio (Hz); na versão 2 da descrição vem em double e pode ser NaN.
    /// </summary>
    public double Taxa, Qps, DuracaoS, InicioMidiaS;
    /// <summary>Unidades por segundo (timescale do mdhd).</summary>
    public long Escala;
    public Amostra[] Amostras = [];

    /// <summary>Instante da amostra <paramref name="i"/> em segundos.</summary>
    public double TempoS(int i) => (double)Amostras[i].Tempo / Escala;
}
