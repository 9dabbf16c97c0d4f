using Microsoft.Win32;

namespace PridaRio.Engine;

/// <summary>
/// One restorable backup point as shown in the restore picker (plain labels, no paths).
/// </summary>
internal sealed class BackupCatalogEntry
{
    public DateTime CreatedUtc { get; init; }
    /// <summary>
    /// ToLocalTime treats a value of Unspecified kind as UTC. Sorting uses CreatedUtc; this is for
    /// display only.
    /// </summary>
    public DateTime CreatedLocal => CreatedUtc.ToLocalTime();
    public string Folder { get; init; } = string.Empty;
    public string UserName { get; init; } = string.Empty;
    public int KeyCount { get; init; }
    public int FileCount { get; init; }
    public bool HasMachineKeys { get; init; }
    /// <summary>True for entries found under a pre-restore folder — restoring one undoes a previous restore.</summary>
    public bool IsUndo { get; init; }
}

/// <summary>
/// Lists restorable backup folders across the known roots (or an explicit set), main
/// folders and their nested pre-restore folders flagged as undo actions, newest first.
/// Folders without a readable manifest are skipped silently.
/// </summary>
internal static class BackupCatalog
{
    /// <summary>
    /// With null, RegistryBackup.AllRoots is scanned.
    /// </summary>
    public static List<BackupCatalogEntry> List(IEnumerable<string>? roots = null)
    {
        var entries = new List<BackupCatalogEntry>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var root in roots ?? RegistryBackup.AllRoots)
        {
            // Empty, repeated (ignoring case) or missing roots are skipped, so the same folder is
            // never listed twice through one root.
            if (string.IsNullOrEmpty(root) || !seen.Add(root) || !Directory.Exists(root)) continue;
            foreach (var dir in SafeGetDirectories(root))
            {
                // Scans one level under each root, plus one level inside each folder's
                // "pre-restore" subfolder; nothing deeper is searched.
                AddFolder(entries, dir, isUndo: false);
                var preDir = Path.Combine(dir, "pre-restore");
                if (Directory.Exists(preDir))
                    foreach (var sub in SafeGetDirectories(preDir)) AddFolder(entries, sub, isUndo: true);
            }
        }
        // Newest first. The sort is stable, so entries with the same timestamp keep the order they
        // were found in.
        return entries.OrderByDescending(e => e.CreatedUtc).ToList();
    }

    private static void AddFolder(List<BackupCatalogEntry> entries, string dir, bool isUndo)
    {
        var manifest = RegistryBackup.LoadManifest(dir);
        // Folders without a manifest are left out with no error.
        if (manifest is null) return;
        entries.Add(new BackupCatalogEntry
        {
            Folder = dir,
            CreatedUtc = manifest.CreatedUtc,
            UserName = manifest.UserName,
            KeyCount = manifest.Entries.Count,
            FileCount = manifest.Files.Count,
            HasMachineKeys = manifest.Entries.Any(e => e.Key?.Hive == PluginHive.LocalMachine),
            IsUndo = isUndo
        });
    }

    private static IEnumerable<string> SafeGetDirectories(string root)
    {
        // Any exception, such as access denied or a folder removed mid-scan, is treated as having
        // no subfolders.
        try { return Directory.GetDirectories(root); }
        catch { return Array.Empty<string>(); }
    }
}
