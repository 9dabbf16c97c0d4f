using System;
using System.IO;
using GarveVan;

namespace GarveVan.Logging;

/// <summary>
/// Minimal append-only file logger for installation and update operations.
/// Log file: %APPDATA%\McNeel\Rhinoceros\&lt;ver&gt;\Plug-ins\GarveVan\updates.log
/// </summary>
internal static class Logger
{
    private static string? _logPath;
    private static readonly object _lock = new();

    /// <summary>
    /// The path is computed once and cached. If creating the folder throws, _logPath stays null and
    /// the next call retries.
    /// </summary>
    private static string GetLogPath()
    {
        if (_logPath != null) return _logPath;
        string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        int rhinoVer;
        // If the Rhino version cannot be read, the folder defaults to version 8.
        try { rhinoVer = Rhino.RhinoApp.Version.Major; } catch { rhinoVer = 8; }
        string dir = Path.Combine(appData, "McNeel", "Rhinoceros",
            $"{rhinoVer}.0", "Plug-ins", "GarveVan");
        Directory.CreateDirectory(dir);
        _logPath = Path.Combine(dir, "updates.log");
        return _logPath;
    }

    internal static string LogFilePath => GetLogPath();

    internal static void Info(string message) => Log("INFO", message);
    internal static void Warning(string message) => Log("WARNING", message);

    internal static void Error(string message, Exception? ex = null)
        => Log("ERROR", message, ex);

    private static void Log(string level, string message, Exception? ex = null)
    {
        try
        {
            string line = $"[{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ}] [{level}] {message}";
            if (ex != null) line += " | " + ex.GetType().Name + ": " + ex.Message;
            // The file is opened and closed for each line, so every entry is on disk when Log
            // returns. FileShare.Read lets the log be read during a write; the lock keeps a second
            // thread's write from being refused while the file is open.
            lock (_lock)
            {
                using var stream = new FileStream(GetLogPath(),
                    FileMode.Append, FileAccess.Write, FileShare.Read);
                using var writer = new StreamWriter(stream);
                writer.WriteLine(line);
            }
        }
        catch { /* logging failure must never crash the installer */ }
    }
}
