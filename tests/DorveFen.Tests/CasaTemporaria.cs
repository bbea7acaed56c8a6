using System.Runtime.CompilerServices;

// The areas share the process's global state (RecursosTeste, the Deck queue, the home folder):
// test classes run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace DorveFen.Tests;

static class CasaTemporaria
{
    /// <summary>
    /// A casa do usuário do processo de teste: uma pasta temporária, posta uma vez em HOME e nas
    /// pastas XDG (LocalApplicationData, Documentos) antes de qualquer teste ou classe guardar um
    /// caminho dela. As pastas são criadas: o .NET só devolve uma pasta especial que existe.
    /// </summary>
    public static readonly string Caminho = Directory.CreateTempSubdirectory("dorvefen-casa-").FullName;

    [ModuleInitializer]
    internal static void Aplicar()
    {
        Environment.SetEnvironmentVariable("HOME", Caminho);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Caminho, ".local", "share")).FullName);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Caminho, ".config")).FullName);
        Directory.CreateDirectory(Path.Combine(Caminho, "Documents"));
    }
}
