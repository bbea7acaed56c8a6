// Copies each assembly given after the output folder, rewritten IL-only (I386, ILOnly) so that a
// Linux runtime loads Windows Forms' managed assemblies for the tests.
using Mono.Cecil;

var saida = args[0];
Directory.CreateDirectory(saida);
var resolver = new DefaultAssemblyResolver();
foreach (var d in args.Skip(1).Select(Path.GetDirectoryName).Distinct()) resolver.AddSearchDirectory(d);
foreach (var arq in args.Skip(1))
{
    var destino = Path.Combine(saida, Path.GetFileName(arq));
    if (File.Exists(destino) && File.GetLastWriteTimeUtc(destino) >= File.GetLastWriteTimeUtc(arq)) continue;
    using var m = ModuleDefinition.ReadModule(arq, new ReaderParameters { AssemblyResolver = resolver });
    m.Architecture = TargetArchitecture.I386;
    m.Attributes = ModuleAttributes.ILOnly;
    m.Write(destino);
}
