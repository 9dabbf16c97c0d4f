/*
 * Builds a snapshot of what is registered for one Rhino version. ScanAsync asks Yak for its
 * installed package ids, then reads the Plug-ins keys of the current-user hive and then the
 * local-machine hive into PluginItems. Each item is classified by vendor, file location and the
 * Smart classifier, and gets its status from MigratedPluginDetector or from whether its file
 * exists. Package folders are walked only afterwards, because each YakPackageItem takes its
 * registrations and part of its category from the plug-ins already read.
 */
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace PridaRio.Engine.Plan;

/// <summary>One plug-in registration (a GUID key under Plug-Ins) of one Rhino version.</summary>
internal sealed class PluginItem
{
    public string Guid { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string FileName { get; init; } = string.Empty;
    public int Version { get; init; }
    public PluginHive Hive { get; init; }
    public string RegPath { get; init; } = string.Empty;
    public string Vendor { get; init; } = string.Empty;
    public PluginCategory Category { get; init; }
    public PluginStatus Status { get; init; }
    public PluginSource Source { get; init; }
    /// <summary>The Rhino the registration came from when Migrated; otherwise its own version.</summary>
    public int SourceVersion { get; init; }
    /// <summary>Id of the Yak package whose folder holds the file, or null.</summary>
    public string? YakPackage { get; init; }
    public bool Removable { get; init; }
    /// <summary>An HKLM registration this process cannot write until it runs as administrator.</summary>
    public bool NeedsAdmin { get; init; }
}

/// <summary>One Yak package folder of one Rhino version, with the registrations it provides.</summary>
internal sealed class YakPackageItem
{
    public string Id { get; init; } = string.Empty;
    public string Authors { get; init; } = string.Empty;
    public List<PluginItem> Plugins { get; init; } = new();
    public PluginCategory Category { get; init; }
    public int Version { get; init; }
    /// <summary>Installed in the machine-wide packages folder, for every user.</summary>
    public bool MachineWide { get; init; }
    /// <summary>Listed by `yak list`, so `yak uninstall` can remove it.</summary>
    public bool InstalledViaYak { get; init; }
    public bool Removable { get; init; }
}

/// <summary>
/// Everything registered for one Rhino version: plug-in keys of both hives and Yak packages.
/// </summary>
internal sealed class PluginInventory
{
    /// <summary>
    /// Pulls the package id from a path below a packages\&lt;n&gt;.0 folder:
    /// ...\packages\8.0\Widget\1.2.0\Widget.rhp gives "Widget". The version digits are not compared
    /// with the Rhino version.
    /// </summary>
    private static readonly Regex PackageSegment = new(
        @"[\\/]packages[\\/]\d+\.0[\\/](?<pkg>[^\\/]+)[\\/]", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public RhinoInstallInfo Rhino { get; }
    public List<PluginItem> Plugins { get; }
    public List<YakPackageItem> Packages { get; }

    /// <summary>Registrations that belong to no listed package.</summary>
    public List<PluginItem> StandalonePlugins =>
        Plugins.Where(p => p.YakPackage is null || !Packages.Any(k => k.Id.Equals(p.YakPackage, StringComparison.OrdinalIgnoreCase))).ToList();

    private PluginInventory(RhinoInstallInfo rhino, List<PluginItem> plugins, List<YakPackageItem> packages)
    {
        Rhino = rhino;
        Plugins = plugins;
        Packages = packages;
    }

    /// <summary>Per-machine packages folder, e.g. %ProgramData%\McNeel\Rhinoceros\packages\8.0.</summary>
    internal static string MachinePackagesFolder(int version) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "McNeel", "Rhinoceros", "packages", $"{version}.0");

    /// <summary>
    /// Yak ids are compared ignoring case, and HKCU entries come before HKLM entries in Plugins.
    /// </summary>
    public static async Task<PluginInventory> ScanAsync(RhinoInstallInfo rhino)
    {
        var yakIds = new HashSet<string>(await YakUninstaller.GetInstalledPackageIdsAsync(rhino).ConfigureAwait(false), StringComparer.OrdinalIgnoreCase);
        var classifier = SmartPluginClassifier.FromRegistry();

        var plugins = new List<PluginItem>();
        foreach (var hive in new[] { PluginHive.CurrentUser, PluginHive.LocalMachine })
            plugins.AddRange(ReadHive(rhino, hive, classifier));

        var packages = new List<YakPackageItem>();
        // Each pair is a folder and whether it is the machine-wide one; a missing folder is
        // skipped.
        foreach (var (folder, machine) in new[] { (rhino.PackagesFolder, false), (MachinePackagesFolder(rhino.Version), true) })
        {
            if (!Directory.Exists(folder))
                continue;
            foreach (var dir in Directory.GetDirectories(folder))
            {
                var id = Path.GetFileName(dir);
                // A registration belongs here only if its path names this id and its source
                // matches the folder kind, so same-id per-user and machine-wide packages share
                // none.
                var owned = plugins.Where(p => id.Equals(p.YakPackage, StringComparison.OrdinalIgnoreCase)
                                               && p.Source == (machine ? PluginSource.MachineYak : PluginSource.Yak)).ToList();
                var authors = ReadAuthors(dir);
                // McNeel authors win; next, a Smart package name or any owned Norviren
                // registration; otherwise third-party.
                var category = authors.Contains("McNeel", StringComparison.OrdinalIgnoreCase) ? PluginCategory.McNeel
                    : SmartPluginClassifier.IsSmartPackageName(id) || owned.Any(p => p.Category == PluginCategory.Norviren) ? PluginCategory.Norviren
                    : PluginCategory.ThirdParty;
                // Only per-user packages can be InstalledViaYak or Removable, and removal also
                // needs current-user write access.
                packages.Add(new YakPackageItem
                {
                    Id = id,
                    Authors = authors,
                    Plugins = owned,
                    Category = category,
                    Version = rhino.Version,
                    MachineWide = machine,
                    InstalledViaYak = !machine && yakIds.Contains(id),
                    Removable = category != PluginCategory.McNeel && !machine && PluginHives.CanWrite(PluginHive.CurrentUser),
                });
            }
        }
        return new PluginInventory(rhino, plugins, packages);
    }

    private static List<PluginItem> ReadHive(RhinoInstallInfo rhino, PluginHive hive, SmartPluginClassifier classifier)
    {
        var items = new List<PluginItem>();
        var root = PluginHives.PlugInsKeyPath(hive, rhino.Version);
        // Detection opens and closes the same key, so it runs before plugIns is opened (on Mono,
        // closing one handle of a key invalidates the others).
        var migrated = rhino.Version >= 9
            ? MigratedPluginDetector.Detect(rhino, hive).ToDictionary(m => m.Guid, StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, MigratedPluginEntry>();
        using var baseKey = PluginHives.OpenBase(hive);
        using var plugIns = baseKey.OpenSubKey(root);
        if (plugIns == null)
            return items;
        foreach (var guid in plugIns.GetSubKeyNames())
        {
            using RegistryKey? key = plugIns.OpenSubKey(guid);
            if (key == null)
                continue;

            // Missing or non-string values become empty, so the Contains checks never see null.
            var name = key.GetValue("Name") as string ?? string.Empty;
            var vendor = key.GetValue("Organization") as string ?? string.Empty;
            var fileName = SmartPluginClassifier.ReadFileName(key);
            var source = SourceOf(rhino, fileName);
            // A McNeel vendor or a file inside the Rhino install folder decides McNeel before the
            // Smart classifier is asked.
            var category = vendor.Contains("McNeel", StringComparison.OrdinalIgnoreCase) || source == PluginSource.RhinoFolder
                ? PluginCategory.McNeel
                : classifier.IsSmart(key, guid, rhino.Version) ? PluginCategory.Norviren : PluginCategory.ThirdParty;
            migrated.TryGetValue(guid, out var m);
            // A detector hit comes first: Incompatible for a .NET Framework build, otherwise
            // Migrated, even if the file exists. After that, an empty file name is Orphan, a file
            // not on disk is FileMissing, and the rest are Ok.
            var status = m != null
                ? m.Reason == MigrationReason.IncompatibleFramework ? PluginStatus.Incompatible : PluginStatus.Migrated
                : fileName.Length == 0 ? PluginStatus.Orphan
                : !File.Exists(fileName) ? PluginStatus.FileMissing
                : PluginStatus.Ok;
            var package = PackageSegment.Match(fileName);

            // YakPackage is set only for files from a packages folder whose path matched
            // PackageSegment. McNeel and machine-wide package registrations are never Removable,
            // and NeedsAdmin marks only HKLM entries this process cannot write.
            items.Add(new PluginItem
            {
                Guid = guid,
                Name = name,
                FileName = fileName,
                Version = rhino.Version,
                Hive = hive,
                RegPath = $@"{root}\{guid}",
                Vendor = vendor,
                Category = category,
                Status = status,
                Source = source,
                SourceVersion = m?.SourceVersion ?? rhino.Version,
                YakPackage = source is PluginSource.Yak or PluginSource.MachineYak && package.Success ? package.Groups["pkg"].Value : null,
                Removable = category != PluginCategory.McNeel && source != PluginSource.MachineYak && PluginHives.CanWrite(hive),
                NeedsAdmin = hive == PluginHive.LocalMachine && !PluginHives.CanWrite(hive),
            });
        }
        return items;
    }

    /// <summary>
    /// The first folder containing the file wins, so the Rhino install folder outranks every other
    /// rule.
    /// </summary>
    private static PluginSource SourceOf(RhinoInstallInfo rhino, string fileName)
    {
        if (fileName.Length == 0)
            return PluginSource.NoFile;
        if (SilentCleaner.IsUnder(fileName, [rhino.InstallPath]))
            return PluginSource.RhinoFolder;
        if (SilentCleaner.IsUnder(fileName, [rhino.PackagesFolder]))
            return PluginSource.Yak;
        if (SilentCleaner.IsUnder(fileName, [MachinePackagesFolder(rhino.Version)]))
            return PluginSource.MachineYak;
        if (SilentCleaner.IsUnder(fileName, [rhino.PlugInsFolder]))
            return PluginSource.AppDataPlugIns;
        if (SilentCleaner.IsUnder(fileName, [Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles)]))
            return PluginSource.CommonFiles;
        return PluginSource.Other;
    }

    /// <summary>The "authors" of the newest manifest.yml of a package folder, or empty.</summary>
    private static string ReadAuthors(string packageFolder)
    {
        try
        {
            // Among version subfolders holding a manifest.yml, the one whose path sorts last
            // ignoring case is read.
            var manifest = Directory.GetDirectories(packageFolder)
                .Select(v => Path.Combine(v, "manifest.yml"))
                .Where(File.Exists)
                .OrderByDescending(f => f, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault();
            if (manifest == null)
                return string.Empty;
            var lines = File.ReadAllLines(manifest);
            var i = Array.FindIndex(lines, l => l.StartsWith("authors:", StringComparison.OrdinalIgnoreCase));
            if (i < 0)
                return string.Empty;
            // An inline value such as authors: [Studio One] loses outer brackets and quotes,
            // giving "Studio One".
            var inline = lines[i]["authors:".Length..].Trim();
            if (inline.Length > 0)
                return inline.Trim('[', ']', '\'', '"');
            // A block list of "- A" and "- B" lines is joined as "A, B"; the first line without a
            // dash ends it.
            return string.Join(", ", lines.Skip(i + 1).TakeWhile(l => l.TrimStart().StartsWith("-"))
                .Select(l => l.TrimStart()[1..].Trim().Trim('\'', '"')));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors give empty; other exceptions reach the caller.
            return string.Empty;
        }
    }
}
