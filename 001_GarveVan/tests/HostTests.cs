/*
 * Starts the plug-in in a Rhino host process under mono, types commands on its standard input, and
 * checks both the host's console output and the update log the plug-in writes. Progress is
 * measured by counting log lines that end with a given text, against counts taken before the host
 * starts, because the log file is never cleared. Parallel runs are turned off for the whole test
 * assembly, since tests share that log, Console.Out and the process's current directory.
 */
using System.Diagnostics;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GarveVan.Tests;

/// <summary>The plug-in as its user meets it: loaded by the Rhino stand-in, commands typed in.</summary>
public class HostTests
{
    private static string LogPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "McNeel", "Rhinoceros", "9.0", "Plug-ins", "GarveVan", "updates.log");

    /// <summary>
    /// The line only has to end with the text, so any prefix is ignored. A missing log file counts
    /// as 0.
    /// </summary>
    private static int Count(string line) =>
        File.Exists(LogPath) ? File.ReadAllLines(LogPath).Count(l => l.EndsWith(line)) : 0;

    /// <summary>
    /// Polls every 100 ms for up to 30 seconds. On timeout, the failure message is the host output
    /// so far, read under the same lock the output handler takes.
    /// </summary>
    private static void WaitFor(Func<bool> done, System.Text.StringBuilder output)
    {
        var until = DateTime.UtcNow.AddSeconds(30);
        while (!done() && DateTime.UtcNow < until) Thread.Sleep(100);
        lock (output) Assert.True(done(), output.ToString());
    }

    [Fact]
    public void Host_LoadsThePlugin_StartupAndBothCommandsEndInTheNoKeyNotice()
    {
        var bin = AppDomain.CurrentDomain.BaseDirectory;
        // A fresh working folder holds "Rhino 9/System/Yak.exe", the layout RhinoFolder also
        // builds, so the plug-in can find Yak from its working directory.
        var work = Path.Combine(Path.GetTempPath(), "rhino-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(work, "Rhino 9", "System"));
        File.Copy(Path.Combine(bin, "Yak.exe"), Path.Combine(work, "Rhino 9", "System", "Yak.exe"));
        int startup = Count("OnLoad: nessuna chiave HASP rilevata.");
        int settings = Count("MIBERIOUpdatesSettings: nessuna chiave HASP rilevata.");

        var psi = new ProcessStartInfo("mono", $"\"{Path.Combine(bin, "RhinoCommon.exe")}\" \"{Path.Combine(bin, "GarveVan.dll")}\"")
        {
            WorkingDirectory = work,
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        using var host = Process.Start(psi)!;
        var output = new System.Text.StringBuilder();
        // The output event fires on another thread, so appends and reads share a lock.
        host.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        host.BeginOutputReadLine();
        try
        {
            // G1: the first Idle runs the startup flow, which finds no key.
            WaitFor(() => Count("OnLoad: nessuna chiave HASP rilevata.") == startup + 1, output);

            host.StandardInput.WriteLine("MIBERIO_Update");
            // The update command with no key goes down the same no-key path as startup, so the
            // OnLoad count rises a second time.
            WaitFor(() => Count("OnLoad: nessuna chiave HASP rilevata.") == startup + 2, output);

            host.StandardInput.WriteLine("MIBERIO_LicenceSettings");
            WaitFor(() => Count("MIBERIOUpdatesSettings: nessuna chiave HASP rilevata.") == settings + 1, output);

            host.StandardInput.WriteLine("Exit");
            Assert.True(host.WaitForExit(30_000));
            // The call without a timeout also waits for the redirected output to be fully read, so
            // the text read next is complete.
            host.WaitForExit();
            var text = output.ToString();
            Assert.Contains("GarveVan loaded: MIBERIO_Update, MIBERIO_LicenceSettings", text);
            Assert.Contains("MIBERIO_Update: Success", text);
            Assert.Contains("MIBERIO_LicenceSettings: lettura chiavi HASP", text);
        }
        finally
        {
            // The host is killed only if it is still running, as after a failed wait, so the
            // folder can be deleted.
            if (!host.HasExited) host.Kill();
            Directory.Delete(work, recursive: true);
        }
    }
}
