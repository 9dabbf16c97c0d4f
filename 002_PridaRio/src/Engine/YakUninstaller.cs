/*
 * Finds and removes Smart 3D packages by running the Yak executable that the resolver picks for a
 * Rhino install, capturing its stdout and stderr together. Listing runs "list", keeps lines shaped
 * like "id (version)" and filters them with the package-name test in SmartPluginClassifier.
 * Uninstalling checks the id against a narrow character set, runs "uninstall", then requires both
 * exit code 0 and a vanished package folder. Each Yak run gets a background task and the TimeoutMs
 * value current at that moment.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace PridaRio.Engine;

/// <summary>
/// Lists and uninstalls Smart 3D packages through Rhino's own Yak client
/// (<c>Yak.exe</c>).
/// </summary>
internal static class YakUninstaller
{
    /// <summary>
    /// 120_000 ms is two minutes, which the timeout message reports as 120 s.
    /// </summary>
    private const int DefaultTimeoutMs = 120_000;

    /// <summary>How long a single Yak run may take before it is killed.</summary>
    internal static int TimeoutMs { get; set; } = DefaultTimeoutMs;

    /// <summary>
    /// Settable, so another executable path can be substituted; a .cmd or .bat path is started
    /// through the command interpreter.
    /// </summary>
    internal static Func<RhinoInstallInfo, string> YakExePathResolver { get; set; } = r => r.YakExePath;

    public static bool IsSmartPackage(string packageId) => SmartPluginClassifier.IsSmartPackageName(packageId);

    /// <summary>The ids of the Smart 3D packages installed for the given Rhino.</summary>
    public static async Task<List<string>> GetSmartPackageIdsAsync(RhinoInstallInfo rhino)
        => (await GetInstalledPackageIdsAsync(rhino)).FindAll(IsSmartPackage);

    public static async Task<List<string>> GetInstalledPackageIdsAsync(RhinoInstallInfo rhino)
    {
        string yakExe = YakExePathResolver(rhino);
        // A missing Yak executable yields an empty list, not an error.
        if (!File.Exists(yakExe))
        {
            return new List<string>();
        }

        // Exit code and timeout are ignored here; whatever output was captured, even before a
        // kill, is parsed.
        YakRunResult result = await RunYakAsync(yakExe, "list");
        return ParsePackageList(result.Output);
    }

    internal static List<string> ParsePackageList(string output)
    {
        List<string> ids = new();
        // Splitting on both CR and LF and dropping empty entries handles CRLF and LF output alike;
        // stderr lines are mixed in but only match if shaped like "id (version)".
        foreach (string line in output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            Match match = PackageLine.Match(line.Trim());
            if (match.Success)
            {
                ids.Add(match.Groups["id"].Value);
            }
        }

        return ids;
    }

    /// <summary>
    /// Succeeds only when Yak exits with code 0 and the package folder is gone afterwards.
    /// </summary>
    public static async Task<bool> UninstallAsync(string packageId, RhinoInstallInfo rhino, IProgress<string>? progress)
    {
        string yakExe = YakExePathResolver(rhino);
        if (!File.Exists(yakExe))
        {
            progress?.Report($"[SKIP] Yak.exe not found for Rhino {rhino.Version}");
            return false;
        }

        // The id is placed unquoted in the command line, so only letters, digits, dot, underscore
        // and hyphen pass; a space or quote would split or change the arguments.
        if (packageId is null || !SafePackageId.IsMatch(packageId))
        {
            progress?.Report($"[SKIP] Invalid package id: {packageId}");
            return false;
        }

        progress?.Report($"[Yak] Uninstalling {packageId} (Rhino {rhino.Version})…");

        YakRunResult result = await RunYakAsync(yakExe, $"uninstall {packageId}");
        bool folderGone = !Directory.Exists(Path.Combine(rhino.PackagesFolder, packageId));
        bool succeeded = result.ExitCode == 0 && folderGone;

        // Only one reason is reported, checked in this order: a timeout (where ExitCode is null),
        // then a nonzero exit code, then a leftover folder.
        if (result.TimedOut)
        {
            progress?.Report($"[Yak] {packageId}: FAILED (no response within {TimeoutMs / 1000} s — killed)");
        }
        else if (result.ExitCode != 0)
        {
            progress?.Report($"[Yak] {packageId}: FAILED (exit code {result.ExitCode?.ToString() ?? "n/a"})");
        }
        else if (!folderGone)
        {
            progress?.Report($"[Yak] {packageId}: FAILED (package folder still present)");
        }
        else
        {
            progress?.Report($"[Yak] {packageId}: OK");
        }

        return succeeded;
    }

    private static Task<YakRunResult> RunYakAsync(string yakExePath, string args)
    {
        return Task.Run(() =>
        {
            using Process process = new() { StartInfo = BuildStartInfo(yakExePath, args) };

            StringBuilder buffer = new();
            object sync = new();
            // The two handlers can fire at the same time on different threads, so both append
            // under one lock.
            process.OutputDataReceived += (_, e) => { if (e.Data is not null) lock (sync) { buffer.AppendLine(e.Data); } };
            process.ErrorDataReceived += (_, e) => { if (e.Data is not null) lock (sync) { buffer.AppendLine(e.Data); } };

            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            // On timeout the whole process tree is killed, so Yak does not survive behind a cmd
            // wrapper; failures there are ignored and the result carries no exit code.
            if (!process.WaitForExit(TimeoutMs))
            {
                try { process.Kill(entireProcessTree: true); } catch { }
                try { process.WaitForExit(5_000); } catch { }
                lock (sync)
                {
                    return new YakRunResult(null, buffer.ToString(), timedOut: true);
                }
            }

            // The parameterless wait after the timed one lets redirected output finish arriving
            // before the buffer is read.
            process.WaitForExit();
            lock (sync)
            {
                return new YakRunResult(process.ExitCode, buffer.ToString(), timedOut: false);
            }
        });
    }

    private static ProcessStartInfo BuildStartInfo(string yakExePath, string args)
    {
        string extension = Path.GetExtension(yakExePath);
        // Example: "C:\x\yak.cmd" with "list" becomes cmd.exe /c ""C:\x\yak.cmd" list"; the outer
        // quote pair keeps the quotes around the path intact.
        ProcessStartInfo startInfo = extension.Equals(".cmd", StringComparison.OrdinalIgnoreCase)
                                   || extension.Equals(".bat", StringComparison.OrdinalIgnoreCase)
            ? new ProcessStartInfo(Environment.GetEnvironmentVariable("ComSpec") ?? "cmd.exe", $"/c \"\"{yakExePath}\" {args}\"")
            : new ProcessStartInfo(yakExePath, args);

        startInfo.RedirectStandardOutput = true;
        startInfo.RedirectStandardError = true;
        // Redirecting output requires UseShellExecute to be false.
        startInfo.UseShellExecute = false;
        startInfo.CreateNoWindow = true;
        return startInfo;
    }

    // `yak list` prints "<package-id> (<version>)" per line; matching the parenthesized
    // suffix keeps other lines out.
    private static readonly Regex PackageLine = new(@"^(?<id>\S+) \([^)]*\)$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Example: "MIBERIO_Foo" passes, "Foo Bar" and "a&amp;b" do not.
    /// </summary>
    private static readonly Regex SafePackageId = new(@"^[A-Za-z0-9._-]+$", RegexOptions.CultureInvariant);

    /// <summary>
    /// ExitCode is null only after a timeout.
    /// </summary>
    internal readonly struct YakRunResult
    {
        public int? ExitCode { get; }
        public string Output { get; }
        public bool TimedOut { get; }

        public YakRunResult(int? exitCode, string output, bool timedOut)
        {
            ExitCode = exitCode;
            Output = output;
            TimedOut = timedOut;
        }
    }
}
