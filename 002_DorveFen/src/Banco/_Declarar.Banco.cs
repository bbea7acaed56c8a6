// Temporary declarations so the build reaches its body errors; each type moves to its own file.
namespace DorveFen.Banco;
public sealed class Tarefa { }
