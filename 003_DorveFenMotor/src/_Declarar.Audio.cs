// Temporary declarations so the build reaches its body errors; each type moves to its own file.
namespace DorveFen.Motor;
public sealed class AudioMotor { }
public abstract class Fluxo : IDisposable { public abstract void Dispose(); }
public interface IPlacaDispositivo { }
public static class Wasapi
{
    public interface IAudioClient { }
    public interface IMMNotificationClient { }
    public struct PROPERTYKEY { }
    public struct Formato { }
}
