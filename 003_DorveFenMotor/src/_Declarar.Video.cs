// Temporary declarations so the build reaches its body errors; each type moves to its own file.
namespace DorveFen.Motor;
public sealed class Janela { }
public sealed class Medidor { }
public sealed class Relogio { }
public sealed class MfGpu { }
public sealed class FluxoMov { }
public sealed record PlacaInfo();
public sealed record BlocoDif();
public struct Fatia { }
