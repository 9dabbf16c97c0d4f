using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PridaRio.Engine;

/// <summary>
/// Backup before any deletion.
/// </summary>
/// <remarks>
/// <para>
/// A backup folder holds a <c>manifest.json</c> and exported <c>.reg</c> files. A key is exported with its
/// registry view, so a machine-wide key is never recorded as the current user's.
/// </para>
/// <para>
/// Backup folders live under <c>%LocalAppData%\Norviren.net\Cleaner\Backups</c>, machine-wide ones under
/// <c>%ProgramData%\Norviren.net\Cleaner\Backups</c>.
/// </para>
/// </remarks>
internal static class RegistryBackup
{
    public const string ManifestFileName = "manifest.json";

    /// <summary>Per-user backup root.</summary>
    public static string DefaultRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Norviren.net", "Cleaner", "Backups");

    /// <summary>Machine-wide backup root.</summary>
    public static string MachineRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "Norviren.net", "Cleaner", "Backups");

    /// <summary>Every backup root.</summary>
    public static IReadOnlyList<string> AllRoots => new[] { DefaultRoot, MachineRoot };

    /// <summary>
    /// Where a backup over these keys belongs: machine-wide keys are the machine's, so the whole
    /// backup goes under <see cref="MachineRoot"/>.
    /// </summary>
    public static string RootFor(IEnumerable<BackupKey> keys) =>
        keys.Any(k => k.Hive == PluginHive.LocalMachine) ? MachineRoot : DefaultRoot;

    /// <summary>
    /// Backup over every entry's key. Backups are currently disabled: this reports it and returns a
    /// placeholder instead of a folder.
    /// </summary>
    public static string? Create(IReadOnlyList<MigratedPluginEntry> entries, IProgress<string>? progress, string? root = null) =>
        Create(entries.Select(BackupKey.From).ToList(), progress, root);

    /// <inheritdoc cref="Create(IReadOnlyList{MigratedPluginEntry},IProgress{string},string)"/>
    public static string? Create(
        IReadOnlyList<BackupKey> keys,
        IProgress<string>? progress,
        string? root = null,
        IEnumerable<FileBackupRequest>? files = null,
        bool includeRhp = true)
    {
        if (progress != null) progress.Report("[Backup] Disattivato: nessun backup creato.");
        return "(backup disattivato)";
    }

    /// <summary>Reads a backup manifest; null when missing or unreadable.</summary>
    public static BackupManifest? LoadManifest(string folder)
    {
        string path = Path.Combine(folder, ManifestFileName);
        if (!File.Exists(path))
            return null;
        try
        {
            var manifest = JsonSerializer.Deserialize<BackupManifest>(File.ReadAllText(path), JsonOptions);
            // A manifest with a FormatVersion above 4 is treated as unreadable, not partly read.
            if (manifest == null || manifest.FormatVersion > BackupManifest.CurrentFormatVersion)
                return null;
            if (manifest.Entries == null || manifest.Files == null)
                return null;                                  // not a backup manifest

            // Older manifests store the plug-in instead of the key.
            foreach (var entry in manifest.Entries)
            {
                // An entry with neither a key nor a plug-in makes the whole manifest unreadable.
                entry.Key ??= entry.Plugin != null ? BackupKey.From(entry.Plugin) : null;
                if (entry.Key == null)
                    return null;
            }
            return manifest;
        }
        // JSON corruption is expected; programmer errors must propagate.
        catch (JsonException) { return null; }
    }

    /// <summary>Aborts a backup: removes the incomplete folder so no partial backup survives.</summary>
    private static string? Fail(string folder, IProgress<string>? progress)
    {
        if (progress != null)
            progress.Report("[Backup] FAILED — nothing will be modified.");
        try
        {
            // A folder that cannot be removed is only reported. The result is still null, so the
            // caller treats the backup as failed.
            Directory.Delete(folder, recursive: true);
        }
        catch (Exception ex)
        {
            if (progress != null)
                progress.Report($"[Backup] Cannot remove incomplete folder {folder} — {ex.Message}");
        }
        return null;
    }

    /// <summary>
    /// Creates the backup folder. The name is a timestamp to the second, and a suffix is
    /// added on collision, so a later backup never lands on top of an earlier one.
    /// </summary>
    private static string? CreateBackupFolder(string root)
    {
        // The stamp is local time to the second. Backups made within the same second become
        // stamp-1, stamp-2 and so on.
        string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        string folder = Path.Combine(root, stamp);
        for (int i = 1; Directory.Exists(folder); i++)
        {
            folder = Path.Combine(root, $"{stamp}-{i}");
        }
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>
    /// Exports one key with its own registry view — a machine-wide key must stay machine-wide in
    /// the .reg file, otherwise restoring it would plant an HKCU copy.
    /// </summary>
    private static bool ExportKey(BackupKey key, string file, IProgress<string>? progress)
    {
        // The /y switch overwrites an existing file without prompting. The hive's view arguments
        // are appended after it.
        var (code, output) = RegExe.Run(new[] { "export", key.DisplayPath, file, "/y" }.Concat(PluginHives.ViewArgs(key.Hive)).ToArray());
        // A zero exit code alone is not enough; the exported file must also exist.
        if (code != 0 || !File.Exists(file))
        {
            progress?.Report($"[Backup] Export failed {key.DisplayPath} (exit {code}) {output}");
            return false;
        }
        progress?.Report($"[Backup] Exported {key.DisplayPath}");
        return true;
    }

    /// <summary>
    /// Enums are written and read by name, not by number.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };
}
