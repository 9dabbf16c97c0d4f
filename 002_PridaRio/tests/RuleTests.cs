/*
 * Unit checks for the rules that decide what the cleaner may touch: plug-in key shape, hive
 * refusal messages, protected folders, log pruning and plug-in classification. They also cover Yak
 * list parsing and uninstall failures, assembly framework detection, and detecting and removing
 * migrated registrations. Where a target is refused, most tests read the registry or disk
 * afterwards to confirm it is still there, rather than trusting the return value alone.
 */
using PridaRio.UI;

namespace PridaRio.Tests;

public class RuleTests
{
    private const string Guid1 = "{33333333-0000-0000-0000-000000000001}";
    private const string Guid2 = "{33333333-0000-0000-0000-000000000002}";

    /// <summary>
    /// A match needs the path to be exactly ...\{version}.0\Plug-Ins\{guid}, compared
    /// case-insensitively. The parent key, a deeper subkey, a non-GUID name, a path whose version
    /// differs from the argument, and version 6 are all rejected.
    /// </summary>
    [Theory]
    [InlineData(@"Software\McNeel\Rhinoceros\8.0\Plug-Ins\" + Guid1, Guid1, 8, true)]
    [InlineData(@"SOFTWARE\MCNEEL\RHINOCEROS\8.0\PLUG-INS\" + Guid1, Guid1, 8, true)]
    [InlineData(@"Software\McNeel\Rhinoceros\6.0\Plug-Ins\" + Guid1, Guid1, 6, false)]
    [InlineData(@"Software\McNeel\Rhinoceros\8.0\Plug-Ins", Guid1, 8, false)]
    [InlineData(@"Software\McNeel\Rhinoceros\8.0\Plug-Ins\" + Guid1 + @"\PlugIn", Guid1, 8, false)]
    [InlineData(@"Software\McNeel\Rhinoceros\8.0\Plug-Ins\NotAGuid", "NotAGuid", 8, false)]
    [InlineData(@"Software\McNeel\Rhinoceros\9.0\Plug-Ins\" + Guid1, Guid1, 8, false)]
    public void IsPlugInKey_AcceptsOnlyTheExactPluginKeyShape(string path, string guid, int version, bool expected)
    {
        Assert.Equal(expected, PluginKeyCleaner.IsPlugInKey(path, guid, version));
    }

    [Fact]
    public void PluginKeyDelete_RefusesAnythingButAPluginKey()
    {
        using var box = new RhinoSandbox(8);
        box.Plugin(8, Guid1, "A", "Acme", "/x/a.rhp");
        // The entry names the Plug-Ins parent rather than a GUID key, so Delete must return false
        // and the child key must still exist.
        var parent = new BackupKey { Guid = Guid1, Version = 8, RegPath = @"Software\McNeel\Rhinoceros\8.0\Plug-Ins" };

        Assert.False(PluginKeyCleaner.Delete(parent, null));
        Assert.True(RhinoSandbox.KeyExists(box.Key(8, Guid1)));
    }

    [Fact]
    public void Messages_MapBothHiveRefusals()
    {
        // Messages.Reason maps the English reasons from PluginHives.CannotWriteReason to Italian
        // text, one for each hive.
        Assert.Equal("richiede diritti di amministratore", Messages.Reason(PluginHives.CannotWriteReason(PluginHive.LocalMachine)));
        Assert.StartsWith("elevato con un altro account", Messages.Reason(PluginHives.CannotWriteReason(PluginHive.CurrentUser)));
    }

    [Fact]
    public void FilesCleaner_NeverHandsOverASystemFolder()
    {
        var appData = RhinoSandbox.AppData;
        // GetRefusal returns null for an allowed folder and a reason otherwise. AppData and its
        // parent count as system folders, while a plug-in folder below them is allowed.
        Assert.Equal("drive root", FilesCleaner.GetRefusal("/"));
        Assert.Equal("system folder", FilesCleaner.GetRefusal(appData));
        Assert.Equal("system folder", FilesCleaner.GetRefusal(Path.GetDirectoryName(appData)!));
        Assert.Null(FilesCleaner.GetRefusal(Path.Combine(appData, "McNeel", "Rhinoceros", "8.0", "Plug-ins", "MIBERIO_X")));

        // The folder is created first, so a false result from DeleteFolder comes from the refusal
        // and not from a missing folder.
        Directory.CreateDirectory(appData);
        Assert.False(FilesCleaner.DeleteFolder(appData, null));
        Assert.True(Directory.Exists(appData));
    }

    [Fact]
    public void PruneLogs_KeepsTheNewestTwentyAndTheNewestOfEachKind()
    {
        var folder = Path.Combine(Path.GetTempPath(), "logs-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            // All files are about 400 days old. The 25 clean logs are one minute apart, and the
            // single diagnose log is a day older than all of them.
            var old = DateTime.Now.AddDays(-400);
            for (var i = 0; i < 25; i++)
                File.WriteAllText(Path.Combine(folder, $"clean-{old.AddMinutes(i):yyyyMMdd-HHmmss}.log"), "x");
            File.WriteAllText(Path.Combine(folder, $"diagnose-{old.AddDays(-1):yyyyMMdd-HHmmss}.log"), "x");

            BackupRetention.PruneLogs(folder);

            var left = Directory.GetFiles(folder).Select(Path.GetFileName).ToList();
            // 21 files remain: the 20 newest clean logs (minutes 5 to 24), plus the diagnose log
            // kept as the newest of its kind. The clean log at minute 0 is one of the five
            // dropped.
            Assert.Equal(21, left.Count);
            Assert.Contains(left, f => f!.StartsWith("diagnose-"));
            Assert.DoesNotContain($"clean-{old:yyyyMMdd-HHmmss}.log", left);
        }
        finally { Directory.Delete(folder, recursive: true); }
    }

    [Fact]
    public void Classifier_UsesLearnedPluginsOnlyWhenNoOrganizationIsDeclared()
    {
        using var box = new RhinoSandbox(8);
        box.Plugin(8, Guid1, "MIBERIO_Tools", "Norviren", "/x/MIBERIO_Tools.rhp");
        // FromRegistry builds the classifier from the sandbox keys written just above.
        var classifier = SmartPluginClassifier.FromRegistry();

        // Guid1 is recognised by its GUID alone with an empty name and organization. Guid2 named
        // Tools is recognised while no organization is given, but not once Acme is declared.
        Assert.True(classifier.IsSmart(Guid1, "", "", "/y/other.rhp", 8));
        Assert.True(classifier.IsSmart(Guid2, "Tools", "", "/y/other.rhp", 8));
        Assert.False(classifier.IsSmart(Guid2, "Tools", "Acme", "/y/other.rhp", 8));
        // The two paths differ only in the package folder name: the first counts, and RD_Core does
        // not.
        Assert.True(SmartPluginClassifier.IsSmartRhpPath(@"C:\Users\u\AppData\Roaming\McNeel\Rhinoceros\packages\8.0\norviren-core\1.0\core.rhp"));
        Assert.False(SmartPluginClassifier.IsSmartRhpPath(@"C:\Users\u\AppData\Roaming\McNeel\Rhinoceros\packages\8.0\RD_Core\1.0\core.rhp"));
    }

    [Fact]
    public void Yak_ListParsingAndUninstallFailures()
    {
        // Lines shaped like name (version) yield the name. The header and the line without
        // parentheses are skipped, and both CRLF and LF line endings are accepted.
        Assert.Equal(new[] { "MIBERIO_Tools", "AcmePack" },
            YakUninstaller.ParsePackageList("Installed packages:\r\nMIBERIO_Tools (1.0.0)\r\nAcmePack (2.0)\nnot a package line\n"));

        using var box = new RhinoSandbox(8);
        var rhino = box.Rhino(8);
        var log = new List<string>();
        // SyncProgress appends on the reporting thread, unlike Progress<T>, which posts to a
        // captured context, so the log is complete as soon as each call returns.
        var progress = new SyncProgress(log);
        // An id the sandbox never installed returns false and logs exit code 1. An id containing a
        // space and an ampersand is rejected as invalid and logged with [SKIP].
        Assert.False(YakUninstaller.UninstallAsync("MIBERIO_Gone", rhino, progress).GetAwaiter().GetResult());
        Assert.Contains("[Yak] MIBERIO_Gone: FAILED (exit code 1)", log);
        Assert.False(YakUninstaller.UninstallAsync("x & del", rhino, progress).GetAwaiter().GetResult());
        Assert.Contains("[SKIP] Invalid package id: x & del", log);
    }

    [Fact]
    public void FrameworkInspector_ReadsTheTargetFramework()
    {
        // GetTempFileName creates an empty file, giving a path that exists but holds no assembly.
        var text = Path.GetTempFileName();
        try
        {
            // The program's own assembly reads as NetFramework; an empty file and a nonexistent
            // path both give Unknown.
            Assert.Equal(RhpFramework.NetFramework, RhpFrameworkInspector.Inspect(typeof(PridaRio.Program).Assembly.Location));
            Assert.Equal(RhpFramework.Unknown, RhpFrameworkInspector.Inspect(text));
            Assert.Equal(RhpFramework.Unknown, RhpFrameworkInspector.Inspect("/nowhere/x.rhp"));
        }
        finally { File.Delete(text); }
    }

    [Fact]
    public void Detector_TellsCopiedRegistrationsFromRhino9sOwn()
    {
        using var box = new RhinoSandbox(8, 9);
        // Three GUIDs are registered in both version 8 and version 9. Shared points to one
        // existing file in both, Moved points to a different path in each, and Own points to a
        // separate existing file in each. Only Shared and Moved are expected to be found.
        var shared = box.WriteRhp(Path.Combine(box.Root, "shared", "Shared.rhp"));
        box.Plugin(8, Guid1, "Shared", "Acme", shared);
        box.Plugin(9, Guid1, "Shared", "Acme", shared);
        box.Plugin(8, Guid2, "Moved", "Acme", "/old/Moved.rhp");
        box.Plugin(9, Guid2, "Moved", "Acme", "/gone/Moved.rhp");
        var own = "{33333333-0000-0000-0000-000000000003}";
        box.Plugin(8, own, "Own", "Acme", box.WriteRhp(Path.Combine(box.Root, "own8", "Own.rhp")));
        box.Plugin(9, own, "Own", "Acme", box.WriteRhp(Path.Combine(box.Root, "own9", "Own.rhp")));

        var found = MigratedPluginDetector.Detect(box.Rhino(9), PluginHive.CurrentUser)
            .ToDictionary(e => e.Name, e => (e.Reason, e.SourceVersion));

        // SourceVersion is 8 for both findings, and Reason tells the shared file apart from the
        // missing one. Own is not reported at all.
        Assert.Equal(2, found.Count);
        Assert.Equal((MigrationReason.GuidMatchesOlderVersion, 8), found["Shared"]);
        Assert.Equal((MigrationReason.GuidMatchesOlderVersionFileMissing, 8), found["Moved"]);
    }

    [Fact]
    public void MigratedCleaner_DeletesOnlyWhatIsStillAsDetected()
    {
        using var box = new RhinoSandbox(9);
        box.Plugin(9, Guid1, "A", "Acme", "/x/a.rhp");
        box.Plugin(9, Guid2, "B", "Acme", "/x/b.rhp");
        // Each entry mirrors a detector result. Only FileName and the version used for both
        // RegPath and TargetVersion vary between calls.
        MigratedPluginEntry Entry(string guid, string file, int version = 9) => new()
        {
            Guid = guid, Name = guid, FileName = file, RegPath = box.Key(version, guid),
            Hive = PluginHive.CurrentUser, SourceVersion = 8, TargetVersion = version,
        };

        // Guid1 still matches its recorded file and is deleted. Guid2's entry names a different
        // file from the one in the registry, so its key stays and the count is 1.
        var deleted = MigratedPluginCleaner.Delete([Entry(Guid1, "/x/a.rhp"), Entry(Guid2, "/x/changed.rhp")], null);

        Assert.Equal(1, deleted);
        Assert.False(RhinoSandbox.KeyExists(box.Key(9, Guid1)));
        Assert.True(RhinoSandbox.KeyExists(box.Key(9, Guid2)));
        // With RegPath, SourceVersion and TargetVersion all at version 8, IsSafeTarget refuses the
        // entry.
        Assert.False(MigratedPluginCleaner.IsSafeTarget(Entry(Guid1, "/x/a.rhp", version: 8)));
    }

    [Fact]
    public void PluginRemover_KeepsTheKeysOfAPackageYakFailedToUninstall()
    {
        using var box = new RhinoSandbox(8);
        var key = box.Plugin(8, Guid1, "MIBERIO_Tools", "Norviren", box.Package(8, "MIBERIO_Tools", "Norviren", "MIBERIO_Tools.rhp"));
        box.Plugin(8, Guid2, "Commands", "Robert McNeel & Associates", "/x/Commands.rhp");
        // The inventory lists the package-based plug-in under Packages and the Commands key among
        // StandalonePlugins.
        var inventory = PluginInventory.ScanAsync(box.Rhino(8)).GetAwaiter().GetResult();

        // The yakUninstall delegate replaces the real uninstaller and reports failure, so the
        // package's key is kept and the package is listed in Failed. The Commands row is refused
        // and recorded with its organization and hive.
        var result = PluginRemover.RemoveAsync(inventory.Rhino, inventory.StandalonePlugins, inventory.Packages, null,
            yakUninstall: (_, _, _) => Task.FromResult(false)).GetAwaiter().GetResult();

        Assert.False(result.Success);
        Assert.Equal(new[] { "yak uninstall MIBERIO_Tools" }, result.Failed);
        Assert.Equal(new[] { "Commands (McNeel, CurrentUser)" }, result.Refused);
        Assert.True(RhinoSandbox.KeyExists(key));
    }

    /// <summary>Collects progress lines on the reporting thread, in order.</summary>
    private sealed class SyncProgress(List<string> lines) : IProgress<string>
    {
        public void Report(string value) => lines.Add(value);
    }
}
