namespace DorveFen;

/// <summary>
/// Canais is 2 for every listed audio input and 0 for every MIDI port.
/// </summary>
public sealed record TcDispositivo(string Id, string Nome, int Canais);
