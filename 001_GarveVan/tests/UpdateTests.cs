/*
 * Tests the update pipeline from manifest to installation. Covers manifest parsing, stable/beta
 * resolution, version comparison, and splitting packages into shown and silent updates against
 * installed packages and licensed features. Also covers the self-update guard, manifest download,
 * Yak installs in a temporary Rhino folder, Rhino restart and the update dialog. The Stable
 * manifest feeds both the parser test and the fetch test, which serves it from a loopback
 * FileServer.
 */
using GarveVan.Hasp;
using GarveVan.UI;
using GarveVan.Updates;
using static GarveVan.Tests.TestSupport;

namespace GarveVan.Tests;

public class UpdateTests
{
    private const string Stable = """
        <features>
          <!-- installer first -->
          <feature id="0" name="GarveVan" version="99.0.0" />
          <feature id="1" name="MIBERIO_Tools" version="2.0.0" />
          <feature id="3" package="MIBERIO_Beta" version="1.0.0" />
          <feature id="7" name="Unlicensed" version="1.0.0" />
          <feature id="1" name="NoVersion" />
        </features>
        """;

    [Fact]
    public void ManifestToUpdates_SplitsVisibleSilentAndExpired()
    {
        // The entry without a version is dropped, leaving four. The Yak URL is the base URL plus
        // the lower-cased name, version, "rh9" for Rhino major 9 and "win". The package attribute
        // serves as the name where it is given.
        var entries = ManifestParser.Parse(Stable, "https://downloads.example/download/Rhino9/", 9);
        Assert.Equal(4, entries.Count);
        Assert.Equal("https://downloads.example/download/Rhino9/miberio_tools-2.0.0-rh9-win.yak", entries[1].YakUrl);

        // There is no beta manifest, so everything resolves from stable.
        var resolved = ManifestResolver.Resolve(entries, null, "stable");
        var installed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["miberio_tools"] = "1.5.0" };
        // Features 0 and 1 are active and 3 has expired. Feature 7 has no licence at all.
        var features = new Dictionary<int, HaspLicensedFeature>
        {
            [0] = new(0, false, "—"), [1] = new(1, false, "—"), [3] = new(3, true, "Scaduta 1 jan 2026"),
        };

        UpdateChecker.Compare(resolved, installed, features, out var visible, out var silent);

        // MIBERIO_Beta is not installed, so it is a new install with "—" as current version, and
        // it is expired because feature 3 is. Tools goes from 1.5.0 to 2.0.0. Unlicensed is left
        // out because feature 7 has no licence.
        Assert.Equal(new[] { ("MIBERIO_Beta", "—", true, true), ("MIBERIO_Tools", "1.5.0", false, false) },
            visible.OrderBy(u => u.PackageId).Select(u => (u.PackageId, u.CurrentVersion, u.IsNewInstall, u.IsExpired)));
        // The id 0 entry does not appear in the list the user sees; it is returned among the
        // silent updates.
        Assert.Equal("GarveVan", Assert.Single(silent).PackageId);
    }

    [Fact]
    public void Resolve_PrefersTheChannelOnlyWhereBothManifestsListThePackage()
    {
        List<FeatureEntry> stable = [new(1, "Both", "1.0", "s/both"), new(1, "StableOnly", "1.0", "s/so")];
        List<FeatureEntry> beta = [new(1, "both", "1.1-beta", "b/both"), new(3, "BetaOnly", "0.9", "b/bo")];

        // Names are matched ignoring case ("Both" and "both"), and the resolved package keeps the
        // spelling of the chosen entry. A package listed in only one manifest keeps that manifest
        // as source on either channel.
        var onBeta = ManifestResolver.Resolve(stable, beta, "beta").ToDictionary(r => r.PackageId, r => r.Source);
        var onStable = ManifestResolver.Resolve(stable, beta, "stable").ToDictionary(r => r.PackageId, r => r.Source);

        Assert.Equal("beta", onBeta["both"]);
        Assert.Equal("stable", onStable["Both"]);
        Assert.Equal("beta", onStable["BetaOnly"]);
        Assert.Equal("stable", onBeta["StableOnly"]);
    }

    [Theory]
    [InlineData("1.10", "1.9", true)]
    [InlineData("v1.2", "1.2.0", false)]
    [InlineData("2.0.0-beta", "1.9.9", true)]
    [InlineData("1.2.0+abc", "1.2.1", false)]
    public void VersionCompare_ComparesNumericParts(string available, string current, bool newer)
    {
        // Parts compare as numbers: 1.10 beats 1.9. "v1.2" equals 1.2.0, so it is not newer.
        // "-beta" is ignored, so 2.0.0 beats 1.9.9. "+abc" is ignored, so 1.2.0 is older than
        // 1.2.1.
        Assert.Equal(newer, VersionCompare.IsNewer(available, current));
    }

    [Fact]
    public void SelfUpdateGuard_SkipsAnInstallerNotNewerThanTheRunningPlugin()
    {
        // An installer equal to the running version is skipped. A null running version never
        // causes a skip.
        Assert.True(SelfUpdateGuard.ShouldSkip("1.0.0", "1.0.0"));
        Assert.False(SelfUpdateGuard.ShouldSkip("1.0.1", "1.0.0"));
        Assert.False(SelfUpdateGuard.ShouldSkip("0.1", null));
        // OwnVersion drops any "+" build suffix from the assembly's version.
        Assert.DoesNotContain("+", SelfUpdateGuard.OwnVersion(typeof(UpdateChecker).Assembly));
    }

    [Fact]
    public async Task ManifestFetcher_ReadsTheManifestAndWrapsFailures()
    {
        using var server = new FileServer(new() { ["features.xml"] = System.Text.Encoding.UTF8.GetBytes(Stable) });
        Assert.Equal(Stable, await ManifestFetcher.FetchAsync(server.BaseUrl + "features.xml", CancellationToken.None));
        // A 404 surfaces as ManifestFetchException.
        await Assert.ThrowsAsync<ManifestFetchException>(() => ManifestFetcher.FetchAsync(server.BaseUrl + "missing.xml", CancellationToken.None));
    }

    [Fact]
    public async Task DownloadInstallReinstallAndLocalYak_GoThroughYak()
    {
        using var rhino = new RhinoFolder();
        using var server = new FileServer(new() { ["tools.yak"] = YakPackage("MIBERIO_Tools", "2.0.0") });
        var temp = Path.Combine(rhino.Root, "temp");
        Directory.CreateDirectory(temp);
        var older = Path.Combine(temp, "older.yak");
        File.WriteAllBytes(older, YakPackage("MIBERIO_Tools", "1.5.0"));
        // Installing the older version first makes the download that follows an update.
        Assert.True(YakInstaller.InstallLocalYak(older));
        var update = new UpdateInfo("MIBERIO_Tools", "1.5.0", "2.0.0", server.BaseUrl + "tools.yak", "stable", false, false, "—");

        Assert.True(await YakInstaller.DownloadAndInstallAsync(update, temp, null));
        // The reader sees one package, now at 2.0.0.
        Assert.Equal("2.0.0", Assert.Single(InstalledPackageReader.GetInstalledPackages()).Value);
        Assert.Equal(new[] { "MIBERIO_Tools" }, YakInstaller.GetSmartPackageIds());

        // Reinstall: uninstall first, then the same download again.
        Assert.True(YakInstaller.UninstallViaYakExe("MIBERIO_Tools"));
        Assert.Empty(InstalledPackageReader.GetInstalledPackages());
        // The longer overload, with its extra arguments left null, installs the same way.
        Assert.True(await YakInstaller.DownloadAndInstallAsync(update, temp, null, null, null));
        Assert.Single(InstalledPackageReader.GetInstalledPackages());

        var local = Path.Combine(temp, "local.yak");
        File.WriteAllBytes(local, YakPackage("MIBERIO_Local", "1.0.0"));
        Assert.True(YakInstaller.InstallLocalYak(local));
        Assert.Equal("1.0.0", InstalledPackageReader.GetInstalledPackages()["MIBERIO_Local"]);

        var missing = update with { YakUrl = server.BaseUrl + "gone.yak", PackageId = "Gone" };
        Assert.False(await YakInstaller.DownloadAndInstallAsync(missing, temp, null));
        // A failed download leaves no file named from the package and version in the temp folder.
        Assert.False(File.Exists(Path.Combine(temp, "Gone-2.0.0.yak")));
        Assert.False(YakInstaller.InstallLocalYak(Path.Combine(temp, "not-there.yak")));

        // A yak that writes much to its error stream while it lists still hands over its list.
        var yak = Path.Combine(rhino.Root, "Rhino 9", "System", "Yak.exe");
        // The script writes 200,000 bytes to its error stream before printing its list.
        File.WriteAllText(yak, "#!/bin/sh\nyes warning | head -c 200000 >&2\necho 'MIBERIO_Tools (2.0.0)'\n");
        System.Diagnostics.Process.Start("chmod", $"+x \"{yak}\"")!.WaitForExit();
        // The read runs on a pool thread with a 30-second limit, so a hang fails the test instead
        // of blocking it.
        var listed = Task.Run(InstalledPackageReader.GetInstalledPackages);
        Assert.True(listed.Wait(30_000));
        Assert.Equal("2.0.0", listed.Result["MIBERIO_Tools"]);
    }

    [Fact]
    public void RestartRhino_ClosesRhinoOnceAndHandsOverToTheRelauncher()
    {
        var closings = 0;
        EventHandler count = (_, _) => closings++;
        Rhino.RhinoApp.Closing += count;
        // Exit ends the message loop of the calling thread, so it runs in a loop of its own, as Rhino's.
        var thread = new Thread(() =>
        {
            using var rhino = new Form();
            // RestartRhino is called twice; the count of Closing events shows Rhino is closed only
            // once.
            rhino.Shown += (_, _) => { RhinoRelauncher.RestartRhino(null); RhinoRelauncher.RestartRhino(null); };
            Application.Run(rhino);
        });
        thread.Start();
        Assert.True(thread.Join(20000));
        Rhino.RhinoApp.Closing -= count;

        Assert.Equal(1, closings);
        var log = File.ReadAllLines(GarveVan.Logging.Logger.LogFilePath);
        Assert.Single(log, l => l.EndsWith("RhinoRelauncher: riavvio armato, chiusura Rhino in corso."));
        // The relauncher is a Windows batch file: here it cannot start, and that is only logged.
        Assert.Contains(log, l => l.Contains("RhinoRelauncher: avvio relauncher fallito."));
    }

    [Fact]
    public void UpdateDialog_OffersOnlyInstallableRowsAndReportsTheChoice() => OnUiThread(() =>
    {
        List<UpdateInfo> updates =
        [
            new("MIBERIO_Tools", "1.5.0", "2.0.0", "u1", "stable", false, false, "—"),
            new("MIBERIO_Beta", "—", "1.0.0", "u2", "beta", true, true, "Scaduta 1 jan 2026"),
        ];
        using var dialog = new UpdateDialog(updates, "stable", stableActive: true, betaActive: true);
        dialog.Show();
        var grid = Get<DataGridView>(dialog, "dgvUpdates");

        // A new install shows "(new)" after the version, and the expiry column shows only the date
        // part of the expiry text.
        Assert.Equal("1.0.0  (new)", grid.Rows[1].Cells[2].Value);
        Assert.Equal("1 jan 2026", grid.Rows[1].Cells[3].Value);
        Get<RadioButton>(dialog, "rbBeta").Checked = true;
        Get<Button>(dialog, "btnUpdateAll").PerformClick();
        // Choosing beta and "update all" closes with OK, InstallAll set and the beta channel.
        Assert.Equal((DialogResult.OK, true, "beta"), (dialog.DialogResult, dialog.InstallAll, dialog.DialogChannel));

        using var expiredOnly = new UpdateDialog([updates[1]], "stable", true, false);
        // A dialog holding only the expired row enables neither install button.
        Assert.False(Get<Button>(expiredOnly, "btnUpdateAll").Enabled || Get<Button>(expiredOnly, "btnUpdate").Enabled);
    });

    [Fact]
    public void UpdateDialog_ReinstallModeKeepsTheChannelAndOffersALocalYak() => OnUiThread(() =>
    {
        using var dialog = new UpdateDialog([new("MIBERIO_Tools", "2.0.0", "2.0.0", "u1", "stable", false, false, "—")],
            "beta", true, true, reinstallMode: true);
        dialog.Show();

        // Reinstall mode uses its own title, shows the button for picking a local .yak and hides
        // the channel choice.
        Assert.Equal("Norviren.net plug-ins — reinstall", dialog.Text);
        Assert.True(Get<Button>(dialog, "btnBrowseYak").Visible);
        Assert.False(Get<GroupBox>(dialog, "grpChannel").Visible);
        Get<DataGridView>(dialog, "dgvUpdates").Rows[0].Selected = true;
        Get<Button>(dialog, "btnUpdate").PerformClick();
        // Only the selected package is installed, and the channel passed in stays, since the
        // channel box was hidden.
        Assert.Equal((false, "MIBERIO_Tools", "beta"), (dialog.InstallAll, dialog.SelectedPackageId, dialog.DialogChannel));
    });
}
