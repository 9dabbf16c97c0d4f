using Microsoft.Win32;

namespace PridaRio.Engine;

/// <summary>
/// What differs between the two registry hives a plug-in can be registered under: names, the
/// plug-in root, how to open it and whether this process may write it.
/// </summary>
internal static class PluginHives
{
    public static string ShortName(PluginHive hive) => hive == PluginHive.LocalMachine ? "HKLM" : "HKCU";

    /// <summary>The root as a .reg file header names it.</summary>
    public static string RootName(PluginHive hive) =>
        hive == PluginHive.LocalMachine ? "HKEY_LOCAL_MACHINE" : "HKEY_CURRENT_USER";

    /// <summary>The same relative path in both hives, e.g. Software\McNeel\Rhinoceros\9.0\Plug-Ins.</summary>
    public static string PlugInsKeyPath(PluginHive hive, int version) => MigratedPluginDetector.PlugInsKeyPath(version);

    /// <summary>
    /// The 64-bit view, as RhinoDetector reads HKLM, so a 32-bit process sees the same keys.
    /// </summary>
    public static RegistryKey OpenBase(PluginHive hive) => RegistryKey.OpenBaseKey(
        hive == PluginHive.LocalMachine ? RegistryHive.LocalMachine : RegistryHive.CurrentUser, RegistryView.Registry64);

    /// <summary>reg.exe switch for the same view as <see cref="OpenBase"/>.</summary>
    public static string[] ViewArgs(PluginHive hive) => hive == PluginHive.LocalMachine ? ["/reg:64"] : [];

    /// <summary>
    /// HKLM needs administrator rights; HKCU must be the launching user's own hive.
    /// </summary>
    public static bool CanWrite(PluginHive hive) =>
        hive == PluginHive.LocalMachine ? Elevation.IsElevated : Elevation.HkcuIsLaunchingUser;

    /// <summary>Why <see cref="CanWrite"/> is false, in the words UI/Messages.cs maps.</summary>
    public static string CannotWriteReason(PluginHive hive) => hive == PluginHive.LocalMachine
        ? "administrator rights required"
        : "elevated with another account's credentials — HKCU is not the launching user's profile";

    public static bool KeyExists(PluginHive hive, string regPath)
    {
        try
        {
            using var root = OpenBase(hive);
            using var key = root.OpenSubKey(regPath);
            return key != null;
        }
        catch
        {
            return false;
        }
    }
}
