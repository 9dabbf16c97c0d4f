namespace PridaRio.Engine;

/// <summary>A detected Rhinoceros 3D installation and the per-user paths derived from it.</summary>
internal sealed class RhinoInstallInfo
{
    public int Version { get; }
    public string InstallPath { get; }                 // e.g. C:\Program Files\Rhino 8

    /// <summary>Roaming AppData folder. Overridable so tests can point it at a sandbox.</summary>
    internal static Func<string> RoamingAppData { get; set; } = DefaultRoamingAppData;
    internal static string DefaultRoamingAppData() =>
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

    public RhinoInstallInfo(int version, string installPath)
    {
        Version = version;
        InstallPath = installPath;
    }

    /// <summary>
    /// These paths are recomputed on every read, so a changed RoamingAppData applies at once. For
    /// version 8 they are &lt;roaming&gt;\…\8.0\Plug-ins and &lt;roaming&gt;\…\packages\8.0.
    /// </summary>
    public string YakExePath => Path.Combine(InstallPath, "System", "Yak.exe");

    /// <summary>Per-user plug-ins folder.</summary>
    public string PlugInsFolder =>
        Path.Combine(RoamingAppData(), "McNeel", "Rhinoceros", $"{Version}.0", "Plug-ins");

    /// <summary>Per-user Yak package folder.</summary>
    public string PackagesFolder =>
        Path.Combine(RoamingAppData(), "McNeel", "Rhinoceros", "packages", $"{Version}.0");
    public override string ToString() => $"Rhino {Version} — {InstallPath}";
}
