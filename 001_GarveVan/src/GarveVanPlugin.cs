using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.PlugIns;
using GarveVan.Hasp;
using GarveVan.Logging;
using GarveVan.Resources;
using GarveVan.Settings;
using GarveVan.UI;
using GarveVan.Updates;
using GarveVan.V2C;
using UpdateInfo = GarveVan.Updates.UpdateInfo;

namespace GarveVan;

public class GarveVanPlugin : PlugIn
{
    internal const int RhinoVersion = 9;
    private const int LICENSE_APPLY_TIMEOUT_SECONDS = 30;
    private const bool DEBUG_SHOW_XML_PREVIEW = false;

    public GarveVanPlugin()
    {
        Instance = this;
    }

    public static GarveVanPlugin Instance { get; private set; }

    protected override LoadReturnCode OnLoad(ref string errorMessage)
    {
        // AutoLoad: first Rhino Idle → async startup work (no main-thread Task.Run churn)
        RhinoApp.Idle += OnFirstIdle;
        return LoadReturnCode.Success;
    }

    /// <summary>
    /// Idle fires repeatedly, so the handler detaches itself first to make the startup flow run
    /// only once per session.
    /// </summary>
    static void OnFirstIdle(object sender, EventArgs e)
    {
        RhinoApp.Idle -= OnFirstIdle;
        // The startup flow runs on the thread pool so the Idle handler returns at once. Nothing
        // awaits this task, so every exception must be caught and logged here.
        _ = Task.Run(async () =>
        {
            try { await RunStartupFlowAsync(); }
            catch (Exception ex) { Logger.Error("OnLoad: errore nel flusso di avvio.", ex); }
        });
    }

    internal static bool IsRightRhino(string what)
    {
        if (RhinoApp.Version.Major == RhinoVersion)
        {
            return true;
        }

        RhinoApp.WriteLine($"{what}: this build is for Rhino {RhinoVersion}, not Rhino {RhinoApp.Version.Major}.");
        return false;
    }

    internal static void ShowNoKeyNotice()
    {
        RhinoApp.InvokeOnUiThread((Action)(() =>
            Rhino.UI.Dialogs.ShowMessage(
                Strings.NoKey_Message,
                Strings.NoKey_Title,
                Rhino.UI.ShowMessageButton.OK,
                Rhino.UI.ShowMessageIcon.Information)));
    }

    static void ShowUpdateInfo(bool interactive, string text)
    {
        if (!interactive)
        {
            return;
        }

        RhinoApp.InvokeOnUiThread((Action)(() =>
            System.Windows.Forms.MessageBox.Show(
                text,
                Strings.Plugin_Cap_Updates,
                System.Windows.Forms.MessageBoxButtons.OK,
                System.Windows.Forms.MessageBoxIcon.Information)));
    }

    /// <summary>
    /// Core startup flow: reads key → fetches manifest → checks updates → shows dialog or silent install.
    /// Called from OnLoad (Task.Run, silent) and from the Update command (Task.Run, interactive=true).
    /// </summary>
    /// <param name="interactive">When true, shows informational dialogs even when no update is available.</param>
    internal static async Task RunStartupFlowAsync(bool interactive = false)
    {
        // 1) Key-fid map (with expiration dates)
        List<HaspKey> keys = await SentinelHelper.GetKeysAsync().ConfigureAwait(false);
        // With no key, the notice is shown even on the silent startup run. Licence files are not
        // applied and no manifest is fetched.
        if (keys.Count == 0)
        {
            Logger.Info("OnLoad: nessuna chiave HASP rilevata.");
            ShowNoKeyNotice();
            return;
        }

        Logger.Info($"OnLoad: {keys.Count} chiave/i HASP rilevata/e.");

        // 2) Apply any V2C files manually placed in target\ or inbox\
        using var licenseCts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(LICENSE_APPLY_TIMEOUT_SECONDS));
        await TryApplyPendingLicensesAsync(keys, licenseCts.Token).ConfigureAwait(false);

        // 3) Union of Fids across all keys.
        // When the same Fid appears on multiple keys, keep the non-expired one;
        // if both are expired keep the latest (most recently activated).
        var licensedFeatures = new Dictionary<int, HaspLicensedFeature>();
        foreach (var key in keys)
        {
            var features = await HaspFeatureReader.GetFeaturesAsync(key.HaspId).ConfigureAwait(false);
            foreach (var fi in features)
            {
                // The first entry seen for a Fid is kept unless it is expired. An expired entry is
                // replaced by any later one with the same Fid, even an expired one, so among
                // expired entries the last key in the list wins.
                if (!licensedFeatures.TryGetValue(fi.Fid, out var existing) || existing.IsExpired)
                {
                    licensedFeatures[fi.Fid] = fi;
                }
            }
        }

        Logger.Info($"OnLoad: {licensedFeatures.Count} feature/i licenziate.");

        // 4) Stable/beta activity (check expiration)
        bool stableActive = licensedFeatures.TryGetValue(1, out var fStable) && !fStable.IsExpired;
        bool betaActive = licensedFeatures.TryGetValue(3, out var fBeta) && !fBeta.IsExpired;
        Logger.Info($"OnLoad: stableActive={stableActive}, betaActive={betaActive}");

        // 5) Channel: if nothing active, start on Stable — the dialog lets you switch to Beta when available.
        UserSettings settings = UserSettings.Load();
        // When both are active, the channel stays as loaded from settings, which is the user's
        // choice. A forced channel is not saved here.
        if (!stableActive && !betaActive)
        {
            Logger.Info("OnLoad: nessuna feature stable/beta attiva — canale stable predefinito.");
            settings.Channel = "stable";
        }
        else if (stableActive && !betaActive)
        {
            settings.Channel = "stable";
        }
        else if (!stableActive && betaActive)
        {
            settings.Channel = "beta";
        }

        string channel = settings.Channel;

        // 5) Fetch manifests + installed packages (thread-pool thread, before interactive dialog)
        int rhinoMajor = RhinoApp.Version.Major;
        // The manifest fetches have no timeout or cancellation of their own.
        var ct = System.Threading.CancellationToken.None;

        // Fetch STABLE manifest (always, needed even for Beta dialog)
        List<FeatureEntry> stableEntries = null;
        {
            try
            {
                string stableUrl = RhinoVersionHelper.GetManifestUrl("stable");
                string stableXml = await ManifestFetcher.FetchAsync(stableUrl, ct).ConfigureAwait(false);
                RhinoApp.InvokeOnUiThread((Action)(() => ShowXmlPreview(stableUrl, stableXml)));
                stableEntries = ManifestParser.Parse(stableXml, RhinoVersionHelper.GetManifestBaseUrl("stable"), rhinoMajor);
            }
            catch (ManifestFetchException ex)
            {
                Logger.Warning("OnLoad: manifest stable: " + ex.Message);
            }
        }

        // Fetch BETA manifest only on the beta channel
        List<FeatureEntry> betaEntries = null;
        if (channel == "beta")
        {
            try
            {
                string betaUrl = RhinoVersionHelper.GetManifestUrl("beta");
                string betaXml = await ManifestFetcher.FetchAsync(betaUrl, ct).ConfigureAwait(false);
                RhinoApp.InvokeOnUiThread((Action)(() => ShowXmlPreview(betaUrl, betaXml)));
                betaEntries = ManifestParser.Parse(betaXml, RhinoVersionHelper.GetManifestBaseUrl("beta"), rhinoMajor);
            }
            catch (ManifestFetchException ex)
            {
                Logger.Warning("OnLoad: manifest beta: " + ex.Message);
            }
        }

        // The flow goes on with one manifest missing and stops only when both are unavailable.
        if (stableEntries == null && betaEntries == null)
        {
            Logger.Warning("OnLoad: nessun manifest disponibile.");
            ShowUpdateInfo(interactive, Strings.UpdateDlg_Msg_ServerUnreachable);
            return;
        }

        var resolved = ManifestResolver.Resolve(stableEntries, betaEntries, channel);
        var installed = InstalledPackageReader.GetInstalledPackages();

        UpdateChecker.Compare(resolved, installed, licensedFeatures,
            out var visibleUpdates, out var silentUpdates);
        Logger.Info($"OnLoad: {visibleUpdates.Count} aggiornamento/i visibili, {silentUpdates.Count} silenziosi.");

        // 6) Nothing visible to update → stop (installers and data are already up to date)
        if (visibleUpdates.Count == 0)
        {
            // Silent updates install on their own only when nothing is visible. Otherwise they go
            // through the dialog and are installed only with "install all".
            if (silentUpdates.Count > 0)
            {
                _ = Task.Run(() => RunSilentInstallsAsync(silentUpdates));
                return;
            }

            Logger.Info("OnLoad: nessun aggiornamento.");

            // The reinstall view appears only on the on-demand command, never at startup.
            if (interactive)
            {
                var allChannelPackages = BuildReinstallItems(resolved, installed);
                RhinoApp.InvokeOnUiThread((Action)(() =>
                    ShowReinstallDialog(allChannelPackages, settings, stableActive, betaActive)));
            }

            return;
        }

        // 7) Updates available — dialog only with those
        RhinoApp.InvokeOnUiThread((Action)(() => ShowUpdateDialog(visibleUpdates, silentUpdates, settings, stableActive, betaActive)));
    }

    /// <summary>Shows the standard update dialog (also used as "All up to date" view).</summary>
    static void ShowUpdateDialog(
        List<UpdateInfo> visibleUpdates,
        List<UpdateInfo> silentUpdates,
        UserSettings settings,
        bool stableActive,
        bool betaActive)
    {
        using var dlg = new UpdateDialog(visibleUpdates, settings.Channel, stableActive, betaActive);
        if (dlg.ShowDialog() != DialogResult.OK)
        {
            return;
        }

        // The channel is saved only after OK and only when it changed.
        if (dlg.DialogChannel != settings.Channel)
        {
            settings.Channel = dlg.DialogChannel;
            settings.Save();
        }

        var toInstall = new List<UpdateInfo>();
        if (dlg.InstallAll)
        {
            // Expired features are shown but not reinstallable — filter them out
            foreach (var v in visibleUpdates)
            {
                if (!v.IsExpired)
                {
                    toInstall.Add(v);
                }
            }

            // Silent updates go along only with "install all"; a single selection installs just
            // that package.
            toInstall.AddRange(silentUpdates);
        }
        else if (!string.IsNullOrEmpty(dlg.SelectedPackageId))
        {
            // An expired package cannot be installed even when it is the selected row.
            var selected = visibleUpdates.Find(u => u.PackageId == dlg.SelectedPackageId && !u.IsExpired);
            if (selected != null)
            {
                toInstall.Add(selected);
            }
        }

        if (toInstall.Count == 0)
        {
            return;
        }

        // Returns right away; download, install and restart go on in the background.
        InstallPackagesAsync(toInstall, forceReinstall: false);
    }

    /// <summary>Shows the dialog in "All up to date" mode: all packages with Reinstall option.</summary>
    static void ShowReinstallDialog(
        List<UpdateInfo> items,
        UserSettings settings,
        bool stableActive,
        bool betaActive)
    {
        using var dlg = new UpdateDialog(items, settings.Channel, stableActive, betaActive,
            reinstallMode: true);
        if (dlg.ShowDialog() != DialogResult.OK)
        {
            return;
        }

        // Browse .yak: install local file and exit (channel change not relevant)
        if (dlg.BrowseRequested && !string.IsNullOrEmpty(dlg.BrowsedYakPath))
        {
            InstallLocalPackage(dlg.BrowsedYakPath);
            return;
        }

        var toInstall = new List<UpdateInfo>();
        if (dlg.InstallAll)
        {
            // No expiry filter is needed, since BuildReinstallItems marks every item as not
            // expired.
            toInstall.AddRange(items);
        }
        else if (!string.IsNullOrEmpty(dlg.SelectedPackageId))
        {
            var selected = items.Find(u => u.PackageId == dlg.SelectedPackageId);
            if (selected != null)
            {
                toInstall.Add(selected);
            }
        }

        if (toInstall.Count == 0)
        {
            return;
        }

        // forceReinstall makes each package uninstall before it is downloaded again.
        InstallPackagesAsync(toInstall, forceReinstall: true);
    }

    /// <summary>
    /// Builds the full package list for "All up to date" mode — one per
    /// SMART* package installed by our installer, regardless of channel.
    /// </summary>
    static List<UpdateInfo> BuildReinstallItems(
        List<PackageResolution> resolved,
        Dictionary<string, string> installed)
    {
        var items = new List<UpdateInfo>();
        // Iterate over our installed packages (sideload + yak), not the manifest:
        // this ensures cross-channel coverage (e.g. SMARTEXPLODE on channel stable).
        foreach (string ourPkg in YakInstaller.GetSmartPackageIds())
        {
            // Package ids are matched case-insensitively against the resolved list.
            var res = resolved.Find(r => string.Equals(r.PackageId, ourPkg, StringComparison.OrdinalIgnoreCase));
            if (res == null)
            {
                continue; // not available for this channel — skip
            }

            // A package absent from the installed map shows "—" as its installed version.
            if (!installed.TryGetValue(ourPkg, out var instVer))
            {
                instVer = "—";
            }

            // IsExpired false: these packages are all installable/reinstallable
            items.Add(new UpdateInfo(
                res.PackageId, instVer, res.Version, res.YakUrl, res.Source,
                IsNewInstall: false, IsExpired: false, ExpirationDisplay: "—"));
        }

        return items;
    }

    /// <summary>Downloads and installs packages, then restarts Rhino.</summary>
    static void InstallPackagesAsync(List<UpdateInfo> toInstall, bool forceReinstall)
    {
        // Created on the calling UI thread; it is closed and disposed back on the UI thread at the
        // end.
        var progress = new ProgressDialog();
        progress.Show();

        // Read before the background work starts; its path is used to reopen the document after
        // the restart.
        RhinoDoc doc = RhinoDoc.ActiveDoc;

        _ = Task.Run(async () =>
        {
            string tempFolder = Path.Combine(Path.GetTempPath(), "GarveVan");
            Directory.CreateDirectory(tempFolder);

            var succeeded = new List<string>();
            var failed = new List<string>();

            for (int i = 0; i < toInstall.Count; i++)
            {
                var upd = toInstall[i];
                // Each package gets an equal slice of the bar, using integer division. With 3
                // packages and i = 1, the slice is 33–66, and 50 % download maps to 33 + 50*33/100
                // = 49.
                int basePercent = i * 100 / toInstall.Count;
                int nextPercent = (i + 1) * 100 / toInstall.Count;
                string statusMsg = string.Format(Strings.Plugin_Progress_Updating, upd.PackageId);

                progress.UpdateProgress(statusMsg, basePercent, $"Downloading {upd.PackageId}...");

                // Uninstalling first makes the download install fresh even when the same version
                // is already present.
                if (forceReinstall)
                {
                    YakInstaller.UninstallViaYakExe(upd.PackageId);
                }

                var pctProgress = new Progress<int>(p =>
                {
                    int overall = basePercent + (p * (nextPercent - basePercent) / 100);
                    progress.UpdateProgress(
                        string.Format(Strings.Plugin_Progress_WithPercent, upd.PackageId, p),
                        overall);
                });

                var unzipDetailProgress = new Progress<string>(msg =>
                    progress.UpdateProgress(statusMsg, basePercent, msg));

                bool ok = await YakInstaller.DownloadAndInstallAsync(
                    upd, tempFolder, doc, pctProgress, unzipDetailProgress).ConfigureAwait(false);

                // A failure does not stop the loop; the remaining packages are still tried.
                if (ok)
                {
                    succeeded.Add($"✓  {upd.PackageId}  {upd.AvailableVersion}");
                    // Pause so the user can read the line before the next package
                    progress.UpdateProgress(statusMsg, nextPercent, $"{upd.PackageId} installed. Waiting before next package...");
                    // The pause happens only after a success.
                    await Task.Delay(1500).ConfigureAwait(false);
                }
                else
                {
                    failed.Add($"✗  {upd.PackageId}  {upd.AvailableVersion}");
                }
            }

            progress.UpdateProgress(Strings.Plugin_Progress_Done, 100,
                $"{succeeded.Count} installed, {failed.Count} failed.");

            // Message boxes and the restart run on the UI thread. Failures are listed first, and
            // the restart happens only if at least one package succeeded.
            RhinoApp.InvokeOnUiThread((Action)(() =>
            {
                progress.Close();
                progress.Dispose();

                if (failed.Count > 0)
                {
                    var errSb = new System.Text.StringBuilder();
                    errSb.AppendLine(Strings.Plugin_Summary_Error_Header);
                    foreach (var f in failed)
                    {
                        errSb.AppendLine(f);
                    }

                    System.Windows.Forms.MessageBox.Show(
                        errSb.ToString(),
                        Strings.Plugin_Cap_Error,
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Error);
                }

                if (succeeded.Count > 0)
                {
                    System.Windows.Forms.MessageBox.Show(
                        Strings.Plugin_Summary_Restart,
                        Strings.Plugin_Cap_Updates,
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Information);
                    // An unsaved or missing document passes null, so no file is reopened.
                    RhinoRelauncher.RestartRhino(
                        string.IsNullOrWhiteSpace(doc?.Path) ? null : doc.Path);
                }
            }));
        });
    }

    /// <summary>Installs a local .yak file directly via yak.exe (dev/testing).</summary>
    static void InstallLocalPackage(string yakPath)
    {
        var progress = new ProgressDialog();
        progress.Show();

        RhinoDoc doc = RhinoDoc.ActiveDoc;

        _ = Task.Run(async () =>
        {
            string name = Path.GetFileName(yakPath);

            // Status label — just the file name
            progress.UpdateProgress(string.Format(Strings.Plugin_Progress_Updating, name), 20);

            bool ok = YakInstaller.InstallLocalYak(yakPath);

            progress.UpdateProgress(Strings.Plugin_Progress_Done, 100, ok ? "installed" : "failed");

            // A short pause lets the final status show before the dialog closes.
            await Task.Delay(300).ConfigureAwait(false);

            RhinoApp.InvokeOnUiThread((Action)(() =>
            {
                progress.Close();
                progress.Dispose();
                if (!ok)
                {
                    System.Windows.Forms.MessageBox.Show(
                        Strings.Plugin_Summary_Error_Header + "\n" + name,
                        Strings.Plugin_Cap_Error,
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Error);
                    return;
                }

                System.Windows.Forms.MessageBox.Show(
                    Strings.Plugin_Summary_Restart,
                    Strings.Plugin_Cap_Updates,
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Information);
                RhinoRelauncher.RestartRhino(
                    string.IsNullOrWhiteSpace(doc?.Path) ? null : doc.Path);
            }));
        });
    }

    /// <summary>
    /// Silent install of packages with no interactive dialog; results are only logged.
    /// </summary>
    static async Task RunSilentInstallsAsync(List<UpdateInfo> updates)
    {
        string tempFolder = Path.Combine(Path.GetTempPath(), "GarveVan");
        Directory.CreateDirectory(tempFolder);

        foreach (var upd in updates)
        {
            bool ok = await YakInstaller.DownloadAndInstallAsync(upd, tempFolder, RhinoDoc.ActiveDoc)
                .ConfigureAwait(false);

            Logger.Info(ok
                ? $"Silent install OK: {upd.PackageId} {upd.AvailableVersion}"
                : $"Silent install FAIL: {upd.PackageId}");
        }
    }

    static void ShowXmlPreview(string url, string xml)
    {
        if (!DEBUG_SHOW_XML_PREVIEW)
        {
            return;
        }

        using var dlg = new XmlPreviewDialog(url, xml);
        dlg.ShowDialog();
    }

    /// <summary>
    /// Called at each Rhino startup, runs on a thread-pool thread (not UI):
    /// applies any V2C files in target\ / inbox\ before the licensed features are read.
    /// Failures are logged, never shown to the user.
    /// </summary>
    internal static async Task TryApplyPendingLicensesAsync(List<HaspKey> keys, System.Threading.CancellationToken ct = default)
    {
        string bgLogPath = GetBackgroundLogPath();

        // Each call opens, appends and closes the file, so every line is on disk even if Rhino
        // exits. FileShare.Read lets the log be read while a write is in progress.
        void WriteLog(string level, string msg)
        {
            try
            {
                using var fs = new FileStream(bgLogPath, FileMode.Append, FileAccess.Write, FileShare.Read);
                using var sw = new StreamWriter(fs);
                sw.WriteLine($"[{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ}] [{level}] {msg}");
            }
            catch
            {
                // log failures shouldn't surface to the user either
            }
        }

        WriteLog("INFO", "V2C auto-apply: avvio background task.");

        // Apply local V2C (placed manually in target/ or copied by installer to inbox/)
        if (keys.Count == 0)
        {
            WriteLog("INFO", "Nessuna chiave HASP rilevata.");
            return;
        }

        // The same local log callback is passed on, so the updater's messages go to this file.
        var localSummary = await LicenseAutoUpdater.RunAsync(keys, ct, WriteLog).ConfigureAwait(false);
        ReportLicenseResult(localSummary);

        WriteLog("INFO", "V2C auto-apply: background task completato.");
    }

    /// <summary>
    /// Reports the outcome of an auto-apply attempt in the Rhino command history only.
    /// Fully silent when nothing happened:
    /// no valid V2C, license already current - we stay out of Rhino completely.
    /// </summary>
    static void ReportLicenseResult(LicenseUpdateSummary summary)
    {
        var lines = new List<string>();

        // An unreachable licence manager is reported once, before the per-key lines.
        if (summary.HaspLmUnreachable)
        {
            lines.Add(string.Format(Strings.SettingsDlg_Msg_HaspUnreachable, summary.UnreachableMessage));
        }

        foreach (var key in summary.Keys)
        {
            // "Updated" outranks "already current"; a key gets at most one of the two lines, plus
            // one line per error.
            if (key.Applied > 0)
            {
                lines.Add(string.Format(Strings.License_KeyUpdated, key.HaspId));
            }
            else if (key.Already > 0)
            {
                lines.Add(string.Format(Strings.License_KeyAlready, key.HaspId));
            }

            foreach (var err in key.Errors)
            {
                lines.Add(string.Format(Strings.License_KeyError, key.HaspId, err));
            }

            // A server error is shown only when nothing was applied or already current for that
            // key.
            if (key.ServerError != null && key.Applied == 0 && key.Already == 0)
            {
                lines.Add(string.Format(Strings.License_KeyServerError, key.HaspId));
            }
        }

        // Stays silent if nothing relevant to say
        if (lines.Count == 0)
        {
            return;
        }

        // The lines are collected off the UI thread and written to the command history on it.
        RhinoApp.InvokeOnUiThread((Action)(() =>
        {
            foreach (string line in lines)
            {
                RhinoApp.WriteLine($"Norviren.net — {line}");
            }
        }));
    }

    /// <summary>
    /// Path to the background V2C auto-apply log.
    /// </summary>
    static string GetBackgroundLogPath()
    {
        string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        int rhinoMajor;
        try
        {
            rhinoMajor = RhinoApp.Version.Major;
        }
        catch
        {
            rhinoMajor = 8;
        }

        // The log goes under the per-version Rhino plug-ins folder in roaming AppData, created on
        // first use.
        string dir = Path.Combine(appData, "McNeel", "Rhinoceros", $"{rhinoMajor}.0", "Plug-ins", "GarveVan");
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, "v2c-background.log");
    }
}
