using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Rhino;
using GarveVan.Logging;

namespace GarveVan.Updates;

/// <summary>
/// Legge i pacchetti yak installati (<c>yak list</c>).
/// </summary>
internal static class InstalledPackageReader
{
    // Parentesi chiuse obbligatorie, newline come separatore.
    private static readonly Regex _lineRegex =
        new Regex(@"^(\S+)\s+\(([^)]+)\)\s*$", RegexOptions.Compiled);

    private static string YakExePath
    {
        get
        {
            // Se Yak.exe non viene individuato si ripiega sul nome "Yak.exe".
            return RhinoYak.GetYakExePath() ?? "Yak.exe";
        }
    }

    internal static Dictionary<string, string> GetInstalledPackages()
    {
        // Keys are case-insensitive so manifest names match whatever their case. Every failure
        // path returns this map, possibly empty, and never throws.
        var installed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        try
        {
            string yakPath = YakExePath;
            // The bare name "Yak.exe" is left to the search path of Process.Start; only a full path
            // is checked here.
            if (Path.IsPathRooted(yakPath) && !File.Exists(yakPath))
            {
                Logger.Warning($"InstalledPackageReader: yak.exe non trovato in {yakPath}.");
                return installed;
            }

            var psi = new ProcessStartInfo(yakPath, "list")
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };

            using (var process = Process.Start(psi))
            {
                if (process == null)
                {
                    Logger.Warning("InstalledPackageReader: impossibile avviare yak.exe.");
                    return installed;
                }

                // Both streams are read to the end before waiting, the error stream alongside, so a
                // full redirected pipe cannot block yak or the wait.
                _ = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit(10_000);

                // Trimming each line also removes the '\r' of Windows line endings. Lines not
                // shaped "name (version)" are ignored, and a repeated name keeps its last version.
                foreach (string line in output.Split('\n'))
                {
                    Match m = _lineRegex.Match(line.Trim());
                    if (m.Success)
                        installed[m.Groups[1].Value] = m.Groups[2].Value;
                }

                Logger.Info($"InstalledPackageReader: {installed.Count} pacchetto/i installato/i.");
            }
        }
        catch (Exception ex)
        {
            Logger.Error("InstalledPackageReader: errore lettura pacchetti installati.", ex);
        }

        return installed;
    }
}
