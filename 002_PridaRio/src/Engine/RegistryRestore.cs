namespace PridaRio.Engine;

internal sealed class RegistryRestoreResult
{
    public string Folder { get; init; } = string.Empty;
    public int Restored { get; set; }
    public int Failed { get; set; }
    public int FilesRestored { get; set; }
    public int FilesSkipped { get; set; }
    public string? PreRestoreFolder { get; set; }
    public string? SkippedReason { get; set; }
    /// <summary>
    /// A skip reason makes the result unsuccessful even when nothing failed, so a disabled restore
    /// is never Success.
    /// </summary>
    public bool Success => SkippedReason == null && Failed == 0;
}

/// <summary>
/// Restore of a cleaning backup. Restoring is currently disabled; a backed up <c>.reg</c> file is only
/// accepted when every key it names belongs to the entry's own key on a writable hive.
/// </summary>
internal static class RegistryRestore
{
    public const string PreRestoreFolderName = "pre-restore";

    /// <summary>
    /// The backup folder a restore request refers to: <c>latest</c> → most recent backup that contains a manifest
    /// (restricted to <paramref name="root"/> when given); any other value is the path itself.
    /// </summary>
    public static string? ResolveFolder(string folderOrLatest, string? root = null)
    {
        // A blank value or "latest" (any case) falls through to the search. An explicit folder is
        // used only when it holds manifest.json; otherwise the result is null.
        if (!string.IsNullOrWhiteSpace(folderOrLatest) && !string.Equals(folderOrLatest, "latest", StringComparison.OrdinalIgnoreCase))
            return File.Exists(Path.Combine(folderOrLatest, "manifest.json")) ? folderOrLatest : null;

        // Only direct subfolders of each root are searched. The result is null when none of them
        // has a manifest.
        return (root == null ? RegistryBackup.AllRoots : [root])
            .Where(Directory.Exists)
            .SelectMany(Directory.GetDirectories)
            .Where(d => File.Exists(Path.Combine(d, "manifest.json")))
            .OrderByDescending(d => Path.GetFileName(d), StringComparer.Ordinal) // folder names are yyyyMMdd-...: lexical order = chronological
            .FirstOrDefault();
    }

    public static RegistryRestoreResult Restore(string folder, IProgress<string>? progress)
    {
        var result = new RegistryRestoreResult { Folder = folder };
        // The restore feature is disabled. Backups are still created by the cleaner; restore is no longer offered.
        progress?.Report("[Restore] Ripristino disattivato.");
        result.SkippedReason = "Ripristino disattivato";
        return result;
    }

    /// <summary>Null when the entry is safe to import; otherwise the reason it is refused.</summary>
    private static string? Validate(string folder, BackupManifestEntry entry)
    {
        var key = entry.Key;
        // Checks go from the key's ownership to hive rights, then the file name, then the file
        // contents.
        if (!PluginKeyCleaner.IsPlugInKey(key) || (entry.Plugin != null && !MigratedPluginCleaner.IsSafeTarget(entry.Plugin)))
            return $"key outside target profile ({key.DisplayPath})";
        if (!PluginHives.CanWrite(key.Hive))
            return PluginHives.CannotWriteReason(key.Hive);

        // Only a bare file name passes. "..\x.reg" or a rooted path differs from its GetFileName,
        // so the combined path stays inside the backup folder.
        if (string.IsNullOrWhiteSpace(entry.RegFile) || Path.GetFileName(entry.RegFile) != entry.RegFile)
            return $"invalid file name '{entry.RegFile}'";
        var regFile = Path.Combine(folder, entry.RegFile);
        if (!File.Exists(regFile))
            return $"{entry.RegFile} not found";

        // Each [key] header must equal this root or start with the root plus a backslash. The
        // backslash stops a sibling such as …\KeyA2 from matching …\KeyA.
        var expectedRoot = PluginHives.RootName(key.Hive) + "\\" + key.RegPath;
        var hasKeys = false;
        foreach (var line in File.ReadLines(regFile))
        {
            var trimmed = line.Trim();
            // Value lines and blank lines are skipped; only key headers are checked.
            if (!trimmed.StartsWith('['))
                continue;
            if (!trimmed.EndsWith(']'))
                return $"malformed key line '{trimmed}'";
            // A deletion header "[-…]" keeps its minus sign here, so it never matches the root and
            // is refused.
            var path = trimmed[1..^1];
            if (!path.Equals(expectedRoot, StringComparison.OrdinalIgnoreCase)
                && !path.StartsWith(expectedRoot + "\\", StringComparison.OrdinalIgnoreCase))
                return $"writes outside its key ('{path}')";
            hasKeys = true;
        }
        // A file without any key header is refused as well.
        return hasKeys ? null : $"{entry.RegFile} contains no keys";
    }
}
