namespace PridaRio.Engine;

/// <summary>
/// An <see cref="IProgress{T}"/> that appends every line to a timestamped file
/// under %LocalAppData%\Norviren.net\Cleaner\Logs, while forwarding to another
/// sink (typically the GUI) so that sink stays independent of the file.
/// </summary>
internal sealed class FileLog : IProgress<string>
{
    private readonly IProgress<string>? _forward;
    private readonly object _lock = new();

    public string FilePath { get; }

    public static string DefaultFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Norviren.net", "Cleaner", "Logs");

    /// <summary>Logs shared by every user of the machine.</summary>
    public static string MachineFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Norviren.net", "Cleaner", "Logs");

    private FileLog(string filePath, IProgress<string>? forward)
    {
        FilePath = filePath;
        _forward = forward;
    }

    /// <param name="kind">File name prefix, e.g. "clean" or "diagnose".</param>
    /// <param name="dedicatedFolder">
    /// Where to write. Left out to use <see cref="DefaultFolder"/>.
    /// </param>
    public static FileLog Create(string kind, IProgress<string>? progress = null,
                                 string? dedicatedFolder = null)
    {
        var folder = dedicatedFolder ?? DefaultFolder;
        try
        {
            Directory.CreateDirectory(folder);
        }
        catch
        {
            // Logging must never be the reason an operation fails to start.
        }

        // Pruning runs before the new file exists. It returns quietly if the folder could not be
        // created.
        BackupRetention.PruneLogs(folder);

        // The stamp matches BackupRetention's yyyyMMdd-HHmmss pattern, so pruning dates logs by
        // name. Two logs with the same prefix in the same second share one file.
        return new FileLog(Path.Combine(folder, $"{kind}-{DateTime.Now:yyyyMMdd-HHmmss}.log"), progress);
    }

    public void Report(string message)
    {
        try
        {
            var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}";
            // The lock serializes concurrent appends from this instance.
            lock (_lock) File.AppendAllText(FilePath, line + Environment.NewLine);
        }
        catch
        {
            // Same as above.
        }

        // Forwarding happens even when the file write failed.
        _forward?.Report(message);
    }
}
