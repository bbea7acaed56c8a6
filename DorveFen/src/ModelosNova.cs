/*
 * Looks up a display name for a numeric model id, first in a local table and then, for ids that
 * fit in 16 bits, in Nova.Classic.Modelos and finally Suportados.
 */
namespace DorveFen;

using DorveFen.Nova;

internal static class ModelosNova
{
    private static readonly Dictionary<int, string> pro = new()
    {
        [25129] = "VX400 Pro",
        [25130] = "VX600 Pro",
        [25131] = "VX1000 Pro",
        [25132] = "VX2000 Pro",
        [25127] = "VC6 Pro",
        [25128] = "VC10 Pro",
        [25115] = "K8",
        [25116] = "K20",
        [25117] = "K40",
    };

    public static string? Nome(int id)
    {
        if (pro.TryGetValue(id, out var n)) return n;
        // Ids outside 1..65535 cannot be cast to ushort for the later lookups, so they stop here
        // with null.
        if (id is <= 0 or > 65535) return null;
        return Nova.Classic.Modelos.Achar((ushort)id)?.Nome ?? Suportados.PorId(id)?.Nome;
    }

    public static bool EhPro(int id)
        => pro.ContainsKey(id) || (id is > 0 and <= 65535 && Nova.Classic.Modelos.EhPro((ushort)id));
}
