namespace DorveFen.Nova;

/// <summary>
/// Descoberta segmentada por linha: cada driver procura na sua, todos ao mesmo tempo.
///
/// Os drivers se encontram em DOIS caminhos, e os dois são importantes:
///   1. Registrar, de fora pra dentro. É como se faz quando o driver mora em outro
///      projeto e aqui é só quem chama.
///   2. Reflexão, de dentro. Qualquer IDriver deste projeto com construtor vazio
///      aparece aqui sozinho, sem ninguém registrar nada. Instâncias vivem até o
///      processo morrer.
/// </summary>
public static class Descoberta
{
    public record Driver(
        string Linha,
        Func<CancellationToken, Task<IEnumerable<Aparelho>>> Procurar,
        Func<Aparelho, string, Task<IProcessador>> Abrir,
        Func<string, CancellationToken, Task<Aparelho>>? PorEndereco = null);
    private static readonly List<Driver> drivers = [];
    private static bool refletido;
    private static readonly Dictionary<string, (Aparelho a, Driver d)> achados = [];
    private static readonly object trava = new();

    public static void Registrar(Driver d)
    {
        lock (trava) { drivers.Add(d); }
    }

    private static List<Driver> Lista()
    {
        lock (trava)
        {
            if (!refletido)
            {
                // Set before the scan, so a driver whose constructor throws is logged once and not
                // retried on later calls.
                refletido = true;
                foreach (var t in typeof(Descoberta).Assembly.GetTypes())
                {
                    if (t.IsAbstract || t.IsInterface || !typeof(IDriver).IsAssignableFrom(t)) continue;
                    // Types without an empty constructor are skipped here and only show up through
                    // Registrar.
                    if (t.GetConstructor(Type.EmptyTypes) is null) continue;
                    try
                    {
                        var i = (IDriver)Activator.CreateInstance(t)!;
                        drivers.Add(new Driver(i.Linha, i.Procurar, i.Abrir, i.PorEndereco));
                    }
                    catch (Exception ex) { MainForm.Log($"nova: driver {t.Name} não carregou: {ex.Message}"); }
                }
            }
            // Hands back a copy so callers can iterate outside the lock while Registrar keeps
            // adding to the shared list.
            return drivers.ToList();
        }
    }

    public static async Task<(List<Aparelho> Achados, List<string> Avisos)> ProcurarTodos(CancellationToken ct)
    {
        var lista = Lista();
        var avisos = new List<string>();
        var tarefas = lista.Select(async d =>
        {
            // Each driver catches its own failure, so one broken line becomes a warning instead of
            // failing the whole WhenAll.
            try { return (d, (await d.Procurar(ct)).ToList(), (string?)null); }
            catch (Exception ex) { return (d, new List<Aparelho>(), $"{d.Linha}: {ex.Message}"); }
        }).ToList();
        var resultados = await Task.WhenAll(tarefas);
        var achados = new List<Aparelho>();
        lock (trava)
        {
            foreach ((var d, var itens, var erro) in resultados)
            {
                if (erro is not null) avisos.Add(erro);
                // Keyed by Id. If two drivers report the same Id, the one later in the list wins.
                foreach (var a in itens) { Descoberta.achados[a.Id] = (a, d); achados.Add(a); }
            }
        }
        return (achados, avisos);
    }

    /// <summary>Acha um aparelho pelo endereço, pra quando ele não aparece na procura.
    /// Tenta cada driver que sabe resolver um endereço, e o primeiro que confirmar vira
    /// um aparelho como qualquer outro, achado e memorizado.</summary>
    public static async Task<Aparelho?> PorEndereco(string endereco, CancellationToken ct)
    {
        // Drivers are tried one after another. A throw is logged and the next driver gets its
        // turn.
        foreach (var d in Lista().Where(x => x.PorEndereco is not null))
        {
            try
            {
                var a = await d.PorEndereco!(endereco, ct);
                if (a is not null) { lock (trava) { achados[a.Id] = (a, d); } return a; }
            }
            catch (Exception ex) { MainForm.Log($"nova: {d.Linha} PorEndereco: {ex.Message}"); }
        }
        return null;
    }

    public static Aparelho? Achar(string id)
    {
        lock (trava) return achados.TryGetValue(id, out var v) ? v.a : null;
    }

    public static Task<IProcessador> Abrir(string id, string senha)
    {
        (Aparelho a, Driver d) v;
        lock (trava)
        {
            if (!achados.TryGetValue(id, out v!))
                throw new InvalidOperationException("Aparelho não encontrado. Procure de novo.");
        }
        // The pair is copied under the lock, but opening runs outside it so a slow device doesn't
        // block the others.
        return v.d.Abrir(v.a, senha);
    }
}
