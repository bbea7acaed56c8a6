using System.Linq;
using System.Reflection;

namespace DorveFen;

/// <summary>Canal de distribuição deste build. "stable" é o predefinido — todo build que não trouxer a marca do motor segue por stable. "motor" é uma linha à parte.</summary>
public static class Canal {
    public static readonly string Atual = Ler();

    private static string Ler() {
        var marca = Assembly.GetExecutingAssembly().GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "DorveFenCanal")?.Value ?? "";
        // Any mark other than exactly "motor", including a missing attribute, is treated as
        // "stable".
        return marca == "motor" ? "motor" : "stable";
    }

    public static bool Motor => Atual == "motor";
    public static string Updates => "/updates/" + Atual;
    /// <summary>
    /// Stable downloads use "/download" with no channel segment, unlike Updates.
    /// </summary>
    public static string Download => Motor ? "/download/motor" : "/download";
    public static string Sufixo => Motor ? "-motor" : "";
}
