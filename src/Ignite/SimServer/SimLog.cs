namespace Ignite.SimServer;

/// <summary>
/// Log lines in the shape of the real server's NLog output
/// (<c>YYYY-MM-DD HH:mm:ss.fff [LEVEL] message</c>), so the launcher's parser and its
/// "Show misc server logs" filter can be exercised against realistic input.
/// </summary>
public static class SimLog
{
    public const string LevelInfo = "INFO";
    public const string LevelWarn = "WARN";
    public const string LevelError = "ERROR";

    // Not in the NLog range, by design: the simulator's player rows are the launcher's own contract.
    public const string LevelPlayer = "PLAYER";
    public const string LevelChat = "CHAT";
    public const string LevelStat = "STAT";
    public const string LevelCommand = "CMD";

    private static readonly Lock Gate = new();

    public static void Write(string level, string message)
    {
        // Invariant culture keeps the stamp format identical on every machine locale.
        var stamp = DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
        // Lock so a command response cannot interleave with a heartbeat line.
        using (Gate.EnterScope())
        {
            // The level is left-aligned in six characters, e.g. "[INFO  ]" and "[PLAYER]", so
            // messages line up in a column.
            Console.Out.WriteLine($"{stamp} [{level,-6}] {message}");
            // Flushed on every line so a reader of redirected stdout gets each line as soon as it
            // is written.
            Console.Out.Flush();
        }
    }

    public static void Info(string message) => Write(LevelInfo, message);
    public static void Warn(string message) => Write(LevelWarn, message);
    public static void Error(string message) => Write(LevelError, message);
}
