/*
 * Finds which of a fixed list of Rhino versions are installed. For each version it reads that
 * version's Install key, first under HKCU and then under the 64-bit HKLM view, and keeps only
 * versions whose InstallPath is a non-blank, existing directory.
 */
using Microsoft.Win32;

namespace PridaRio.Engine;

/// <summary>Detects installed Rhinoceros 3D versions via the registry, preferring per-user installs.</summary>
internal static class RhinoDetector
{
    private static readonly int[] SupportedVersions = [7, 8, 9];

    public static List<RhinoInstallInfo> Detect()
    {
        var found = new List<RhinoInstallInfo>();

        foreach (var version in SupportedVersions)
        {
            var installPath = TryGetInstallPath(version);
            // Blank, null or stale paths from either hive are dropped here, so callers only get
            // folders that exist. Results keep the ascending 7, 8, 9 order of the list.
            if (!string.IsNullOrWhiteSpace(installPath) && Directory.Exists(installPath))
                found.Add(new RhinoInstallInfo(version, installPath));
        }

        return found;
    }

    private static string? TryGetInstallPath(int version)
    {
        // Allow future per-user or per-machine installs: check both hives, HKCU first.
        var subKey = $@"Software\McNeel\Rhinoceros\{version}.0\Install";

        using (var key = Registry.CurrentUser.OpenSubKey(subKey))
        {
            if (key?.GetValue("InstallPath") is string hkcu && !string.IsNullOrWhiteSpace(hkcu))
                return hkcu;
        }

        using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var machineKey = machine.OpenSubKey(subKey);
        return machineKey?.GetValue("InstallPath") as string;
    }
}
