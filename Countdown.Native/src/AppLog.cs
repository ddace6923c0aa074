/*
 * Appends timestamped, tab-separated category and message lines to a dated file in the logs
 * folder, and ignores any failure.
 */
namespace Countdown.Native;

internal static class AppLog
{
    private static readonly object Gate = new();
    public static void Write(string category, string message)
    {
        try
        {
            var directory = Path.Combine(DataDir.Root, "logs");
            // Serialises appends from concurrent threads in this process so that lines do not
            // interleave.
            lock (Gate)
            {
                Directory.CreateDirectory(directory);
                File.AppendAllText(Path.Combine(directory, $"countdown-{DateTime.Now:yyyyMMdd}.log"), $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff}\t{category}\t{message}\r\n");
            }
        }
        catch
        {
        }
    }
}
