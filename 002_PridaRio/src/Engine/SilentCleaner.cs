/*
 * Headless cleaning for the installer's --install mode, reported on the console. Run refuses to
 * start while Rhino is running or when HKCU is not the launching user's hive; otherwise it cleans
 * each requested and detected version through CleanRhino. RunMachine instead applies the migrated
 * plug-in fix on the Local Machine hive to every detected install of version 9 or later.
 * CleanRhino keeps a fixed order: migration fix (version 9+), scan, backup, Yak uninstall, then
 * folder and key deletion. Each later step is narrowed by what earlier ones could not do, and
 * IsUnder is the path-containment test used for that.
 */
using Microsoft.Win32;

namespace PridaRio.Engine;

/// <summary>Headless cleaning run for --install mode (used by the installer). Operates on HKCU only.</summary>
internal static class SilentCleaner
{
    public static SilentCleanOutcome Run(bool rhino8, bool rhino9)
    {
        Console.WriteLine("[PridaRio] Silent install mode started");

        // Checked first so that nothing is scanned, backed up or deleted while Rhino may hold the
        // plug-in files and keys.
        if (RhinoProcessChecker.RunningProcessName() is { } runningRhino)
        {
            Console.WriteLine($"[PridaRio] Rhino is currently running (process \"{runningRhino}\") — skipping clean to avoid conflicts");
            return SilentCleanOutcome.RhinoRunning;
        }

        if (!Elevation.HkcuIsLaunchingUser)
        {
            Console.WriteLine("[PridaRio] " + PluginHives.CannotWriteReason(PluginHive.CurrentUser) + " — skipping user clean");
            return SilentCleanOutcome.RightsMissing;
        }

        // Only 8 and 9 can be requested here. A requested version that is not detected is just
        // skipped and does not count as an issue. Example: rhino8 and rhino9 both true with only
        // Rhino 9 found → version 8 is skipped, and the outcome depends on Rhino 9 alone.
        var versions = new List<int>();
        if (rhino8) versions.Add(8);
        if (rhino9) versions.Add(9);

        var detected = RhinoDetector.Detect();
        var anyIssue = false;
        foreach (var v in versions)
        {
            var rhino = detected.Find(r => r.Version == v);
            if (rhino == null)
            {
                Console.WriteLine($"[PridaRio] Rhino {v} not detected — skipping");
                continue;
            }
            Console.WriteLine($"[PridaRio] Cleaning Rhino {v} at: {rhino.InstallPath}");
            if (!CleanRhino(rhino)) anyIssue = true;
        }

        Console.WriteLine("[PridaRio] Silent clean complete (" + (anyIssue ? "partial" : "ok") + ")");
        return anyIssue ? SilentCleanOutcome.Partial : SilentCleanOutcome.Ok;
    }

    /// <summary>Silent machine-wide fix (--install --machine): migrated plug-ins on the Local Machine hive only.</summary>
    public static bool RunMachine(bool cleanV9)
    {
        Console.WriteLine("[PridaRio] Silent machine-wide mode started");
        // With no Rhino 9 target, or no detected install of 9 or later, nothing is done and the
        // run still counts as successful.
        if (!cleanV9)
        {
            Console.WriteLine("[PridaRio] No Rhino 9 target — nothing to do");
            return true;
        }

        var installs = RhinoDetector.Detect().FindAll(r => r.Version >= 9);
        if (installs.Count == 0)
        {
            Console.WriteLine("[PridaRio] Rhino 9 not detected — skipping");
            return true;
        }

        var log = FileLog.Create("r9-machine", new ConsoleProgress(), FileLog.MachineFolder);
        var ok = true;
        foreach (var r in installs)
        {
            // ok accumulates with &=, so one failed or throwing install makes the result false
            // while the remaining installs are still processed.
            try { ok &= MigratedPluginFixer.Run(r, false, log, null, PluginHive.LocalMachine).Success; }
            catch (Exception ex) { log.Report($"[PridaRio] [{r.Version}] Machine fix error: {ex.Message}"); ok = false; }
        }
        Console.WriteLine($"[PridaRio] Machine fix log: {log.FilePath}");
        return ok;
    }

    /// <summary>
    /// Returns false when the migration fix, the scan, the backup or any Yak uninstall fails.
    /// Exceptions while deleting folders or keys are only printed and leave the result unchanged.
    /// </summary>
    private static bool CleanRhino(RhinoInstallInfo rhino)
    {
        IProgress<string> progress = new Progress<string>(msg => Console.WriteLine(msg));

        // R9: first rewrite the managed plug-ins migrated from R7/R8 while their physical files are still
        // present. Partial failure is reported and cleaning continues with the leftovers; migration keys
        // that could not be backed up are kept out of the generic pass below.
        var notBackedUp = new HashSet<string>(StringComparer.OrdinalIgnoreCase); // migration keys that could not even be backed up
        var issue = false;
        if (rhino.Version >= 9)
        {
            Console.WriteLine($"[PridaRio] [{rhino.Version}] Fixing plug-ins migrated from Rhino 7/8...");
            try
            {
                var fixLog = FileLog.Create("r9-profile", new ConsoleProgress());
                var fixResult = MigratedPluginFixer.Run(rhino, false, fixLog, null, PluginHive.CurrentUser);
                // A null BackupFolder means the detected migration keys were not backed up, so all
                // of them are withheld from the generic key deletion below.
                if (fixResult.BackupFolder == null)
                    fixResult.Detected.ForEach(e => notBackedUp.Add(e.RegPath));
                if (!fixResult.Success)
                    issue = true;
                Console.WriteLine($"[PridaRio] [{rhino.Version}] Migration fix log: {fixLog.FilePath}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[PridaRio] [{rhino.Version}] Migration fix error: {ex.Message}");
                // After an exception the fixer's outcome is unknown, so the migration keys are
                // detected again and all of them are withheld.
                MigratedPluginDetector.Detect(rhino, PluginHive.CurrentUser).ForEach(e => notBackedUp.Add(e.RegPath));
                issue = true;
            }
        }

        List<string> packages, pluginFolders, keys;
        try
        {
            // Each async call runs on the thread pool and is waited for synchronously, since this
            // method is not async.
            packages = Task.Run(() => YakUninstaller.GetSmartPackageIdsAsync(rhino)).GetAwaiter().GetResult();
            pluginFolders = FilesCleaner.FindSmartPluginFolders(rhino);
            pluginFolders.AddRange(FilesCleaner.FindSmartPackageFolders(rhino));
            keys = RegistryCleaner.FindSmartPluginKeys(rhino);
            // Matching ignores case through the set's comparer.
            keys.RemoveAll(notBackedUp.Contains);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[PridaRio] [{rhino.Version}] Scan error: {ex.Message} — nothing removed");
            return false;
        }
        // A backup is made only when something was found. With empty lists, the later steps just
        // print and delete nothing.
        if (packages.Count + pluginFolders.Count + keys.Count > 0)
        {
            IEnumerable<FileBackupRequest> files =
                packages.Select(id => new FileBackupRequest(Path.Combine(rhino.PackagesFolder, id), BackupFileReason.YakPackage))
                .Concat(pluginFolders.Select(f => new FileBackupRequest(f, BackupFileReason.PluginFolder)));
            var backupLog = FileLog.Create("profile-clean", new ConsoleProgress());
            // The backup covers the found keys plus every package and plug-in folder. If it fails,
            // nothing has been uninstalled or deleted yet, so the run stops with everything kept.
            if (RegistryBackup.Create(keys.Select(k => BackupKey.FromHkcuPath(k, "Norviren plug-in key")).ToList(), backupLog, null, files, true) == null)
            {
                Console.WriteLine($"[PridaRio] [{rhino.Version}] Backup failed — Yak packages, folders and keys kept. Log: {backupLog.FilePath}");
                return false;
            }
        }
        Console.WriteLine($"[PridaRio] [{rhino.Version}] Uninstalling Yak packages...");
        var failedPackageFolders = new List<string>();
        // attempted counts the packages whose uninstall call returned. Example: packages A, B, C
        // where B throws → attempted is 1, so the catch marks B and C as failed.
        int attempted = 0;
        try
        {
            foreach (var id in packages)
            {
                Console.WriteLine($"[PridaRio] [{rhino.Version}] Yak uninstall: {id}");
                var ok = Task.Run(() => YakUninstaller.UninstallAsync(id, rhino, progress)).GetAwaiter().GetResult();
                attempted++;
                if (!ok)
                {
                    issue = true;
                    failedPackageFolders.Add(Path.Combine(rhino.PackagesFolder, id));
                }
            }
            if (packages.Count == 0)
                Console.WriteLine($"[PridaRio] [{rhino.Version}] No Yak packages found");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[PridaRio] [{rhino.Version}] Yak error: {ex.Message}");
            issue = true;
            // The package that threw and those after it were not uninstalled, so they count as failed.
            failedPackageFolders.AddRange(packages.Skip(attempted).Select(id => Path.Combine(rhino.PackagesFolder, id)));
        }

        // A failed 'yak uninstall' leaves the package in place: removing its found registry key would kill
        // the only lever available for the leftover files, so those keys are kept as well.
        if (failedPackageFolders.Count > 0)
        {
            pluginFolders.RemoveAll(f => IsUnder(f, failedPackageFolders));
            // Keys are matched by their PlugIn FileName value, which is read while the keys still
            // exist. A key whose value cannot be read gives an empty path and stays in the delete
            // list.
            keys.RemoveAll(k => IsUnder(KeyFileName(k), failedPackageFolders));
        }

        Console.WriteLine($"[PridaRio] [{rhino.Version}] Removing plugin folders...");
        try
        {
            foreach (var file in pluginFolders)
            {
                Console.WriteLine($"[PridaRio] [{rhino.Version}] Delete folder: {file}");
                FilesCleaner.DeleteFolder(file, progress);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[PridaRio] [{rhino.Version}] Files error: {ex.Message}");
        }

        Console.WriteLine($"[PridaRio] [{rhino.Version}] Removing McNeel plugin registry keys...");
        try
        {
            // Keys are deleted last, after the packages and folders they describe. DeleteKey
            // itself refuses when HKCU may not be written.
            foreach (var key in keys)
            {
                Console.WriteLine($"[PridaRio] [{rhino.Version}] Delete reg key: HKCU\\{key}");
                RegistryCleaner.DeleteKey(key, progress);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[PridaRio] [{rhino.Version}] Registry error: {ex.Message}");
        }

        return !issue;
    }

    /// <summary>The <c>PlugIn\FileName</c> value of an HKCU plug-in key, or empty when it cannot be read.</summary>
    private static string KeyFileName(string hkcuKeyPath)
    {
        try
        {
            // Empty is returned for a missing PlugIn subkey, a missing or non-string FileName, or
            // any exception.
            using var plugIn = Registry.CurrentUser.OpenSubKey(hkcuKeyPath + "\\PlugIn");
            return plugIn?.GetValue("FileName") as string ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>True when <paramref name="path"/> is one of <paramref name="roots"/> or lies below one of them.</summary>
    internal static bool IsUnder(string path, List<string> roots)
    {
        if (string.IsNullOrEmpty(path))
            return false;

        string fullPath;
        // Paths are made full and have the trailing separator trimmed, so C:\a\ and C:\a compare
        // equal. A path that cannot be resolved is never under anything.
        try { fullPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar); }
        catch { return false; }

        foreach (var root in roots)
        {
            string fullRoot;
            // A root that cannot be resolved is skipped rather than failing the whole test.
            try { fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar); }
            catch { continue; }

            if (fullPath.Equals(fullRoot, StringComparison.OrdinalIgnoreCase))
                return true;
            // The separator after the root keeps siblings apart: C:\ab is not under C:\a, but
            // C:\a\b is. The comparison ignores case.
            if (fullPath.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }
}
