/*
 * Implements IDriver for the classic line by forwarding search, lookup by address and opening to
 * ProcessadorClassico.
 */
using DorveFen.Nova;

namespace DorveFen.Nova.Classic;

/// <summary>Driver da linha clássica: procura, localiza por endereço e abre os processadores.</summary>
public sealed class Driver : IDriver
{
    public string Linha => "classica,vc";
    public async Task<IEnumerable<Aparelho>> Procurar(CancellationToken ct)
    {
        var lista = await ProcessadorClassico.Procurar(ct);
        // UltimosAvisos is read only after the awaited search has finished, and each of its
        // entries is logged.
        foreach (var aviso in ProcessadorClassico.UltimosAvisos)
            MainForm.Log($"nova/classica: {aviso}");
        return lista;
    }
    public Task<Aparelho?> PorEndereco(string endereco, CancellationToken ct) =>
        ProcessadorClassico.PorEndereco(endereco, ct);
    public Task<IProcessador> Abrir(Aparelho a, string senha) => ProcessadorClassico.Abrir(a);
}
