// Temporary declarations so the build reaches its body errors; each type moves to its own file.
namespace DorveFen.Motor;
public sealed class QtDemuxer { }
public sealed class TrilhaMov { }
