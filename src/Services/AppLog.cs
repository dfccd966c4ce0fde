using System.Text;

namespace SafeSweep.Services;

/// <summary>
/// Appends dated lines to %APPDATA%\SafeSweep.log. Writes are serialized across threads, and a
/// failed write is dropped rather than thrown into the caller.
/// </summary>
public sealed class AppLog
{
    private static readonly object Gate = new();

    public static string LogPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SafeSweep.log");

    public void Info(string message) => Write("INFO", message);
    public void Warning(string message) => Write("WARN", message);
    public void Error(string message) => Write("ERROR", message);
    public void Success(string message) => Write("OK", message);

    private static void Write(string level, string message)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}] {message}{Environment.NewLine}";
        try
        {
            lock (Gate)
            {
                File.AppendAllText(LogPath, line, Encoding.UTF8);
            }
        }
        catch
        {
        }
    }
}
