// Temporary declarations so the build reaches its body errors; each type moves to its own file.
namespace DorveFen.Apresentacao;
public interface IPdfRender : IDisposable { }
public sealed class SpoutSender : IDisposable { public void Dispose() { } }
internal interface IOleMessageFilter { }
