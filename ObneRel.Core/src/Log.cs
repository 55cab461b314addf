namespace ObneRel.Core;

/// <summary>
/// Plain text log: one timestamped line per call, appended to a daily file under
/// <see cref="AppPaths.Logs"/>. Safe from any thread; a failed write is dropped, never thrown.
/// </summary>
public static class Log
{
    private static readonly object Lock = new();

    public static void Info(string message) => Write("INFO", message);
    public static void Warn(string message) => Write("WARN", message);
    public static void Error(string message, Exception? e) => Write("ERROR", e is null ? message : message + ": " + e);

    private static void Write(string level, string message)
    {
        try
        {
            var now = DateTime.Now;
            var line = $"{now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}{Environment.NewLine}";
            lock (Lock) File.AppendAllText(Path.Combine(AppPaths.Logs, $"{now:yyyy-MM-dd}.log"), line);
        }
        catch { }
    }
}
