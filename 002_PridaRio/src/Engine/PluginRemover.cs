using System.IO;
using PridaRio.Engine.Plan;

namespace PridaRio.Engine;

/// <summary>Outcome of a plug-in removal run.</summary>
internal sealed class PluginRemovalResult
{
    /// <summary>
    /// There is one folder per backed-up hive. They are joined by newlines, and the result is null
    /// when there is none.
    /// </summary>
    public string? BackupFolder => BackupFolders.Count != 0 ? string.Join("\n", BackupFolders) : null;
    public int KeysDeleted { get; set; }
    public int PackagesUninstalled { get; set; }
    public string? SkippedReason { get; set; }
    /// <summary>
    /// Refused items do not affect Success; only a skip or a failure does.
    /// </summary>
    public bool Success => SkippedReason == null && Failed.Count == 0;
    public List<string> BackupFolders { get; } = new();
    public List<string> Refused { get; } = new();
    public List<string> Failed { get; } = new();
}

/// <summary>
/// Uninstalls experience-plugin packages and removes their registry keys.
/// </summary>
/// <remarks>
/// <para>The registry keys are exported first (one backup per hive), then <c>yak uninstall</c> removes
/// the package, and only then are the keys deleted. If a package fails to uninstall its keys are kept —
/// removing them would leave Rhino pointing at a missing package.</para>
/// </remarks>
internal static class PluginRemover
{
    internal delegate Task<bool> YakUninstall(string packageId, RhinoInstallInfo rhino, IProgress<string>? progress);

    public static async Task<PluginRemovalResult> RemoveAsync(
        RhinoInstallInfo rhino,
        IReadOnlyCollection<PluginItem> plugins,
        IReadOnlyCollection<YakPackageItem> packages,
        IProgress<string>? progress,
        string? backupRoot = null,
        YakUninstall? yakUninstall = null)
    {
        // When no uninstall routine is passed in, YakUninstaller.UninstallAsync is used.
        yakUninstall ??= YakUninstaller.UninstallAsync;
        var result = new PluginRemovalResult();
        progress?.Report($"[Plugins] Rhino {rhino.Version}: {plugins.Count} plug-in(s), {packages.Count} package(s) selected");

        // This check runs before any backup or change. While the application runs, nothing is
        // touched and SkippedReason is set.
        if (RhinoProcessChecker.IsRhinoRunning())
        {
            progress?.Report("[Plugins] Rhino is running — skipped. Close Rhino and retry.");
            result.SkippedReason = "Rhino is running";
            return result;
        }

        // Partition the packages. A package is eligible for `yak uninstall` only when it is removable
        // and targets the selected Rhino.
        var yakPackages = new List<YakPackageItem>();
        foreach (var package in packages)
        {
            // Version must equal the selected install's. A package for another version is refused
            // even when removable.
            if (package.Removable && package.Version == rhino.Version)
                yakPackages.Add(package);
            else
                Refuse(result, progress, $"[Yak] {package.Id} ({package.Category}{(package.MachineWide ? ", machine-wide" : "")})");
        }

        // Gather the registry keys that may be deleted: standalone plug-ins, plus everything a removable
        // package lists. Validated per key, never per label.
        var keys = new Dictionary<string, (PluginItem Plugin, string? PackageId)>(StringComparer.OrdinalIgnoreCase);
        // Keys are identified by hive and path, ignoring case, so a key listed both standalone and
        // inside a package is deleted only once.
        foreach (var plugin in plugins)
        {
            if (IsRemovableKey(plugin, rhino))
                keys[$"{plugin.Hive}:{plugin.RegPath}"] = (plugin, null);
            else
                Refuse(result, progress, $"{plugin.Name} ({plugin.Category}, {plugin.Hive})");
        }
        // A package's key overwrites a standalone entry for the same key, tying it to that
        // package's uninstall outcome. Package keys that fail IsRemovableKey are dropped without
        // being reported as refused.
        foreach (var package in yakPackages)
        foreach (var plugin in package.Plugins.Where(p => IsRemovableKey(p, rhino)))
            keys[$"{plugin.Hive}:{plugin.RegPath}"] = (plugin, package.Id);

        // With nothing eligible, the method returns before any backup, and Success stays true.
        if (keys.Count == 0 && yakPackages.Count == 0)
        {
            progress?.Report("[Plugins] Nothing to remove.");
            return result;
        }

        // One backup per hive. The package folders go with the CurrentUser backup, so a removable
        // .yak package gets a CurrentUser backup even when it lists no HKCU key of its own.
        var keysByHive = keys.Values.Select(k => k.Plugin)
            .GroupBy(p => p.Hive)
            .ToDictionary(g => g.Key, g => g.Select(BackupKey.From).ToList());
        // Only packages installed via yak get their folder backed up and are uninstalled. Other
        // removable packages contribute only their keys.
        var packageFolders = yakPackages
            .Where(p => p.InstalledViaYak)
            .Select(p => new FileBackupRequest(Path.Combine(rhino.PackagesFolder, p.Id), BackupFileReason.YakPackage))
            .ToList();
        // This forces a CurrentUser backup so the package folders are backed up even with no HKCU
        // key selected.
        if (packageFolders.Count > 0 && !keysByHive.ContainsKey(PluginHive.CurrentUser))
            keysByHive[PluginHive.CurrentUser] = new List<BackupKey>();

        // Hives are processed in enum order, so backups are made in a fixed order.
        foreach (var (hive, hiveKeys) in keysByHive.OrderBy(h => h.Key))
        {
            var folder = RegistryBackup.Create(
                hiveKeys,
                progress,
                backupRoot,
                files: hive == PluginHive.CurrentUser ? packageFolders : null,
                includeRhp: true);

            // A failed backup ends the run before any uninstall or deletion.
            if (folder == null)
            {
                // Remove the recorded backups and change nothing else.
                foreach (var done in result.BackupFolders)
                {
                    try { Directory.Delete(done, recursive: true); } catch { }
                }
                result.BackupFolders.Clear();
                result.SkippedReason = "Backup failed";
                return result;
            }
            result.BackupFolders.Add(folder);
        }

        // Uninstall packages first, remember which ones worked.
        var failedPackages = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Packages are uninstalled before any key is deleted, so a failed package's keys can still
        // be kept.
        foreach (var package in yakPackages.Where(p => p.InstalledViaYak))
        {
            if (await yakUninstall(package.Id, rhino, progress))
            {
                result.PackagesUninstalled++;
            }
            else
            {
                failedPackages.Add(package.Id);
                result.Failed.Add($"yak uninstall {package.Id}");
                progress?.Report($"[Plugins] Yak uninstall failed: {package.Id} — its registry keys are kept.");
            }
        }

        // Re-validate and delete. A key from a failed package is left in place on purpose.
        foreach (var (plugin, packageId) in keys.Values)
        {
            // Standalone keys have a null package id and are always attempted.
            if (packageId != null && failedPackages.Contains(packageId))
                continue;

            // Delete re-validates the key shape, so a refusal there counts as a failure, not as a
            // refused item.
            if (PluginKeyCleaner.Delete(BackupKey.From(plugin), progress))
                result.KeysDeleted++;
            else
                result.Failed.Add($"delete key {plugin.Name}");
        }

        progress?.Report($"[Plugins] Done: {result.KeysDeleted} key(s) deleted, "
            + $"{result.PackagesUninstalled} package(s) uninstalled, {result.Refused.Count} refused, "
            + $"{result.Failed.Count} failed." + (result.BackupFolder != null ? $" Backup: {result.BackupFolder}" : string.Empty));
        return result;
    }

    /// <summary>
    /// True only for a removable key of the selected version whose path passes
    /// <see cref="PluginKeyCleaner.IsPlugInKey(PluginHive,string,string,int)"/>.
    /// </summary>
    private static bool IsRemovableKey(PluginItem plugin, RhinoInstallInfo rhino) =>
        plugin.Removable
        && plugin.Version == rhino.Version
        && PluginKeyCleaner.IsPlugInKey(plugin.Hive, plugin.RegPath, plugin.Guid, plugin.Version);

    private static void Refuse(PluginRemovalResult result, IProgress<string>? progress, string what)
    {
        result.Refused.Add(what);
        progress?.Report($"[Plugins] REFUSED (protected): {what}");
    }
}
