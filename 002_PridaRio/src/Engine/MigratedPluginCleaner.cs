using Microsoft.Win32;

namespace PridaRio.Engine;

/// <summary>Deletes detected migrated registrations, each by its exact path.</summary>
internal static class MigratedPluginCleaner
{
    /// <summary>
    /// Only a Rhino 9 (or later) plug-in key of the exact shape PluginKeyCleaner accepts.
    /// </summary>
    public static bool IsSafeTarget(MigratedPluginEntry entry) =>
        entry.TargetVersion >= 9
        && PluginKeyCleaner.IsPlugInKey(entry.Hive, entry.RegPath, entry.Guid, entry.TargetVersion);

    /// <summary>
    /// Deletes each entry after checking again that its key still records the file it was
    /// detected with. Returns how many were deleted.
    /// </summary>
    public static int Delete(IEnumerable<MigratedPluginEntry> entries, IProgress<string>? progress)
    {
        var deleted = 0;
        foreach (var entry in entries)
        {
            if (!IsSafeTarget(entry))
            {
                progress?.Report($"[Fix] REFUSED (not a Rhino 9 plug-in key): {PluginHives.ShortName(entry.Hive)}\\{entry.RegPath}");
                continue;
            }
            if (!StillSame(entry))
            {
                progress?.Report($"[Fix] Skipped (changed since detection): {entry.Name} {PluginHives.ShortName(entry.Hive)}\\{entry.RegPath}");
                continue;
            }
            if (PluginKeyCleaner.Delete(BackupKey.From(entry), progress))
                deleted++;
        }
        return deleted;
    }

    private static bool StillSame(MigratedPluginEntry entry)
    {
        try
        {
            using var root = PluginHives.OpenBase(entry.Hive);
            using RegistryKey? key = root.OpenSubKey(entry.RegPath);
            return key != null && string.Equals(SmartPluginClassifier.ReadFileName(key), entry.FileName, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }
}
