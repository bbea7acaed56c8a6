using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Devices.Enumeration;
using Windows.Devices.Midi;

namespace DorveFen;

/// <summary>MIDI por MidiInPort (Devices.Midi): lista pelo seletor de entrada e abre a porta cujo Id veio da listagem.</summary>
public sealed class PlacaMidiWindows : IPlacaMidi
{
    private static T Sincrono<T>(Func<Task<T>> f) => Task.Run(f).GetAwaiter().GetResult();

    public IReadOnlyList<TcDispositivo> Listar()
    {
        try
        {
            return Sincrono<IReadOnlyList<TcDispositivo>>(async () =>
            {
                var devs = await DeviceInformation.FindAllAsync(MidiInPort.GetDeviceSelector());
                // Every MIDI entry carries a channel count of 0.
                return devs.Select(i => new TcDispositivo(i.Id, i.Name, 0)).ToList();
            });
        }
        catch { return Array.Empty<TcDispositivo>(); }
    }

    public (IFonteMidi? fonte, string erro) Abrir(string id)
    {
        try
        {
            var port = Sincrono(async () => await MidiInPort.FromIdAsync(id));
            // A null port is reported with an in-use hint rather than as an exception.
            return port == null
                ? ((IFonteMidi?)null, "o Windows não abriu a porta MIDI (ela pode estar em uso por outro programa)")
                : (new FonteMidiWindows(port), "");
        }
        catch (Exception ex) { return (null, "não foi possível abrir a porta MIDI: " + ex.Message); }
    }
}

internal sealed class FonteMidiWindows : IFonteMidi
{
    private readonly MidiInPort porta;
    private Action<byte[], double>? cb;
    public FonteMidiWindows(MidiInPort p) => porta = p;

    public void Iniciar(Action<byte[], double> aoMensagem)
    {
        cb = aoMensagem;
        porta.MessageReceived += Recebida;
    }

    private void Recebida(MidiInPort p, MidiMessageReceivedEventArgs e)
    {
        try
        {
            var m = e.Message;
            // RawData is copied into a new array for each message, and the timestamp is passed in
            // seconds.
            cb?.Invoke(m.RawData.ToArray(), m.Timestamp.TotalSeconds);
        }
        catch { }
    }

    public void Dispose()
    {
        try { porta.MessageReceived -= Recebida; porta.Dispose(); } catch { }
    }
}
