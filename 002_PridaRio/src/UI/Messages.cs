using PridaRio.Engine;

namespace PridaRio.UI;

/// <summary>
/// Human-facing messages for the Italian GUI. The engine speaks English; known engine
/// reasons are mapped here, and raw English is only a fallback.
/// </summary>
internal static class Messages
{
    /// <summary>
    /// Keys are matched case-insensitively against the trimmed reason, but otherwise only as an
    /// exact string.
    /// </summary>
    private static readonly Dictionary<string, string> ReasonMap = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Rhino is running"] =
            "Rhino è in esecuzione",
        ["Invalid manifest"] =
            "backup non valido o incompleto",
        ["Backup failed"] =
            "backup non riuscito",
        ["Pre-restore backup failed"] =
            "backup di annullamento non riuscito",
        ["administrator rights required"] =
            "richiede diritti di amministratore",
        ["elevated with another account's credentials — HKCU is not the launching user's profile"] =
            "elevato con un altro account: HKCU non è il profilo dell'utente che ha avviato il Cleaner",
    };

    /// <summary>Short Italian reason for an engine reason string (adds no parentheses).</summary>
    public static string Reason(string? englishReason)
    {
        // Null or blank becomes a generic "not performed" text.
        if (string.IsNullOrWhiteSpace(englishReason)) return "operazione non eseguita";
        var key = englishReason.Trim();
        if (ReasonMap.TryGetValue(key, out var it)) return it;
        // Unmapped text that looks like a log line becomes "see the log"; any other unmapped
        // English is shown as it is.
        return IsLogLine(key) ? "dettagli nel log" : key;
    }

    /// <summary>True for a raw log line ("[12:34:56] …") — never shown in a message box.</summary>
    public static bool IsLogLine(string? text) =>
        !string.IsNullOrEmpty(text) && text.TrimStart().StartsWith("[", StringComparison.Ordinal);

    /// <summary>Removes log-echo lines from a captured output block.</summary>
    public static string StripLogLines(string? text)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        // CRLF is normalised first so no stray "\r" is left at the end of kept lines.
        var kept = text.Replace("\r\n", "\n").Split('\n').Where(line => !IsLogLine(line));
        return string.Join(Environment.NewLine, kept).Trim();
    }

    /// <summary>One picker row: date — user — counts — scope.</summary>
    public static string BackupLabel(BackupCatalogEntry e)
    {
        var prefix = e.IsUndo ? "[annulla] " : string.Empty;
        // A backup is shown as HKLM+HKCU when at least one of its keys is per-machine.
        var scope = e.HasMachineKeys ? "HKLM+HKCU" : "HKCU";
        var who = string.IsNullOrEmpty(e.UserName) ? "?" : e.UserName;
        // With an empty UserName, 12 keys and 3 files, the tail reads "— ? — 12 chiavi, 3 file —
        // HKCU".
        return $"{prefix}{e.CreatedLocal:yyyy-MM-dd HH:mm} — {who} — {e.KeyCount} chiavi, {e.FileCount} file — {scope}";
    }
}
