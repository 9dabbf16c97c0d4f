using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace PridaRio.Engine;

/// <summary>
/// Decides whether a plug-in is a Smart 3D plug-in. It looks at the registry metadata and
/// at the recorded .rhp path. Only when no file is recorded does it look at the .rhp files
/// in the plug-in's own folder.
/// </summary>
internal sealed class SmartPluginClassifier
{
    /// <summary>
    /// Only these versions are scanned when learning Smart 3D GUIDs and names, so plug-ins
    /// registered under other versions never add to the fallback sets.
    /// </summary>
    private static readonly int[] Versions = { 7, 8, 9 };
    /// <summary>
    /// Captures the package folder under a versioned packages folder, e.g.
    /// "…\packages\8.0\MIBERIO_Foo\bin\x.rhp" gives "MIBERIO_Foo".
    /// </summary>
    private static readonly Regex PackageSegment = new(
        @"\\packages\\\d+\.0\\(?<pkg>[^\\]+)\\", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Both sets compare case-insensitively, and names are stored after NormalizeName.
    /// </summary>
    private readonly HashSet<string> _smartGuids = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _smartNames = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One GUID-to-folder map per version. It is built on first use and never refreshed, so folders
    /// created later are not seen.
    /// </summary>
    private readonly Dictionary<int, Dictionary<string, string>> _plugInFolders = new();

    /// <summary>
    /// Instances come only from FromRegistry, so the learned sets are always filled before use.
    /// </summary>
    private SmartPluginClassifier()
    {
    }

    /// <summary>
    /// Collects the GUIDs and names of the Smart 3D plug-ins registered for the current user
    /// in every supported Rhino version. Later checks can then recognise plug-ins that declare
    /// no metadata of their own.
    /// </summary>
    public static SmartPluginClassifier FromRegistry()
    {
        SmartPluginClassifier classifier = new();

        foreach (int version in Versions)
        {
            using RegistryKey? plugInsKey = Registry.CurrentUser.OpenSubKey(MigratedPluginDetector.PlugInsKeyPath(version));
            if (plugInsKey is null)
            {
                continue;
            }

            foreach (string guid in plugInsKey.GetSubKeyNames())
            {
                using RegistryKey? pluginKey = plugInsKey.OpenSubKey(guid);
                if (pluginKey is null)
                {
                    continue;
                }

                string name = pluginKey.GetValue("Name") as string ?? string.Empty;
                string org = pluginKey.GetValue("Organization") as string ?? string.Empty;
                string fileName = ReadFileName(pluginKey);
                // IsSmartDirect, not IsSmart, so the learned sets rest only on direct evidence and
                // do not depend on the order keys are enumerated.
                if (!classifier.IsSmartDirect(guid, name, org, fileName, version))
                {
                    continue;
                }

                classifier._smartGuids.Add(guid);
                // An empty name is never learned, so it cannot make unrelated unnamed plug-ins
                // match.
                if (name.Length > 0)
                {
                    // Stored without prefix, so "MIBERIO_Foo", "RD_Foo" and "Foo" all match one
                    // another.
                    classifier._smartNames.Add(NormalizeName(name));
                }
            }
        }

        return classifier;
    }

    /// <summary>
    /// Whether a plug-in is Smart 3D. The first test uses its own Name/Organization, the .rhp
    /// it loaded from, or, when no file is recorded, the .rhp files in its folder. If the
    /// plug-in declared no organization, the test falls back to matching its GUID or name
    /// against the known Smart 3D plug-ins. A declared organization rules that fallback out.
    /// </summary>
    public bool IsSmart(string guid, string name, string org, string fileName, int version)
    {
        if (IsSmartDirect(guid, name, org, fileName, version))
        {
            return true;
        }

        if (org.Length > 0)
        {
            return false;
        }

        return _smartGuids.Contains(guid)
               || (name.Length > 0 && _smartNames.Contains(NormalizeName(name)));
    }

    public bool IsSmart(RegistryKey pluginKey, string guid, int version)
        => IsSmart(
            guid,
            pluginKey.GetValue("Name") as string ?? string.Empty,
            pluginKey.GetValue("Organization") as string ?? string.Empty,
            ReadFileName(pluginKey),
            version);

    private bool IsSmartDirect(string guid, string name, string org, string fileName, int version)
    {
        if (IsSmartText(name) || IsSmartText(org) || IsSmartRhpPath(fileName))
        {
            return true;
        }

        // A recorded .rhp path has already been judged above.
        if (fileName.Length > 0)
        {
            return false;
        }

        // No file is recorded, so find the .rhp through the folder whose name holds the GUID.
        string? directory = FindPlugInFolder(version, guid);
        if (directory is null)
        {
            return false;
        }

        try
        {
            // Subfolders are searched too. Any access or I/O error ends the whole search, and the
            // plug-in counts as not Smart.
            foreach (string rhp in Directory.EnumerateFiles(directory, "*.rhp", SearchOption.AllDirectories))
            {
                if (FilesCleaner.IsSmartPluginFile(Path.GetFileNameWithoutExtension(rhp)))
                {
                    return true;
                }
            }
        }
        catch (UnauthorizedAccessException)
        {
        }
        catch (IOException)
        {
        }

        return false;
    }

    private string? FindPlugInFolder(int version, string guid)
    {
        if (!_plugInFolders.TryGetValue(version, out Dictionary<string, string>? map))
        {
            map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Built only to read the plug-ins folder for this version.
            string folder = new RhinoInstallInfo(version, string.Empty).PlugInsFolder;
            if (Directory.Exists(folder))
            {
                foreach (string directory in Directory.GetDirectories(folder))
                {
                    string directoryName = Path.GetFileName(directory);
                    // LastIndexOf lets earlier parentheses in a folder name pass, e.g. "Tool (x)
                    // (ABC)" keys to "ABC". A later folder with the same key replaces an earlier
                    // one.
                    int open = directoryName.LastIndexOf('(');
                    if (open >= 0 && directoryName.EndsWith(')'))
                    {
                        map[directoryName[(open + 1)..^1]] = directory;
                    }
                }
            }

            // The map is cached even when empty or the folder is missing, so the disk is read once
            // per version.
            _plugInFolders[version] = map;
        }

        return map.TryGetValue(guid, out string? path) ? path : null;
    }

    /// <summary>Whether a declared Name or Organization carries a Smart 3D prefix or name.</summary>
    public static bool IsSmartText(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // "RD_" counts here but not for package ids, which accept only "MIBERIO_" or "norviren".
        return value.StartsWith("MIBERIO_", StringComparison.OrdinalIgnoreCase)
               || value.StartsWith("RD_", StringComparison.OrdinalIgnoreCase)
               || value.Contains("Norviren", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Whether a Yak package id belongs to Smart 3D. Smart 3D packages start with MIBERIO_ or
    /// contain "norviren".
    /// </summary>
    public static bool IsSmartPackageName(string packageName)
    {
        if (string.IsNullOrWhiteSpace(packageName))
        {
            return false;
        }

        return packageName.StartsWith("MIBERIO_", StringComparison.OrdinalIgnoreCase)
               || packageName.Contains("norviren", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Whether an .rhp path belongs to Smart 3D. Either the .rhp file name says so, or the
    /// path lies inside a Smart 3D package folder
    /// (%APPDATA%\McNeel\Rhinoceros\packages\{ver}.0\{pkg}\…).
    /// </summary>
    public static bool IsSmartRhpPath(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return false;
        }

        // The file name alone can decide the result. The package folder is consulted only when the
        // file name does not.
        if (FilesCleaner.IsSmartPluginFile(Path.GetFileNameWithoutExtension(fileName)))
        {
            return true;
        }

        Match match = PackageSegment.Match(fileName);
        return match.Success && IsSmartPackageName(match.Groups["pkg"].Value);
    }

    internal static string NormalizeName(string name)
    {
        // At most one prefix is removed, and then the rest is trimmed: "MIBERIO_ Foo " gives "Foo",
        // while "MIBERIO_RD_X" gives "RD_X".
        foreach (string prefix in new[] { "MIBERIO_", "RD_" })
        {
            if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return name[prefix.Length..].Trim();
            }
        }

        return name.Trim();
    }

    internal static string ReadFileName(RegistryKey pluginKey)
    {
        using RegistryKey? plugIn = pluginKey.OpenSubKey("PlugIn");
        // A missing PlugIn subkey or a non-string value yields empty, which IsSmartDirect treats
        // as "no file recorded".
        return plugIn?.GetValue("FileName") as string ?? string.Empty;
    }
}
