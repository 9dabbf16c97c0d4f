/*
 * Opens the licence settings dialog on demand. It checks the Rhino major version, then blocks on a
 * thread-pool task to read the HASP keys. With no key it shows the no-key notice and stops.
 * Otherwise it loads the user settings, derives stable and beta activity from the active feature
 * ids, and passes both to the dialog.
 */
using System;
using Rhino;
using Rhino.Commands;
using GarveVan.Hasp;
using GarveVan.Logging;
using GarveVan.Resources;
using GarveVan.Settings;
using GarveVan.UI;
using GarveVan.V2C;

namespace GarveVan;

[CommandStyle(Style.NotUndoable)]
public class MIBERIOUpdatesSettingsCommand : Command
{
    public MIBERIOUpdatesSettingsCommand()
    {
        Instance = this;
    }

    public static MIBERIOUpdatesSettingsCommand Instance { get; private set; }

    public override string EnglishName => "MIBERIO_LicenceSettings";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        if (!GarveVanPlugin.IsRightRhino(EnglishName))
        {
            return Result.Failure;
        }

        try
        {
            RhinoApp.WriteLine($"{EnglishName}: lettura chiavi HASP…");

            // Preliminary check: if no key, show the "no key" dialog and exit
            var preKeys = System.Threading.Tasks.Task.Run(async () => await SentinelHelper.GetKeysAsync()).GetAwaiter().GetResult();
            // No key still returns Success, because the notice itself is the command's outcome.
            if (preKeys.Count == 0)
            {
                Logger.Info("MIBERIOUpdatesSettings: nessuna chiave HASP rilevata.");
                GarveVanPlugin.ShowNoKeyNotice();
                return Result.Success;
            }

            UserSettings settings = UserSettings.Load();

            var activeFids = HaspReader.GetActiveFeatures();
            // Fid 1 means stable and Fid 3 means beta, the same ids the startup flow checks.
            bool stableActive = System.Linq.Enumerable.Contains(activeFids, 1);
            bool betaActive = System.Linq.Enumerable.Contains(activeFids, 3);

            using var dlg = new SettingsDialog(settings, stableActive, betaActive);
            dlg.ShowDialog();

            return Result.Success;
        }
        catch (Exception ex)
        {
            // Any exception, from reading keys or from the dialog, ends as Failure, with the log
            // path printed for follow-up.
            Logger.Error("MIBERIOUpdatesSettings: errore apertura impostazioni.", ex);
            RhinoApp.WriteLine($"{EnglishName}: errore — {ex.Message} (log: {Logger.LogFilePath})");
            return Result.Failure;
        }
    }
}
