namespace PridaRio.Engine;

/// <summary>
/// One path the cleaner is about to remove from disk, and why.
/// </summary>
internal readonly record struct FileBackupRequest(string Path, BackupFileReason Reason);

/// <summary>One copied path recorded in a backup.</summary>
internal sealed class BackupFile
{
    public string OriginalPath { get; init; } = string.Empty;

    /// <summary>Relative to the backup folder. Always under <see cref="FileBackup.FilesFolderName"/>.</summary>
    public string BackupRelPath { get; init; } = string.Empty;

    public BackupFileKind Kind { get; init; }
    public BackupFileReason Reason { get; init; }
    public long Bytes { get; init; }
    public int FileCount { get; init; }
}

/// <summary>
/// Copies everything a clean removed into the backup folder, and puts a copy
/// back on restore.
/// </summary>
/// <remarks>
/// Restore never overwrites a path that exists: the user may install the
/// plug-in again between cleaning and restoring.
/// </remarks>
internal static class FileBackup
{
    /// <summary>
    /// Copied paths, under the backup folder's own <c>files</c> subfolder.
    /// </summary>
    public const string FilesFolderName = "files";

    /// <summary>Largest single backup. Nothing caps the input, and this folder is meant to stay.</summary>
    internal static long MaxTotalBytes { get; set; } = 2L * 1024 * 1024 * 1024; // 2 GB

    /// <summary>
    /// Resolves the requests to full paths and drops those that no longer
    /// exist, duplicates, and paths inside a folder that is already listed.
    /// The first request for a path keeps the backup entry.
    /// </summary>
    public static List<FileBackupRequest> Normalize(
        IEnumerable<FileBackupRequest> requests, IProgress<string>? progress)
    {
        var paths = new List<FileBackupRequest>();
        foreach (var request in requests)
        {
            string full;
            // Trimming makes "C:\x\" and "C:\x" group as one path.
            try { full = Path.GetFullPath(request.Path).TrimEnd('\\'); }
            catch
            {
                progress?.Report("[Backup] Invalid path skipped: " + request.Path);
                continue;
            }
            // A request for something already gone saves no bytes (empty), and
            // restoring it would recreate a path the user had deleted.
            if (Directory.Exists(full) || File.Exists(full))
                paths.Add(request with { Path = full });
        }

        // The trailing backslash stops C:\a from claiming C:\ab.
        var folders = paths.Where(r => Directory.Exists(r.Path)).Select(r => r.Path + "\\").ToList();

        return paths
            .GroupBy(r => r.Path, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .Where(r => !folders.Any(f => (r.Path + "\\").StartsWith(f, StringComparison.OrdinalIgnoreCase)
                                       && !f.Equals(r.Path + "\\", StringComparison.OrdinalIgnoreCase)))
            .ToList();
    }

    /// <summary>
    /// Copies every request into <paramref name="backupFolder"/>\<see cref="FilesFolderName"/>,
    /// appending one entry per request.
    /// </summary>
    /// <remarks>
    /// Each request gets its own numbered subfolder, because two requests may
    /// share the same file or folder name.
    /// </remarks>
    public static bool CopyAll(string backupFolder,
                               IReadOnlyList<FileBackupRequest> requests,
                               List<BackupFile> saved,
                               IProgress<string>? progress)
    {
        if (requests.Count == 0)
            return true;

        try
        {
            // Everything is measured before copying, so an over-limit set copies nothing.
            var measured = requests.Select(r => Measure(r.Path)).ToList();
            var total = measured.Sum(m => m.Bytes);
            // The limit is 2147483648 bytes. A 3 GB set reports "3072 MB > 2048 MB".
            if (total > MaxTotalBytes)
            {
                progress?.Report(
                    $"[Backup] Files too large ({total / (1024 * 1024)} MB > {MaxTotalBytes / (1024 * 1024)} MB)");
                return false;
            }

            for (var i = 0; i < requests.Count; i++)
            {
                var request = requests[i];
                var isFolder = Directory.Exists(request.Path);
                // Subfolders are "000", "001" and so on, for example files\001\x.rhp. From 1000 on
                // they get four digits and stay distinct.
                var rel = Path.Combine(FilesFolderName, i.ToString("D3"), Path.GetFileName(request.Path));
                var dest = Path.Combine(backupFolder, rel);

                if (isFolder)
                {
                    CopyDirectory(request.Path, dest);
                }
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                    CopyFile(request.Path, dest);
                }

                var (bytes, count) = measured[i];
                // The copy is re-measured, so any file or byte count difference fails the backup.
                var (copiedBytes, copiedCount) = Measure(dest);
                if (copiedBytes != bytes || copiedCount != count)
                {
                    progress?.Report("[Backup] Copy mismatch " + request.Path);
                    // Later requests are not copied. Entries already added to saved remain there.
                    return false;
                }

                saved.Add(new BackupFile
                {
                    Kind = isFolder ? BackupFileKind.Folder : BackupFileKind.File,
                    Reason = request.Reason,
                    OriginalPath = request.Path,
                    BackupRelPath = rel,
                    Bytes = bytes,
                    FileCount = count,
                });
                progress?.Report($"[Backup] Saved {request.Reason} {request.Path} ({count} file, {bytes / 1024} KB)");
            }
            return true;
        }
        catch (Exception ex)
        {
            progress?.Report("[Backup] File copy failed — " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Why <paramref name="entry"/> cannot be applied to
    /// <paramref name="backupFolder"/>, or null when it can.
    /// </summary>
    internal static string? Validate(string backupFolder, BackupFile entry, IEnumerable<BackupKey> keys)
    {
        // Every field of the entry is checked, because the backup folder's contents decide what is
        // written back.
        if (string.IsNullOrWhiteSpace(entry.BackupRelPath) || Path.IsPathRooted(entry.BackupRelPath))
            return "invalid backup path '" + entry.BackupRelPath + "'";

        // Both roots and both paths normalized before any comparison. A raw
        // string test is bypassable: "files\..\x" starts with "files\" but
        // resolves outside it.
        var filesRoot = Path.GetFullPath(Path.Combine(backupFolder, FilesFolderName)) + "\\";
        var source = Path.GetFullPath(Path.Combine(backupFolder, entry.BackupRelPath));
        // filesRoot ends in a backslash, so a sibling such as "files2" does not pass the prefix
        // test.
        if (!source.StartsWith(filesRoot, StringComparison.OrdinalIgnoreCase))
            return $"backup path outside {FilesFolderName}\\ ('{entry.BackupRelPath}')";

        string target;
        try { target = Path.GetFullPath(entry.OriginalPath).TrimEnd('\\'); }
        catch (Exception ex) { return "invalid target (" + ex.Message + ")"; }

        // A relative or non-canonical target is refused outright.
        if (!target.Equals(entry.OriginalPath.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            return "target not a full path ('" + entry.OriginalPath + "')";

        // A target under the roaming AppData folder belongs to the user's
        // profile; restoring it needs the current user's hive to be writable.
        var restoreRoot = RhinoInstallInfo.RoamingAppData().TrimEnd('\\');
        // True for targets under the roaming AppData folder, which then need the current-user hive
        // to be writable.
        var foldersOnly = target.StartsWith(restoreRoot + "\\", StringComparison.OrdinalIgnoreCase);

        if (entry.Kind == BackupFileKind.Folder)
        {
            // A folder entry must not carry reason Rhp.
            if (entry.Reason == BackupFileReason.Rhp)
                return "folder entry with reason Rhp";
            if (!Directory.Exists(source))
                return entry.BackupRelPath + " not found";

            // Could be a backup deliberately crafted to hand over a system
            // folder, restored as admin.
            var backupRefusal = FilesCleaner.GetRefusal(target);
            // A non-null refusal from FilesCleaner.GetRefusal blocks the restore.
            if (backupRefusal != null)
                return backupRefusal;
        }
        else
        {
            if (entry.Reason != BackupFileReason.Rhp ||
                !target.EndsWith(".rhp", StringComparison.OrdinalIgnoreCase))
                return "only .rhp files are restorable";

            // Only a .rhp that a key in this backup points at. Without this
            // check a crafted backup could carry an arbitrary file.
            if (!keys.Any(k => !string.IsNullOrEmpty(k.FileName) && SamePath(k.FileName, target)))
                return "not the FileName of a key in this backup";
            if (!File.Exists(source))
                return entry.BackupRelPath + " not found";
        }

        if (foldersOnly && !PluginHives.CanWrite(PluginHive.CurrentUser))
            return PluginHives.CannotWriteReason(PluginHive.CurrentUser);

        return null;
    }

    /// <summary>
    /// Copies an entry back. Never overwrites an existing path.
    /// </summary>
    public static FileRestoreOutcome Restore(string backupFolder, BackupFile entry, IProgress<string>? progress)
    {
        // Restore repeats none of Validate's checks.
        var source = Path.Combine(backupFolder, entry.BackupRelPath);
        var target = entry.OriginalPath.TrimEnd('\\');

        if (Directory.Exists(target) || File.Exists(target))
        {
            progress?.Report("[Restore] Already present, kept as is: " + target);
            return FileRestoreOutcome.Skipped;
        }

        try
        {
            if (entry.Kind == BackupFileKind.Folder)
            {
                CopyDirectory(source, target);
            }
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                CopyFile(source, target);
            }
            progress?.Report($"[Restore] Restored {entry.Reason}: {target}");
            return FileRestoreOutcome.Restored;
        }
        catch (Exception ex)
        {
            progress?.Report("[Restore] Cannot restore " + target + " — " + ex.Message);
            try
            {
                // The target was absent at the check above, so whatever exists here was written by
                // this attempt.
                if (entry.Kind == BackupFileKind.Folder && Directory.Exists(target))
                    Directory.Delete(target, recursive: true);
                else if (entry.Kind == BackupFileKind.File && File.Exists(target))
                    File.Delete(target);
            }
            catch { /* best effort */ }
            return FileRestoreOutcome.Failed;
        }
    }

    /// <summary>
    /// A file gives (length, 1), a missing path (0, 0), and a folder the recursive sum of its
    /// files. An empty folder also gives (0, 0).
    /// </summary>
    internal static (long Bytes, int Files) Measure(string path)
    {
        if (File.Exists(path))
            return (new FileInfo(path).Length, 1);
        if (!Directory.Exists(path))
            return (0, 0);

        long bytes = 0;
        var count = 0;
        foreach (var f in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
        {
            bytes += new FileInfo(f).Length;
            count++;
        }
        return (bytes, count);
    }

    private static bool SamePath(string a, string b)
    {
        try { return Path.GetFullPath(a).Equals(Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }

    private static void CopyDirectory(string source, string dest)
    {
        // Created even when the source holds no files, so an empty folder survives the round trip.
        Directory.CreateDirectory(dest);
        // Directories are created first, so empty subfolders are recreated too.
        foreach (var dir in Directory.EnumerateDirectories(source, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(dest, Path.GetRelativePath(source, dir)));
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
            CopyFile(file, Path.Combine(dest, Path.GetRelativePath(source, file)));
    }

    // Keep the original creation time, so a restored file looks as it was
    // found.
    private static void CopyFile(string source, string dest)
    {
        // An existing destination throws instead of being overwritten. Restore turns that into
        // Failed.
        File.Copy(source, dest, overwrite: false);
        File.SetCreationTimeUtc(dest, File.GetCreationTimeUtc(source));
    }
}
