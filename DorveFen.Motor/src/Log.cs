/*
 * Appends each message to a temp-folder file with a timestamp and process id; the lock serializes
 * writers, and write failures are swallowed.
 */
namespace DorveFen.Motor;

internal static class Log
{
    /// <summary>Caminho do log de diagnóstico.</summary>
    public static string Arquivo = Path.Combine(Path.GetTempPath(), "dorvefen-motor.log");
    static readonly object lk = new();
    public static void E(string msg)
    {
        try { lock (lk) File.AppendAllText(Arquivo, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{Environment.ProcessId}] {msg}{Environment.NewLine}"); }
        catch { }
    }
}
