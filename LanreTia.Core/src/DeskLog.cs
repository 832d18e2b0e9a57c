/*
 * Writes diagnostic lines to standard error and appends them, timestamped, to a log file. A
 * message containing any sensitive marker, matched case-insensitively, is replaced whole before
 * either output.
 */
namespace LanreTia.Core;

/// Best-effort local diagnostic file. Never includes URL secrets or Authorization headers.
public sealed class DeskLog
{
    private static readonly object Gate = new();
    private static string? RootOverride;
    public static void SetRoot(string root) => RootOverride = root;
    public static void Line(string message)
    {
        if (LooksSensitive(message)) message = "[redacted]";
        Console.Error.WriteLine("LanreTia: " + message);
        string path;
        // If the log path cannot be resolved, the line has still reached stderr, and only the file
        // write is skipped.
        try { path = Paths.LogFile(RootOverride); } catch { return; }
        var stamp = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
        var line = stamp + " " + message + "\n";
        // The lock serializes appends from threads in this process, and write failures are
        // swallowed.
        lock (Gate) { try { File.AppendAllText(path, line); } catch { } }
    }
    private static bool LooksSensitive(string message)
    {
        if (message.Contains("Bearer ", StringComparison.OrdinalIgnoreCase)) return true;
        if (message.Contains("Authorization", StringComparison.OrdinalIgnoreCase)) return true;
        if (message.Contains("&s=", StringComparison.OrdinalIgnoreCase)) return true;
        if (message.Contains("token=", StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }
}
