/*
 * Starts reg.exe from the system directory, adding each argument separately so each is quoted on
 * its own. It returns the exit code and trimmed standard error, or -1 with a message on timeout or
 * start failure.
 */
using System.Diagnostics;

namespace PridaRio.Engine;

/// <summary>Runs reg.exe — export/import preserve REG_SZ/REG_DWORD exactly.</summary>
internal static class RegExe
{
    private const int TimeoutMs = 30000;

    /// <summary>Runs reg.exe. Returns exit code and error output.</summary>
    public static (int ExitCode, string Output) Run(params string[] args)
    {
        var psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "reg.exe"))
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        foreach (var a in args)
            psi.ArgumentList.Add(a);

        try
        {
            using var p = Process.Start(psi)!;
            // Both streams are read in parallel before waiting, so a full pipe cannot stall
            // reg.exe until the timeout.
            var outTask = p.StandardOutput.ReadToEndAsync();
            var errTask = p.StandardError.ReadToEndAsync();
            if (!p.WaitForExit(TimeoutMs))
            {
                p.Kill();
                return (-1, "Timeout");
            }
            p.WaitForExit();
            outTask.Wait();
            return (p.ExitCode, errTask.Result.Trim());
        }
        catch (Exception ex)
        {
            return (-1, ex.Message);
        }
    }
}
