using System.Diagnostics;
using System.Security.Principal;
using System.Text.RegularExpressions;

namespace PridaRio.Engine;

/// <summary>
/// When the cleaner re-launches itself elevated via UAC, HKEY_CURRENT_USER
/// inside the elevated process resolves to the *administrator's* hive — not
/// the user whose plug-ins are installed in Rhino. We pass that user's SID as
/// an argument so the elevated run can locate their profile.
/// </summary>
internal static class Elevation
{
    public const string UserSidFlag = "--user-sid";

    /// <summary>SID of the user whose HKCU we should actually clean (see <see cref="Initialize"/>).</summary>
    public static string? LaunchingUserSid { get; private set; }

    /// <summary>True when there's no elevation hand-off, or it belongs to the current session.</summary>
    public static bool HkcuIsLaunchingUser =>
        LaunchingUserSid == null || string.Equals(LaunchingUserSid, CurrentUserSid, StringComparison.OrdinalIgnoreCase);

    /// <summary>Parses <see cref="UserSidFlag"/> from the command line. Call once at startup.</summary>
    public static void Initialize(string[] args)
    {
        // The flag is matched case-insensitively. A missing value, or a next token starting with
        // "--", leaves the SID null, so "--user-sid --foo" sets nothing.
        var i = Array.FindIndex(args, a => a.Equals(UserSidFlag, StringComparison.OrdinalIgnoreCase));
        LaunchingUserSid = i >= 0 && i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal)
            ? args[i + 1]
            : null;
    }

    private static bool GetIsElevated()
    {
        using var id = WindowsIdentity.GetCurrent();
        // A process running as SYSTEM also counts as elevated.
        return id.IsSystem ||
               new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
    }

    private static string GetCurrentUserSid()
    {
        using var id = WindowsIdentity.GetCurrent();
        // Where the runtime does not implement User (Mono), the SID stays unknown rather than
        // failing the type initializer.
        try { return id.User?.Value ?? string.Empty; }
        catch (NotImplementedException) { return string.Empty; }
    }

    /// <summary>
    /// Read once at type initialization and never refreshed.
    /// </summary>
    public static bool IsElevated { get; } = GetIsElevated();

    public static string CurrentUserSid { get; } = GetCurrentUserSid();

    /// <summary>
    /// Re-launches the current executable with the "runas" verb (UAC prompt),
    /// passing its own args plus the launching user's SID. Returns false if the
    /// user cancels the prompt.
    /// </summary>
    public static bool RelaunchElevated(params string[] args)
    {
        var exe = Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule!.FileName;

        // Keep whoever launched us as the target; only fall back to the current
        // (usually elevated) identity when there was no unelevated ancestor.
        var sid  = LaunchingUserSid ?? CurrentUserSid;
        // Existing flag tokens are dropped so that Initialize's FindIndex meets only the one
        // appended here.
        var all  = args.Where(a => !a.Equals(UserSidFlag, StringComparison.OrdinalIgnoreCase))
                       .Concat(new[] { UserSidFlag, sid });
        var quoted = string.Join(" ", all.Select(Quote));

        var psi = new ProcessStartInfo
        {
            FileName = exe,
            Arguments = quoted,
            UseShellExecute = true,
            Verb = "runas",
        };

        // True means the elevated process was started, not that it succeeded. Any other Win32
        // error propagates.
        try { Process.Start(psi); return true; }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == ErrorCancelled)
        { return false; }
    }

    private static string Quote(string a)
    {
        // An empty argument is quoted as "" so it still reaches the child as an argument.
        if (a.Length > 0 && a.IndexOfAny(new[] { ' ', '\t', '"' }) < 0)
            return a;

        // Backslashes before a quote or at the end are doubled, as the
        // Windows command-line parser expects.
        var escaped = Regex.Replace(a, @"(\\*)""", @"$1$1\""");
        // A trailing C:\dir\ becomes C:\dir\\, so the closing quote is not escaped.
        escaped = Regex.Replace(escaped, @"(\\+)$", "$1$1");
        return "\"" + escaped + "\"";
    }

    private const int ErrorCancelled = 1223;
}
