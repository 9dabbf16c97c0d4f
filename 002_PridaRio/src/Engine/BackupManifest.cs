/*
 * Describes one backup as data: a manifest holding a format version, the creation time, the
 * machine and user, and two lists. One list holds registry entries, each pairing a key record with
 * an optional migrated-plugin record and a `.reg` file name; the other holds backup files.
 * `BackupKey` is built in one of three ways: from a migrated entry, from a listed plugin, or by
 * reading a registration live from HKCU.
 */
namespace PridaRio.Engine;

/// <summary>
/// Backup descriptor. ToolVersion is the provenance — which build created the backup.
/// </summary>
internal sealed class BackupManifest
{
    /// <summary>
    /// A manifest created in code without setting `FormatVersion` gets this value through the
    /// initializer below.
    /// </summary>
    public const int CurrentFormatVersion = 4;

    public int FormatVersion { get; init; } = CurrentFormatVersion;
    public DateTime CreatedUtc { get; init; }
    public string ToolVersion { get; init; } = string.Empty; // version of the tool that created the backup
    public string MachineName { get; init; } = string.Empty;
    public string UserName { get; init; } = string.Empty;
    public List<BackupManifestEntry> Entries { get; init; } = new();
    public List<BackupFile> Files { get; init; } = new();
}

internal sealed class BackupManifestEntry
{
    /// <summary>
    /// Unlike the other members this has a setter, so the key record can be assigned after the
    /// entry is constructed.
    /// </summary>
    public BackupKey? Key { get; set; }
    public MigratedPluginEntry? Plugin { get; init; }
    public string RegFile { get; init; } = string.Empty;
}

internal sealed class BackupKey
{
    public string Guid { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string FileName { get; init; } = string.Empty;
    public int Version { get; init; }
    public PluginHive Hive { get; init; }
    public string RegPath { get; init; } = string.Empty;
    public string Note { get; init; } = string.Empty;

    /// <summary>
    /// Records the target version, not the source. For example, `SourceVersion` 8 with reason "x"
    /// gives the note "Migrated from Rhino 8 (x)".
    /// </summary>
    public static BackupKey From(MigratedPluginEntry e) => new()
    {
        Guid = e.Guid, Name = e.Name, FileName = e.FileName, Version = e.TargetVersion, Hive = e.Hive, RegPath = e.RegPath,
        Note = $"Migrated from Rhino {e.SourceVersion} ({e.Reason})"
    };

    /// <summary>
    /// The note is "Yak &lt;package&gt;" when a Yak package is set, and otherwise the category and
    /// the status.
    /// </summary>
    public static BackupKey From(PluginItem p) => new()
    {
        Guid = p.Guid, Name = p.Name, FileName = p.FileName, Version = p.Version, Hive = p.Hive, RegPath = p.RegPath,
        Note = p.YakPackage is not null ? $"Yak {p.YakPackage}" : $"{p.Category} {p.Status}"
    };

    /// <summary>Builds a key record from an HKCU registry path, reading the registration's
    /// name and file name.</summary>
    public static BackupKey FromHkcuPath(string regPath, string note)
    {
        // Takes the text after the last backslash, so "...\Plug-Ins\{id}" yields "{id}". A path
        // with no backslash is returned whole.
        var guid = regPath[(regPath.LastIndexOf('\\') + 1)..];
        // Needs a backslash before "Rhinoceros", for example "\Rhinoceros\8.0\Plug-Ins\", which
        // gives version 8. Any other shape gives 0.
        var m = System.Text.RegularExpressions.Regex.Match(regPath, @"\\Rhinoceros\\(\d+)\.0\\Plug-Ins\\", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        var version = m.Success ? int.Parse(m.Groups[1].Value) : 0;
        // If the key is missing, `key` is null, so `Name` falls back to the guid and `FileName` to
        // empty.
        using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(regPath);
        using var pi = key?.OpenSubKey("PlugIn");
        return new BackupKey
        {
            Guid = guid,
            Name = key?.GetValue("Name") as string ?? guid,
            FileName = pi?.GetValue("FileName") as string ?? string.Empty,
            Version = version, Hive = PluginHive.CurrentUser, RegPath = regPath, Note = note
        };
    }

    /// <summary>
    /// The hive's short name, a backslash, then `RegPath`.
    /// </summary>
    public string DisplayPath => Engine.PluginHives.ShortName(Hive) + "\\" + RegPath;
}
