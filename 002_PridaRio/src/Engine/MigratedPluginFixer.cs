/*
 * Detects the migrated or incompatible plug-in registrations of one Rhino install in one hive,
 * logs each, and only then, unless it is a dry run, backs them up and deletes them. Write access
 * is checked and a backup made before any key is touched, and deletion goes through
 * MigratedPluginCleaner, which re-checks every entry.
 */
namespace PridaRio.Engine;

internal sealed class MigratedPluginFixResult
{
    public bool Success { get; init; }
    /// <summary>Null when nothing was backed up (nothing found, dry run, or backup failed).</summary>
    public string? BackupFolder { get; init; }
    public List<MigratedPluginEntry> Detected { get; init; } = new();
}

/// <summary>
/// --fix-r9-profile: detects the migrated registrations of one Rhino 9 install in one hive,
/// backs them up and deletes them.
/// </summary>
internal static class MigratedPluginFixer
{
    public static MigratedPluginFixResult Run(RhinoInstallInfo rhino, bool dryRun, IProgress<string> log,
        string? backupRoot = null, PluginHive hive = PluginHive.CurrentUser)
    {
        var detected = MigratedPluginDetector.Detect(rhino, hive);
        log.Report($"[Fix] Rhino {rhino.Version} {PluginHives.ShortName(hive)}: {detected.Count} migrated/incompatible registration(s)");
        foreach (var e in detected)
            log.Report($"[Fix]   {e.Name} — {e.Reason} (Rhino {e.SourceVersion}) {PluginHives.ShortName(e.Hive)}\\{e.RegPath} {e.FileName}");

        // With nothing found, or on a dry run, the result counts as success and BackupFolder stays
        // null.
        if (detected.Count == 0 || dryRun)
        {
            if (dryRun && detected.Count > 0)
                log.Report("[Fix] Dry run — nothing removed.");
            return new MigratedPluginFixResult { Success = true, Detected = detected };
        }

        if (!PluginHives.CanWrite(hive))
        {
            log.Report($"[Fix] {PluginHives.ShortName(hive)}: {PluginHives.CannotWriteReason(hive)} — nothing removed.");
            return new MigratedPluginFixResult { Success = false, Detected = detected };
        }

        // No backup means no deletion, so a failed backup leaves the registry as it was.
        var backup = RegistryBackup.Create(detected, log, backupRoot);
        if (backup == null)
        {
            log.Report("[Fix] Backup failed — nothing removed.");
            return new MigratedPluginFixResult { Success = false, Detected = detected };
        }

        var removed = MigratedPluginCleaner.Delete(detected, log);
        log.Report($"[Fix] Removed {removed} of {detected.Count}.");
        // Any entry refused or changed since detection makes Success false while BackupFolder is
        // still set.
        return new MigratedPluginFixResult { Success = removed == detected.Count, BackupFolder = backup, Detected = detected };
    }
}
