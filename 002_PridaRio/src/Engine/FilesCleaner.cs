namespace PridaRio.Engine;

/// <summary>Finds and deletes the Smart 3D plug-in folders on disk.</summary>
internal static class FilesCleaner
{
    /// <summary>Whether an .rhp file name (without extension) is a Smart 3D plug-in's.</summary>
    public static bool IsSmartPluginFile(string nameWithoutExtension) =>
        SmartPluginClassifier.IsSmartText(nameWithoutExtension);

    /// <summary>
    /// Folders of the per-user Plug-ins folder that hold a Smart 3D .rhp or carry a Smart 3D name.
    /// </summary>
    public static List<string> FindSmartPluginFolders(RhinoInstallInfo rhino)
    {
        var result = new List<string>();
        if (!Directory.Exists(rhino.PlugInsFolder))
            return result;

        foreach (var folder in Directory.GetDirectories(rhino.PlugInsFolder))
        {
            if (IsSmartPluginFile(Path.GetFileName(folder)) || HoldsSmartRhp(folder))
                result.Add(folder);
        }
        return result;
    }

    /// <summary>
    /// Smart 3D package folders that Yak no longer manages: no version subfolder holds a
    /// manifest.yml, so `yak list` does not show them and `yak uninstall` cannot remove them.
    /// </summary>
    public static List<string> FindSmartPackageFolders(RhinoInstallInfo rhino)
    {
        var result = new List<string>();
        if (!Directory.Exists(rhino.PackagesFolder))
            return result;

        foreach (var folder in Directory.GetDirectories(rhino.PackagesFolder))
        {
            if (!SmartPluginClassifier.IsSmartPackageName(Path.GetFileName(folder)))
                continue;
            if (!Directory.GetDirectories(folder).Any(v => File.Exists(Path.Combine(v, "manifest.yml"))))
                result.Add(folder);
        }
        return result;
    }

    /// <summary>Deletes a folder and its contents. A folder already gone counts as deleted.</summary>
    public static bool DeleteFolder(string path, IProgress<string>? progress)
    {
        var refusal = GetRefusal(path);
        if (refusal != null)
        {
            progress?.Report($"[Files] REFUSED ({refusal}): {path}");
            return false;
        }

        try
        {
            if (Directory.Exists(path))
                Directory.Delete(path, recursive: true);
            progress?.Report($"[Files] Deleted: {path}");
            return true;
        }
        catch (Exception ex)
        {
            progress?.Report($"[Files] Error: {path} — {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Why <paramref name="target"/> must never be deleted or handed over, or null when it may.
    /// A drive root, a system or profile folder, or any folder that contains one is refused.
    /// </summary>
    public static string? GetRefusal(string target)
    {
        string full;
        try { full = TrimEnd(Path.GetFullPath(target)); }
        catch (Exception ex) { return "invalid path (" + ex.Message + ")"; }

        if (full.Length == 0 || TrimEnd(Path.GetPathRoot(full) ?? string.Empty).Equals(full, StringComparison.OrdinalIgnoreCase))
            return "drive root";

        foreach (var folder in ProtectedFolders())
        {
            var system = TrimEnd(folder);
            if (system.Equals(full, StringComparison.OrdinalIgnoreCase)
                || system.StartsWith(full + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return "system folder";
        }
        return null;
    }

    private static IEnumerable<string> ProtectedFolders()
    {
        foreach (var special in new[]
                 {
                     Environment.SpecialFolder.Windows, Environment.SpecialFolder.System,
                     Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86,
                     Environment.SpecialFolder.CommonProgramFiles, Environment.SpecialFolder.UserProfile,
                     Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.LocalApplicationData,
                     Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolder.MyDocuments,
                 })
        {
            var path = Environment.GetFolderPath(special);
            if (!string.IsNullOrEmpty(path))
                yield return path;
        }
        yield return RhinoInstallInfo.RoamingAppData();
    }

    private static bool HoldsSmartRhp(string folder)
    {
        try
        {
            return Directory.EnumerateFiles(folder, "*.rhp", SearchOption.AllDirectories)
                .Any(f => IsSmartPluginFile(Path.GetFileNameWithoutExtension(f)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static string TrimEnd(string path) =>
        path.Length > 1 ? path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) : path;
}
