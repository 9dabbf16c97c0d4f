using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using PridaRio.Engine;

namespace PridaRio;

/// <summary>
/// Dispatches on flags in a fixed priority: help, unknown flag, fix, restore, install, then the
/// GUI. The first matching mode wins, so "--install --fix-r9-profile" runs only the fix. Return
/// values are the exit codes the MSI reads.
/// </summary>
internal static class Program
{
    // --- Exit codes (contract with the MSI) ----
    private const int AttachParentProcess = -1;
    private const int ExitOk = 0;
    private const int ExitFailed = 1;
    /// <summary>
    /// Also returned for an unknown option, a missing restore value and "--install --v7".
    /// </summary>
    private const int ExitNotFound = 2;          // mode not supported on this machine (e.g. --fix-r9-profile without Rhino 9)
    private const int ExitNotElevated = 3;       // run needs admin rights and the process is not elevated
    private const int ExitRhinoRunning = 4;      // cleanup attempted while Rhino was open

    // AttachConsole (kernel32) — reattach a console when reusing a WinExe (it has none), so
    // --help / error output is visible when run from a terminal.
    [DllImport("kernel32.dll")]
    private static extern bool AttachConsole(int dwProcessId);

    /// <summary>
    /// Recognized CLI flags. Any `--xxx` that is not in this set is rejected early so a typo
    /// (e.g. `--dryrun`) does not silently fall through to a default action.
    /// </summary>
    private static readonly HashSet<string> KnownFlags = new(StringComparer.OrdinalIgnoreCase)
    {
        "--user-sid",
        "--fix-r9-profile",
        "--dry-run",
        "--machine",
        "--restore-r9-profile",
        "--install",
        "--v7", "--v8", "--v9",
        "--gui-version",        // value flag: preselect the Rhino version in the GUI
        "--gui-tab",            // value flag: open the GUI on a tab (plugins)
        "--help", "-h", "/?"
    };

    [STAThread]
    private static int Main(string[] args)
    {
        // Called before any branch, so Elevation.IsElevated is ready when --install --machine
        // reads it.
        Elevation.Initialize(args);

        // Help wins over everything else. WinExe target has no console -> attach the launcher's one.
        if (HasFlag(args, "--help") || HasFlag(args, "-h") || HasFlag(args, "/?"))
        {
            AttachConsole(AttachParentProcess);
            PrintUsage(Console.Out);
            return ExitOk;
        }

        // Checked after help, so "--help --dryrun" still prints usage and exits 0.
        var unknown = FirstUnknownFlag(args);
        if (unknown != null)
        {
            AttachConsole(AttachParentProcess);
            Console.Error.WriteLine($"[PridaRio] Unknown option: {unknown}");
            PrintUsage(Console.Error);
            return ExitNotFound;
        }

        if (HasFlag(args, "--fix-r9-profile"))
        {
            AttachConsole(AttachParentProcess);
            // Without --machine the fix targets the per-user hive.
            return FixR9Profile(HasFlag(args, "--dry-run"), HasFlag(args, "--machine") ? PluginHive.LocalMachine : PluginHive.CurrentUser);
        }

        if (HasFlag(args, "--restore-r9-profile"))
        {
            AttachConsole(AttachParentProcess);
            // A following "--" argument is not taken as the value, so "--restore-r9-profile
            // --dry-run" is rejected here.
            var token = ValueAfter(args, "--restore-r9-profile");
            if (token == null)
            {
                Console.Error.WriteLine("[Restore] --restore-r9-profile requires a backup folder or the word \"latest\".");
                PrintUsage(Console.Error);
                return ExitNotFound;
            }
            // The token is not used; this path always exits 0.
            return RestoreR9Profile(token);
        }

        // Unattended silent cleaner (MSI): same engine, no UI, no confirmation prompt.
        if (HasFlag(args, "--install"))
        {
            AttachConsole(AttachParentProcess);
            if (HasFlag(args, "--v7"))
            {
                Console.Error.WriteLine("[PridaRio] --v7 is not supported by --install (only Rhino 8 and 9).");
                return ExitNotFound;
            }
            var only8 = HasFlag(args, "--v8");
            var only9 = HasFlag(args, "--v9");
            if (HasFlag(args, "--machine"))
            {
                // Per-machine plugins: elevated, HKLM.
                if (!Elevation.IsElevated) { Console.WriteLine("[PridaRio] --machine requires administrator rights — skipped"); return ExitNotElevated; }
                // Version 9 is included unless --v8 is the only version flag: "--v8" gives false;
                // no flag, "--v9" or both give true.
                return SilentCleaner.RunMachine(only9 || !only8) ? ExitOk : ExitFailed;
            }
            // Equivalent to rhino8 = only8 || !only9 and rhino9 = only9 || !only8. No version
            // flag, or both flags, cleans both versions.
            var outcome = SilentCleaner.Run(rhino8: only8 || (!only8 && !only9), rhino9: only9 || (!only8 && !only9));
            // Any outcome not listed maps to ExitFailed.
            return outcome switch
            {
                SilentCleanOutcome.Ok => ExitOk,
                SilentCleanOutcome.Partial => ExitFailed,
                SilentCleanOutcome.RightsMissing => ExitNotElevated,
                SilentCleanOutcome.RhinoRunning => ExitRhinoRunning,
                _ => ExitFailed
            };
        }

        // GUI mode (default).
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        // Do NOT swallow background/async exceptions: report them to a log and a message box.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        // UI-thread exceptions are reported and the window keeps running.
        Application.ThreadException += (_, e) => ReportCrash(e.Exception, fatal: false);
        // ExceptionObject may not be an Exception; null is then passed on and the report shows no
        // message.
        AppDomain.CurrentDomain.UnhandledException += (_, e) => ReportCrash(e.ExceptionObject as Exception, fatal: true);

        // A missing or non-numeric value gives null, so no version is preselected.
        int? preselect = int.TryParse(ValueAfter(args, "--gui-version"), out var gv) ? gv : null;
        // Only "plugins", in any case, opens that tab; any other value is ignored.
        var openPluginsTab = string.Equals(ValueAfter(args, "--gui-tab"), "plugins", StringComparison.OrdinalIgnoreCase);
        Application.Run(new frmCleaner(preselect, openPluginsTab));
        return ExitOk;
    }

    /// <summary>
    /// The log is written before the message box, so the details survive even if showing the box
    /// throws.
    /// </summary>
    private static void ReportCrash(Exception? ex, bool fatal)
    {
        var log = FileLog.Create(kind: "error");
        log.Report($"[{(fatal ? "Fatal" : "UI")}] {ex}");
        try
        {
            MessageBox.Show($"Errore imprevisto: {ex?.Message}\n\nDettagli: {log.FilePath}",
                "Norviren.net Cleaner", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        catch { /* never crash the crash handler */ }
    }

    /// <summary>
    /// Removes Rhino 9 plug-in registrations migrated from Rhino 7/8, for every detected
    /// Rhino 9 install, in the given hive. Supports --dry-run.
    /// </summary>
    private static int FixR9Profile(bool dryRun, PluginHive hive)
    {
        // Only installs with major version 9 or later are processed.
        var installs = RhinoDetector.Detect().FindAll(r => r.Version >= 9);
        if (installs.Count == 0) { Console.WriteLine("[Fix] Rhino 9 not detected — nothing to do."); return ExitNotFound; }

        // A dry run skips the write check, so it can preview a hive it cannot modify.
        if (!dryRun && !PluginHives.CanWrite(hive))
        {
            Console.WriteLine($"[Fix] {PluginHives.ShortName(hive)}: {PluginHives.CannotWriteReason(hive)}.");
            return ExitNotElevated;
        }

        var isMachine = hive == PluginHive.LocalMachine;
        var log = FileLog.Create(kind: isMachine ? "r9-machine" : "r9-profile", progress: new ConsoleProgress(), dedicatedFolder: isMachine ? FileLog.MachineFolder : null);
        var ok = true;
        // "&=" keeps going after a failure so every install is attempted; one failure makes the
        // exit code 1.
        foreach (var rv in installs)
            ok &= MigratedPluginFixer.Run(rv, dryRun, log, hive: hive).Success;
        Console.WriteLine("[Fix] Log: " + log.FilePath);
        return ok ? ExitOk : ExitFailed;
    }

    /// <summary>Restore is disabled in this version: reports it and exits successfully.</summary>
    private static int RestoreR9Profile(string folderOrLatest)
    {
        // No destructive action from this path.
        Console.WriteLine("[Restore] Ripristino disattivato in questa versione.");
        return ExitOk;
    }

    private static bool HasFlag(string[] args, string flag) =>
        Array.Exists(args, a => a.Equals(flag, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Only "--" arguments, -h and /? count as flags; any other argument, such as a value, is not
    /// checked against KnownFlags.
    /// </summary>
    private static bool LooksLikeFlag(string arg) =>
        arg.StartsWith("--", StringComparison.Ordinal) ||
        arg.Equals("-h", StringComparison.OrdinalIgnoreCase) ||
        arg.Equals("/?", StringComparison.Ordinal);

    private static string? FirstUnknownFlag(string[] args)
    {
        foreach (var a in args)
        {
            if (!LooksLikeFlag(a)) continue;
            if (!KnownFlags.Contains(a)) return a;
        }
        return null;
    }

    private static void PrintUsage(TextWriter w)
    {
        w.WriteLine("Norviren.net Cleaner");
        w.WriteLine("Usage: PridaRio [option]");
        w.WriteLine();
        w.WriteLine("  (no option)                 Launch the graphical cleaner.");
        w.WriteLine("  --help, -h, /?              Show this help and exit.");
        w.WriteLine("  --install [--v8] [--v9]     Silent clean for the MSI (exit 0 ok, 1 partial,");
        w.WriteLine("                              3 rights missing, 4 Rhino running).");
        w.WriteLine("  --fix-r9-profile [--dry-run] [--machine]");
        w.WriteLine("                              Remove Rhino 9 plug-in registrations migrated from 7/8.");
    }

    /// <summary>Next arg if it is a VALUE (not a flag); null when the flag is last or followed by another flag.</summary>
    private static string? ValueAfter(string[] args, string flag)
    {
        var i = Array.FindIndex(args, a => a.Equals(flag, StringComparison.OrdinalIgnoreCase));
        // Only the first occurrence of the flag is read. A value starting with a single dash or
        // "/" is still accepted as a value.
        return i >= 0 && i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal) ? args[i + 1] : null;
    }
}
