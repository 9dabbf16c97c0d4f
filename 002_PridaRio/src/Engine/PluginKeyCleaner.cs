using Microsoft.Win32;

namespace PridaRio.Engine;

/// <summary>
/// Last line of defence before a deletion: decides whether a registry path is a real NorviRen plug-in key.
/// </summary>
/// <remarks>
/// <para>Two layers, both of which must pass:</para>
/// <list type="number">
///   <item>the path is exactly the plug-in root of the given hive for a version from 7 to 9,
///         followed by <c>\{GUID}</c>;</item>
///   <item>the GUID really is a GUID.</item>
/// </list>
/// <para>
/// The check is made again on every deletion and never trusts the label <c>removable=true</c>.
/// </para>
/// </remarks>
internal static class PluginKeyCleaner
{
    private const int MinVersion = 7;
    private const int MaxVersion = 9;

    /// <summary>True when <paramref name="regPath"/> is exactly the plug-in root of <paramref name="hive"/> for <paramref name="version"/> followed by <c>\{GUID}</c>.</summary>
    public static bool IsPlugInKey(PluginHive hive, string regPath, string guid, int version)
    {
        // The version range is checked before anything else, so PlugInsKeyPath is only ever built
        // for versions 7 to 9.
        if (version is < MinVersion or > MaxVersion)
            return false;
        // A null, blank or backslash-containing value is rejected before parsing. Only a parseable
        // GUID may become the last path segment.
        if (string.IsNullOrWhiteSpace(guid) || guid.Contains('\\') || !Guid.TryParse(guid, out _))
            return false;

        string expected = PluginHives.PlugInsKeyPath(hive, version) + "\\" + guid;
        // This is a whole-path comparison that ignores case, as registry names do. A parent of the
        // plug-in root or a deeper subkey never equals it.
        return string.Equals(regPath, expected, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>CurrentUser-hive overload of the shape check.</summary>
    public static bool IsPlugInKey(string regPath, string guid, int version) =>
        IsPlugInKey(PluginHive.CurrentUser, regPath, guid, version);

    public static bool IsPlugInKey(BackupKey key) =>
        IsPlugInKey(key.Hive, key.RegPath, key.Guid, key.Version);

    /// <summary>
    /// Deletes the plug-in key, refusing anything that does not pass
    /// <see cref="IsPlugInKey(BackupKey)"/>. Call only after a successful backup.
    /// </summary>
    public static bool Delete(BackupKey key, IProgress<string>? progress)
    {
        // The shape check runs again here whatever the caller already checked. A key that does not
        // match at deletion time is refused and reported, not deleted.
        if (!IsPlugInKey(key))
        {
            progress?.Report($"[Clean] REFUSED (not a plug-in key): {key.DisplayPath}");
            return false;
        }
        // A hive that cannot be written is refused with a reason before it is opened, instead of
        // surfacing as an exception.
        if (!PluginHives.CanWrite(key.Hive))
        {
            progress?.Report($"[Clean] REFUSED ({PluginHives.CannotWriteReason(key.Hive)}): {key.DisplayPath}");
            return false;
        }

        try
        {
            using var hive = PluginHives.OpenBase(key.Hive);
            // A key that is already gone does not throw, and still counts as deleted.
            hive.DeleteSubKeyTree(key.RegPath, throwOnMissingSubKey: false);
            progress?.Report($"[Clean] Deleted: {key.Name} {key.DisplayPath}");
            return true;
        }
        catch (Exception ex)
        {
            progress?.Report($"[Clean] Error: {key.DisplayPath} — {ex.Message}");
            return false;
        }
    }
}
