// Temporary declarations so the build reaches its body errors; each type moves to its own file.
namespace DorveFen.Nova
{
    public interface IProcessador : IAsyncDisposable { }
    public interface IDriver { }
}
namespace DorveFen.Nova.Classic
{
    public interface ITransporteClassico : IAsyncDisposable { }
    public interface IGravadorTela { }
    public enum TipoDestino : byte { Processadora = 0, Receptora = 1 }
    public sealed class ErroClassico : Exception { }
    public sealed record PassoEscrita();
}
namespace DorveFen.Nova.Pro
{
    public sealed class ProProcessador { }
}
