using Microsoft.Win32;

namespace PridaRio.Engine;

/// <summary>Scans and exports/deletes the McNeel <c>Plug-Ins</c> keys that refer to the Smart 3D plugin.</summary>
internal static class RegistryCleaner
{
    /// <summary>Full HKCU-relative paths of the <c>Plug-Ins</c> subkeys the classifier recognises as the Smart 3D plugin.</summary>
    public static List<string> FindSmartPluginKeys(RhinoInstallInfo rhino)
    {
        var result = new List<string>();
        // For version 8 this is Software\…\8.0\Plug-Ins. The returned paths are relative to HKCU,
        // so they can go straight to ExportKeyToRegFile and DeleteKey.
        var root = $@"Software\McNeel\Rhinoceros\{rhino.Version}.0\Plug-Ins";
        // The classifier is created once and reused for every subkey. It reads and closes the same
        // Plug-Ins keys, so it runs before plugInsKey is opened: on Mono, closing one handle of a
        // key invalidates the other handles open on it.
        var classifier = SmartPluginClassifier.FromRegistry();
        using var plugInsKey = Registry.CurrentUser.OpenSubKey(root);
        // A missing Plug-Ins key gives an empty list, not an error.
        if (plugInsKey == null)
            return result;

        foreach (var guidSub in plugInsKey.GetSubKeyNames())
        {
            using var guidKey = plugInsKey.OpenSubKey(guidSub);
            // A subkey can vanish or refuse reading between enumeration and opening; such a subkey
            // is skipped.
            if (guidKey == null)
                continue;

            if (classifier.IsSmart(guidKey, guidSub, rhino.Version))
                result.Add($@"{root}\{guidSub}");
        }
        return result;
    }

    /// <summary>Exports the HKCU key (and subtree) to <paramref name="folder"/>. Returns the file path, an empty string when the key is missing, or null on failure.</summary>
    public static string? ExportKeyToRegFile(string hkcuSubKey, string folder, IProgress<string>? progress, string? fileName = null)
    {
        try
        {
            using (var check = Registry.CurrentUser.OpenSubKey(hkcuSubKey))
                if (check == null)
                    return string.Empty; // nothing to back up (already empty) — let the caller proceed

            Directory.CreateDirectory(folder);
            // Backslashes become underscores and a timestamp accurate to the second is appended.
            // Two exports of one key in the same second get the same name, and "/y" makes the
            // second overwrite the first.
            var safeName = fileName ?? $"{hkcuSubKey.Replace('\\', '_')}-{DateTime.Now:yyyyMMdd-HHmmss}.reg";
            var filePath = Path.Combine(folder, safeName);

            // The export command needs the hive prefix. "/y" overwrites an existing file without
            // prompting.
            var (exit, stdout) = RegExe.Run("export", "HKCU\\" + hkcuSubKey, filePath, "/y");
            // A zero exit code is not enough on its own; the file must also exist.
            if (exit != 0 || !File.Exists(filePath))
            {
                progress?.Report($"[Reg] Export failed for HKCU\\{hkcuSubKey}: {stdout}");
                return null;
            }

            progress?.Report($"[Reg] Exported HKCU\\{hkcuSubKey} to {filePath}");
            return filePath;
        }
        catch (Exception ex)
        {
            progress?.Report($"[Reg] Export failed for HKCU\\{hkcuSubKey}: {ex.Message}");
            return null;
        }
    }

    /// <summary>Recursively deletes an HKCU key (path relative to HKCU, no leading backslash). Returns true on success / when missing.</summary>
    public static bool DeleteKey(string fullHkcuSubKeyPath, IProgress<string>? progress)
    {
        // Never remove a key when HKCU may not be written — we may not touch another Windows user's loaded registry file.
        if (!PluginHives.CanWrite(PluginHive.CurrentUser))
        {
            progress?.Report($"[Reg] REFUSED ({PluginHives.CannotWriteReason(PluginHive.CurrentUser)}): HKCU\\{fullHkcuSubKeyPath}");
            return false;
        }

        progress?.Report($"[Reg] Deleting HKCU\\{fullHkcuSubKeyPath}…");
        try
        {
            // throwOnMissingSubKey: false makes an already absent key count as deleted.
            Registry.CurrentUser.DeleteSubKeyTree(fullHkcuSubKeyPath, throwOnMissingSubKey: false);
            progress?.Report($"[Reg] Deleted: HKCU\\{fullHkcuSubKeyPath}");
            return true;
        }
        catch (UnauthorizedAccessException ex) { progress?.Report($"[Reg] Access denied: HKCU\\{fullHkcuSubKeyPath} — {ex.Message}"); }
        catch (Exception ex) { progress?.Report($"[Reg] Error: HKCU\\{fullHkcuSubKeyPath} — {ex.Message}"); }
        return false;
    }
}
