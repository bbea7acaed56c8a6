// Temporary declarations so the build reaches its body errors; each type moves to its own file.
namespace DorveFen;
public enum TcTaxa { }
public readonly record struct TcTempo(int H, int M, int S, int F);
public record struct TcMedida(int Amostras, double MediaMs, double DesvioMs, double P99Ms, double MaxMs, double DerivaPpm);
public enum TcSemaforo { Indefinido, Verde, Amarelo, Vermelho }
public enum TcSituacaoLinha { Ok, Aviso, Erro }
public sealed record DmxQuadro(string Protocolo, int Universo, byte[] Dados, string Fonte, int Prioridade, int Sequencia);
public interface IPlacaAudio { }
public interface IFonteAudio : IDisposable { }
public interface IPlacaMidi { }
public interface IFonteMidi : IDisposable { }
public enum ModoSeg { Desligada, Logo, Preto }
