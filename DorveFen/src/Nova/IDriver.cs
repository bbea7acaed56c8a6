namespace DorveFen.Nova;

/// <summary>Um driver de linha de aparelhos: procura, acha por endereço e abre. A
/// <see cref="Descoberta"/> acha cada um sozinha, por reflexão.</summary>
public interface IDriver
{
    string Linha { get; }
    Task<IEnumerable<Aparelho>> Procurar(CancellationToken ct);
    Task<IProcessador> Abrir(Aparelho a, string senha);
    Task<Aparelho?> PorEndereco(string endereco, CancellationToken ct);
}
