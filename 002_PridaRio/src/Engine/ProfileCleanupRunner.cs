/*
 * Runs a user-selected profile cleanup in two phases: it first backs up the selected items grouped
 * by registry hive, and only then deletes. Classic targets are sorted by type into CurrentUser
 * registry keys and file backups, while migrated plug-in entries are grouped by their own hive. A
 * CurrentUser group is added whenever any classic target exists. If any backup returns null, the
 * earlier backup folders are removed and the run stops before deleting anything. Otherwise
 * migrated entries are deleted group by group, then the remaining targets one at a time, with a
 * running count reported through the step progress.
 */
namespace PridaRio.Engine;

/// <summary>One explicitly user-selected removal target.</summary>
internal sealed class CleanupTarget
{
    public enum TargetType
    {
        YakPackage,
        Folder,
        RegistryKey,
        RegistryRoot,
        MigratedPlugin
    }

    public TargetType Type { get; init; }
    public string Value { get; init; } = string.Empty;
    public MigratedPluginEntry? Migrated { get; init; }
    public RhinoInstallInfo? Rhino { get; init; }

    /// <summary>
    /// RegistryKey and RegistryRoot share the default arm, so both appear as HKCU paths built from
    /// Value in logs and in the Failed list.
    /// </summary>
    public string Display => Type switch
    {
        TargetType.YakPackage => $"[Yak] {Value}",
        TargetType.Folder => $"[Plugin] {Path.GetFileName(Value)}",
        TargetType.MigratedPlugin => $"[R9] {Migrated?.Name}",
        _ => $"[Reg] HKCU\\{Value}"
    };
}

internal sealed class ProfileCleanupResult
{
    public int Removed { get; set; }
    public List<string> BackupFolders { get; } = new();
    public List<string> Failed { get; } = new();
    /// <summary>
    /// Holds the short name of the hive whose backup returned null; when it is set, the run has
    /// deleted nothing.
    /// </summary>
    public string? BackupError { get; set; }
    public string LogPath { get; set; } = string.Empty;
    public bool Success => BackupError == null && Failed.Count == 0;
}

internal static class ProfileCleanupRunner
{
    /// <summary>File name of the exported HKCU\Software\Norviren.net root — all versions.</summary>
    public const string RootKeyExportName = "Norviren.net-root.reg";

    internal delegate Task<bool> YakUninstall(string packageId, RhinoInstallInfo rhino, IProgress<string>? progress);

    public static async Task<ProfileCleanupResult> RunAsync(
        IReadOnlyList<CleanupTarget> targets,
        IProgress<int>? step = null,
        string? backupRoot = null,
        YakUninstall? yakUninstall = null)
    {
        yakUninstall ??= YakUninstaller.UninstallAsync;
        var result = new ProfileCleanupResult();
        // When HKCU is not the launching user's hive, the log goes to FileLog.MachineFolder
        // instead of the default log folder.
        var log = FileLog.Create("profile-clean", progress: null, dedicatedFolder: Elevation.HkcuIsLaunchingUser ? null : FileLog.MachineFolder);
        result.LogPath = log.FilePath;
        log.Report($"[Clean] {targets.Count} item(s) selected");

        // --- one backup per hive (never mix HKCU and HKLM in a .reg file) ---
        var migrated = targets.Where(t => t.Migrated != null).Select(t => t.Migrated!).ToList();
        var currentUser = new List<BackupKey>();                            // classic profile registry keys
        var currentUserFiles = new List<FileBackupRequest>();
        bool rootSelected = false;

        // A YakPackage target without a Rhino install gets no file backup, and MigratedPlugin
        // targets match no case here because byHive covers them.
        foreach (var t in targets)
        {
            switch (t.Type)
            {
                case CleanupTarget.TargetType.Folder:
                    currentUserFiles.Add(new FileBackupRequest(t.Value, BackupFileReason.PluginFolder));
                    break;
                case CleanupTarget.TargetType.YakPackage:
                    if (t.Rhino != null)
                        currentUserFiles.Add(new FileBackupRequest(Path.Combine(t.Rhino.PackagesFolder, t.Value), BackupFileReason.YakPackage));
                    break;
                case CleanupTarget.TargetType.RegistryKey:
                    currentUser.Add(BackupKey.FromHkcuPath(t.Value, "Norviren plug-in key"));
                    break;
                case CleanupTarget.TargetType.RegistryRoot:
                    rootSelected = true;
                    break;
            }
        }

        var byHive = migrated.GroupBy(m => m.Hive).ToDictionary(g => g.Key, g => g.ToList());
        // This forces a CurrentUser group even when no migrated entry is in HKCU, so classic keys
        // and files are still backed up; for example, one Folder target and two HKLM entries yield
        // an HKLM group and an empty CurrentUser group.
        if ((currentUser.Count > 0 || currentUserFiles.Count > 0 || rootSelected) && !byHive.ContainsKey(PluginHive.CurrentUser))
            byHive[PluginHive.CurrentUser] = new List<MigratedPluginEntry>();

        var backups = new List<(List<MigratedPluginEntry> Entries, string Folder)>();
        // Ordering by hive makes the backup sequence repeatable. Classic HKCU keys and files join
        // only non-LocalMachine groups, so an HKLM export never mixes in HKCU content.
        foreach (var (hive, entries) in byHive.OrderBy(h => h.Key))
        {
            var keys = entries.Select(BackupKey.From).ToList();
            if (hive != PluginHive.LocalMachine)
                keys.AddRange(currentUser);

            var folder = RegistryBackup.Create(
                keys: keys,
                progress: log,
                root: backupRoot,
                files: hive == PluginHive.LocalMachine ? null : currentUserFiles);
            if (folder == null)
            {
                foreach (var (_, f) in backups)
                    TryDelete(f);
                result.BackupFolders.Clear();
                result.BackupError = PluginHives.ShortName(hive);
                log.Report("[Clean] Backup failed — nothing removed.");
                return result;
            }
            backups.Add((entries, folder));
            result.BackupFolders.Add(folder);
        }

        // --- Migrated plug-in keys: exact-path delete with pre-delete verification ---
        int done = 0;
        // Groups with no entries exist only to carry the classic backup, so they are skipped here.
        foreach (var (entries, _) in backups.Where(b => b.Entries.Count > 0))
        {
            int removed = MigratedPluginCleaner.Delete(entries, progress: log);
            result.Removed += removed;
            // A short count is turned into names by checking which keys still exist, so an entry
            // that is already gone is not listed as failed.
            if (removed < entries.Count)
                result.Failed.AddRange(entries
                    .Where(e => PluginHives.KeyExists(e.Hive, e.RegPath))
                    .Select(e => $"[R9] {e.Name}"));
            // done advances by the whole group size, so step counts targets processed rather than
            // removed; for example, 3 entries followed by 2 folders report 3, 4, 5.
            done += entries.Count;
            step?.Report(done);
        }

        // --- everything else ---
        foreach (var t in targets.Where(t => t.Migrated == null))
        {
            // A YakPackage target without a Rhino install counts as failed without calling the
            // uninstaller.
            bool ok = t.Type switch
            {
                CleanupTarget.TargetType.YakPackage => t.Rhino != null
                    && await yakUninstall(t.Value, t.Rhino, log).ConfigureAwait(false),
                CleanupTarget.TargetType.Folder => FilesCleaner.DeleteFolder(t.Value, log),
                _ => RegistryCleaner.DeleteKey(t.Value, log)
            };
            if (ok)
                result.Removed++;
            else
                result.Failed.Add(t.Display);
            step?.Report(++done);
        }

        log.Report($"[Clean] Done: {result.Removed} removed, {result.Failed.Count} failed. Backup: {string.Join(" | ", result.BackupFolders)}");
        return result;
    }

    /// <summary>Exports HKCU\Software\Norviren.net — every version, under a fixed name.</summary>
    private static bool ExportRoot(string folder, IProgress<string>? log) =>
        RegistryCleaner.ExportKeyToRegFile(@"Software\Norviren.net", folder, log, RootKeyExportName) != null;

    /// <summary>Removes an earlier backup folder when a later backup fails.</summary>
    private static void TryDelete(string folder)
    {
        // Errors are swallowed so a cleanup problem cannot replace the backup failure that
        // triggered it.
        try { Directory.Delete(folder, recursive: true); } catch { }
    }
}
