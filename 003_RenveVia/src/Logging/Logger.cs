/*
 * Appends timestamped UTC lines with a level tag to RenveVia.log in the user's temp folder. A
 * single static lock covers both rotation and append, so writes from threads in this process never
 * interleave. Before each write the file is rotated once it reaches MaxBytes (1 MiB), keeping
 * Files - 1 older copies.
 */
namespace RenveVia.Logging;

internal static class Logger
{
    private static readonly object _lock = new();
    private static readonly string _logPath = Path.Combine(Path.GetTempPath(), "RenveVia.log");

    internal const long MaxBytes = 1 * 1024 * 1024;
    internal const int Files = 3;

    public static void Info(string message) => Log("INFO", message);
    public static void Warning(string message) => Log("WARNING", message);
    public static void Error(string message, Exception? ex = null) => Log("ERROR", message, ex);

    private static void Log(string level, string message, Exception? ex = null)
    {
        var line = $"[{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ}] [{level}] {message}";
        if (ex is not null)
            line += $" | Exception: {ex.GetType().Name}: {ex.Message}";

        lock (_lock)
        {
            try
            {
                // The empty catch below swallows any I/O error from rotation or the append, so a
                // logging failure never reaches the caller and that line is lost.
                RotateIfNeeded(_logPath, MaxBytes, Files);
                File.AppendAllText(_logPath, line + Environment.NewLine);
            }
            catch { }
        }
    }

    internal static void RotateIfNeeded(string path, long maxBytes, int files)
    {
        var fi = new FileInfo(path);
        if (!fi.Exists || fi.Length < maxBytes) return;

        // With files = 3, rotation deletes path.2, moves path.1 to path.2, then moves the live
        // file to path.1. The next append creates a fresh log file.
        var oldest = $"{path}.{files - 1}";
        if (File.Exists(oldest)) File.Delete(oldest);

        for (var i = files - 2; i >= 1; i--)
        {
            var src  = $"{path}.{i}";
            var dest = $"{path}.{i + 1}";
            if (File.Exists(src)) File.Move(src, dest);
        }

        File.Move(path, path + ".1");
    }
}
