using System;
using Rhino;
using Rhino.Commands;
using GarveVan.Logging;
using GarveVan.Resources;

namespace GarveVan;

/// <summary>
/// Checks for updates interactively on demand (MIBERIO_Update command).
/// Always shows a dialog — useful when the Rhino session is open for a long time.
/// </summary>
[CommandStyle(Style.NotUndoable)]
public class MIBERIOUpdateCheckCommand : Command
{
    public MIBERIOUpdateCheckCommand()
    {
        Instance = this;
    }

    public static MIBERIOUpdateCheckCommand Instance { get; private set; }

    public override string EnglishName => "MIBERIO_Update";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        // The version check runs before anything is read or shown.
        if (!GarveVanPlugin.IsRightRhino(EnglishName))
        {
            return Result.Failure;
        }

        // The flow runs on the thread pool so the command returns at once. Success means the check
        // started, not that it finished; errors only reach the log.
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            try
            {
                await GarveVanPlugin.RunStartupFlowAsync(interactive: true);
            }
            catch (Exception ex)
            {
                Logger.Error("MIBERIOUpdateCheckCommand: errore.", ex);
            }
        });

        return Result.Success;
    }
}
