/*
 * Tells whether Rhino is running by asking the OS for processes with each known name. It returns
 * the name of the first match, or null when nothing matches.
 */
using System.Diagnostics;

namespace PridaRio.Engine;

internal static class RhinoProcessChecker
{
    // Process name of Rhino for every supported version.
    private static readonly string[] ProcessNames = ["Rhino"];

    public static bool IsRhinoRunning() => RunningProcessName() != null;

    public static string? RunningProcessName()
    {
        foreach (var name in ProcessNames)
        {
            var processes = Process.GetProcessesByName(name);
            try
            {
                if (processes.Length > 0)
                    return processes[0].ProcessName;
            }
            finally
            {
                // Every returned Process is disposed, including on the early return.
                foreach (var p in processes)
                    p.Dispose();
            }
        }
        return null;
    }
}
