using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace PridaRio.Engine;

/// <summary>A Rhino 9 plug-in registration carried over from an older Rhino, or unusable in 9.</summary>
internal sealed class MigratedPluginEntry
{
    public string Guid { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string FileName { get; init; } = string.Empty;
    public string RegPath { get; init; } = string.Empty;
    public PluginHive Hive { get; init; }
    public int SourceVersion { get; init; }
    public int TargetVersion { get; init; }
    public MigrationReason Reason { get; init; }
}

/// <summary>
/// Finds the plug-in registrations of a Rhino 9 profile that Rhino copied over from 7/8 when it
/// migrated the profile, and those whose .rhp was built for the .NET Framework, which Rhino 9
/// no longer loads.
/// </summary>
internal static class MigratedPluginDetector
{
    private static readonly int[] OlderVersions = [7, 8];

    /// <summary>
    /// A folder that names an older Rhino: "…\Rhino 8\…" or "…\8.0\…" (Plug-ins and packages
    /// folders).
    /// </summary>
    private static readonly Regex OlderFolder = new(
        @"[\\/](?:Rhino (?<v>\d+)|(?<v>\d+)\.0)[\\/]", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static string PlugInsKeyPath(int version) => $@"Software\McNeel\Rhinoceros\{version}.0\Plug-Ins";

    public static List<MigratedPluginEntry> Detect(RhinoInstallInfo rhino, PluginHive hive)
    {
        var result = new List<MigratedPluginEntry>();
        var root = PlugInsKeyPath(rhino.Version);
        using var baseKey = PluginHives.OpenBase(hive);
        using var plugIns = baseKey.OpenSubKey(root);
        if (plugIns == null)
            return result;

        foreach (var guid in plugIns.GetSubKeyNames())
        {
            using var key = plugIns.OpenSubKey(guid);
            if (key == null)
                continue;

            var fileName = SmartPluginClassifier.ReadFileName(key);
            if (Classify(baseKey, guid, fileName, rhino.Version) is not { } found)
                continue;

            result.Add(new MigratedPluginEntry
            {
                Guid = guid,
                Name = key.GetValue("Name") as string ?? guid,
                FileName = fileName,
                RegPath = $@"{root}\{guid}",
                Hive = hive,
                SourceVersion = found.Source,
                TargetVersion = rhino.Version,
                Reason = found.Reason,
            });
        }
        return result;
    }

    /// <summary>
    /// The first reason that applies: the file lies in an older Rhino's folder; the same GUID is
    /// registered for an older Rhino with the same file, or with this file missing; the file was
    /// built for the .NET Framework. Null when the registration is Rhino 9's own.
    /// </summary>
    private static (MigrationReason Reason, int Source)? Classify(RegistryKey baseKey, string guid, string fileName, int version)
    {
        foreach (Match m in OlderFolder.Matches(fileName))
        {
            var v = int.Parse(m.Groups["v"].Value);
            if (OlderVersions.Contains(v) && v < version)
                return (MigrationReason.FileNamePointsToOlderVersion, v);
        }

        var fileExists = fileName.Length > 0 && File.Exists(fileName);
        foreach (var older in OlderVersions.Where(v => v < version).Reverse())
        {
            using var olderKey = baseKey.OpenSubKey($@"{PlugInsKeyPath(older)}\{guid}");
            if (olderKey == null)
                continue;
            if (!fileExists)
                return (MigrationReason.GuidMatchesOlderVersionFileMissing, older);
            if (string.Equals(SmartPluginClassifier.ReadFileName(olderKey), fileName, StringComparison.OrdinalIgnoreCase))
                return (MigrationReason.GuidMatchesOlderVersion, older);
        }

        if (fileExists && RhpFrameworkInspector.Inspect(fileName) == RhpFramework.NetFramework)
            return (MigrationReason.IncompatibleFramework, version);
        return null;
    }
}
