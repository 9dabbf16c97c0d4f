using System.Text.RegularExpressions;

namespace PridaRio.Engine;

/// <summary>
/// Keeps the backup folders and log files from growing without limit. An
/// entry is kept while it is among the newest 20 or younger than 180 days.
/// </summary>
/// <remarks>
/// Pruning never removes the newest backup of each group (with or without an
/// HKLM export). The newest log of each kind stays too, because it tells you
/// what happened last.
///
/// Failures here are swallowed: pruning is housekeeping, and a clean must
/// never abort because a stale folder would not delete.
/// </remarks>
internal static class BackupRetention
{
    public const int KeepNewest = 20;
    public const int MaxAgeDays = 180;

    /// <summary>Backup folders directly under <paramref name="root"/>.</summary>
    internal static void Prune(string root, IProgress<string>? log = null)
        => Run(root, log, isLogFolder: false);

    /// <summary>Log files: "clean-*.log", "diagnose-*.log".</summary>
    internal static void PruneLogs(string folder, IProgress<string>? log = null)
        => Run(folder, log, isLogFolder: true);

    /// <summary>
    /// An entry is deleted only when all three hold: it is outside the newest 20, it is not the
    /// newest of its group, and it is older than 180 days. With 25 backups where the 5 oldest are
    /// 200 days old, those 5 go, unless one of them is the only entry of its group.
    /// </summary>
    private static void Run(string root, IProgress<string>? log, bool isLogFolder)
    {
        try
        {
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
                return;

            var entries = isLogFolder ? LogEntries(root) : BackupEntries(root);
            if (entries.Count == 0)
                return;

            // Newest first.
            entries.Sort((a, b) => b.Stamp.CompareTo(a.Stamp));

            // Windows paths are case-insensitive, so a case difference must not unprotect an
            // entry.
            var protectedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // (1) The newest N, of any age.
            foreach (var e in entries.Take(KeepNewest))
                protectedPaths.Add(e.Path);

            // (2) The single newest of each group. In particular, never let
            // pruning leave one hive's undo without the other's undo.
            foreach (var group in entries.GroupBy(e => e.Group, StringComparer.OrdinalIgnoreCase))
                protectedPaths.Add(group.First().Path);

            // (3) Everything else goes once it is both beyond the newest N and
            // older than 180 days.
            var cutoff = DateTime.Now.AddDays(-MaxAgeDays);
            foreach (var e in entries)
            {
                if (protectedPaths.Contains(e.Path)) continue;
                // The cutoff is local time, like the stamps parsed from names that were written
                // with DateTime.Now.
                if (e.Stamp >= cutoff) continue;

                Delete(e, log);
            }
        }
        catch (Exception ex)
        {
            log?.Report("[Retention] skipped — " + ex.Message);
        }
    }

    private static void Delete(Entry e, IProgress<string>? log)
    {
        try
        {
            if (e.IsDirectory)
                Directory.Delete(e.Path, recursive: true);
            else
                File.Delete(e.Path);

            log?.Report("[Retention] Deleted old " + (e.IsDirectory ? "backup" : "log") + ": " + e.Path);
        }
        catch (Exception ex)
        {
            log?.Report("[Retention] Could not delete " + e.Path + " — " + ex.Message);
        }
    }

    private static List<Entry> BackupEntries(string root)
    {
        var list = new List<Entry>();
        foreach (var dir in Directory.GetDirectories(root))
        {
            // A name whose digits match the pattern but form no valid date, such as a month of 13,
            // also falls back to the write time.
            if (!TryStamp(Path.GetFileName(dir), out var stamp))
            {
                // A folder we did not create. Still eligible for the N-limit,
                // judged by its own write time.
                try { stamp = Directory.GetLastWriteTime(dir); }
                catch { continue; }
            }

            list.Add(new Entry
            {
                Path = dir,
                Stamp = stamp,
                IsDirectory = true,
                Group = HasHklmExport(dir) ? "hklm" : "hkcu",
            });
        }
        return list;
    }

    private static List<Entry> LogEntries(string folder)
    {
        var list = new List<Entry>();
        foreach (var file in Directory.GetFiles(folder, "*.log"))
        {
            var name = Path.GetFileName(file);
            if (!TryStamp(name, out var stamp))
            {
                try { stamp = File.GetLastWriteTime(file); }
                catch { continue; }
            }

            list.Add(new Entry
            {
                Path = file,
                Stamp = stamp,
                IsDirectory = false,
                // "clean-20260601-090000.log" and "diagnose-…" keep their own
                // newest.
                Group = LogPrefix(name),
            });
        }
        return list;
    }

    private static bool HasHklmExport(string dir)
    {
        try { return Directory.EnumerateFiles(dir, "HKLM_*.reg").Any(); }
        catch { return false; }
    }

    /// <summary>
    /// "clean-20260601-090000.log" gives "clean". A name without a stamp becomes its own group, so
    /// such a log is always the newest of its group and is never pruned.
    /// </summary>
    private static string LogPrefix(string fileName)
    {
        var m = Stamp.Match(fileName);
        if (!m.Success) return fileName;
        return fileName[..m.Index].TrimEnd('-');
    }

    private static bool TryStamp(string name, out DateTime stamp)
    {
        stamp = default;
        var m = Stamp.Match(name);
        return m.Success && DateTime.TryParseExact(
            m.Groups["s"].Value, "yyyyMMdd-HHmmss",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out stamp);
    }

    /// <summary>
    /// The pattern is unanchored, so the first match anywhere in the name is used.
    /// </summary>
    private static readonly Regex Stamp = new(@"(?<s>\d{8}-\d{6})", RegexOptions.CultureInvariant);

    private sealed class Entry
    {
        public string Path = string.Empty;
        public DateTime Stamp;
        public bool IsDirectory;
        public string Group = string.Empty;
    }
}
