/*
 * Runs the program's command line in-process through RhinoSandbox.Run, which invokes Main and
 * captures everything printed, then checks the exit code and the output. In these tests, exit code
 * 0 means the run finished or only reported, and 2 means the invocation was refused. Tests that
 * touch installed state first build a RhinoSandbox, which seeds registry keys, packages and .rhp
 * files. The sandbox is disposed when the test ends, so the next test starts from an empty
 * profile.
 */
namespace PridaRio.Tests;

public class CommandLineTests
{
    /// <summary>
    /// The three GUIDs differ only in their last digit, so each registration in a test gets its own
    /// plug-in key.
    /// </summary>
    private const string Guid1 = "{11111111-0000-0000-0000-000000000001}";
    private const string Guid2 = "{11111111-0000-0000-0000-000000000002}";
    private const string Guid3 = "{11111111-0000-0000-0000-000000000003}";

    [Fact]
    public void Help_PrintsUsageAndExitsZero()
    {
        var (code, output) = RhinoSandbox.Run("--help");
        Assert.Equal(0, code);
        Assert.Contains("--fix-r9-profile [--dry-run] [--machine]", output);
    }

    [Fact]
    public void UnknownOption_IsRefusedWithExitTwo()
    {
        // A near-miss of --dry-run is rejected rather than guessed at: the test expects exit 2 and
        // the unknown option echoed back in the output.
        var (code, output) = RhinoSandbox.Run("--dryrun");
        Assert.Equal(2, code);
        Assert.Contains("Unknown option: --dryrun", output);
    }

    [Fact]
    public void FixR9Profile_DryRunReportsThenFixRemovesOnlyMigratedKeys()
    {
        using var box = new RhinoSandbox(8, 9);
        // This registration points into a version-8 package folder and is one of the two the fix
        // is expected to report and remove.
        var r8File = box.Package(8, "MIBERIO_Tools", "Norviren", "MIBERIO_Tools.rhp");
        var migrated = box.Plugin(9, Guid1, "MIBERIO_Tools", "Norviren", r8File);
        // The .rhp is a copy of this program's own assembly, which RhpFrameworkInspector reports
        // as NetFramework in RuleTests, so the file holds a real assembly rather than the
        // three-character text WriteRhp writes by default.
        var legacy = box.Plugin(9, Guid2, "Legacy", "Acme", box.WriteRhp(Path.Combine(box.Root, "Legacy.rhp"), typeof(PridaRio.Program).Assembly.Location));
        var own = box.Plugin(9, Guid3, "Own", "Acme", box.WriteRhp(Path.Combine(box.Root, "Rhino 9", "Plug-ins", "Own.rhp")));

        // The dry run must count both flagged registrations and leave both keys in place; the real
        // run then removes exactly those two and keeps own.
        var (dryCode, dryOutput) = RhinoSandbox.Run("--fix-r9-profile", "--dry-run");
        Assert.Equal(0, dryCode);
        Assert.Contains("2 migrated/incompatible registration(s)", dryOutput);
        Assert.True(RhinoSandbox.KeyExists(migrated) && RhinoSandbox.KeyExists(legacy));

        var (code, output) = RhinoSandbox.Run("--fix-r9-profile");
        Assert.Equal(0, code);
        Assert.Contains("Removed 2 of 2.", output);
        Assert.False(RhinoSandbox.KeyExists(migrated));
        Assert.False(RhinoSandbox.KeyExists(legacy));
        Assert.True(RhinoSandbox.KeyExists(own));
    }

    [Fact]
    public void FixR9Profile_WithoutRhino9_ExitsTwo()
    {
        using var box = new RhinoSandbox(8);
        // With only version 8 registered there is nothing to fix, so the command is refused with
        // exit 2.
        Assert.Equal(2, RhinoSandbox.Run("--fix-r9-profile").Code);
    }

    [Fact]
    public void RestoreR9Profile_IsDisabledAndNeedsAValue()
    {
        // The option alone, or followed by another option instead of a value, is refused; with a
        // value it exits 0 but only prints that restore is disabled.
        Assert.Equal(2, RhinoSandbox.Run("--restore-r9-profile").Code);
        Assert.Equal(2, RhinoSandbox.Run("--restore-r9-profile", "--dry-run").Code);
        var (code, output) = RhinoSandbox.Run("--restore-r9-profile", "latest");
        Assert.Equal(0, code);
        Assert.Contains("Ripristino disattivato", output);
    }

    [Fact]
    public void Install_CleansTheChosenVersionThroughYak()
    {
        // Version-8 content expected to go: the package, its key, and a plug-in folder named with
        // a bare GUID in parentheses. Content expected to stay: another package with its key, and
        // the same package id under version 9.
        using var box = new RhinoSandbox(8, 9);
        var rhp = box.Package(8, "MIBERIO_Tools", "Norviren", "MIBERIO_Tools.rhp");
        var key = box.Plugin(8, Guid1, "MIBERIO_Tools", "Norviren", rhp);
        var other = box.Plugin(8, Guid2, "Acme", "Acme", box.Package(8, "AcmePack", "Acme", "Acme.rhp"));
        var folder = Path.GetDirectoryName(box.WriteRhp(Path.Combine(box.Rhino(8).PlugInsFolder, $"MIBERIO_Render ({Guid3.Trim('{', '}')})", "MIBERIO_Render.rhp")))!;
        var r9 = box.Package(9, "MIBERIO_Tools", "Norviren", "MIBERIO_Tools.rhp");

        // --v8 limits the clean to version 8, which is why the version-9 .rhp is still on disk
        // afterwards.
        var (code, output) = RhinoSandbox.Run("--install", "--v8");

        Assert.Equal(0, code);
        Assert.Contains("Silent clean complete (ok)", output);
        Assert.False(Directory.Exists(Path.Combine(box.Rhino(8).PackagesFolder, "MIBERIO_Tools")));
        Assert.False(Directory.Exists(folder));
        Assert.False(RhinoSandbox.KeyExists(key));
        Assert.True(RhinoSandbox.KeyExists(other));
        Assert.True(File.Exists(r9));
    }

    [Fact]
    public void Install_RefusesV7AndRunsMachineModeAsAdministrator()
    {
        // --v7 is refused outright with exit 2, before any machine or version checks.
        Assert.Equal(2, RhinoSandbox.Run("--install", "--v7").Code);
        // Root under Mono counts as administrator; with no Rhino 9 the machine run has nothing to do.
        var (code, output) = RhinoSandbox.Run("--install", "--machine", "--v9");
        Assert.Equal(0, code);
        Assert.Contains("Rhino 9 not detected", output);
    }
}
