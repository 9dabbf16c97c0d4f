namespace GarveVan.Updates;

/// <summary>
/// Confronto semantico di versioni a componenti numeriche, tollerante a suffissi
/// non-numerici (es. "3.0.1.6-beta").
/// </summary>
internal static class VersionCompare
{
    /// <summary>
    /// Verifica se la versione disponibile è più recente di quella installata.
    /// Confronto semantico: Major.Minor.Build, con ignore di suffissi non-numerici.
    /// Tollera formati variabili (3, 4 o più componenti numeriche).
    /// </summary>
    internal static bool IsNewer(string available, string current)
    {
        int[] availableParts = Parse(available);
        int[] currentParts = Parse(current);

        int maxLen = Math.Max(availableParts.Length, currentParts.Length);

        for (int i = 0; i < maxLen; i++)
        {
            // Missing components count as 0, so "1.0" and "1.0.0" are equal and neither is newer.
            int avail = i < availableParts.Length ? availableParts[i] : 0;
            int cur = i < currentParts.Length ? currentParts[i] : 0;

            if (avail > cur) return true;
            if (avail < cur) return false;
        }

        // Equal versions return false.
        return false;
    }

    /// <summary>
    /// Estrae le componenti numeriche di una versione, ignorando suffissi non-numerici.
    /// "3.0.1.6-beta" → [3, 0, 1, 6]; "3.0.0" → [3, 0, 0]; "1.0" → [1, 0].
    /// </summary>
    internal static int[] Parse(string version)
    {
        // A leading 'v' or 'V' is removed, so "v2.1" becomes [2, 1].
        string cleaned = version.Trim().TrimStart('v', 'V');
        // Everything from the first '+' or '-' is dropped, so "1.2.0-beta" equals "1.2.0" and a
        // prerelease is never newer than its release.
        int dashIndex = cleaned.IndexOfAny(new[] { '+', '-' });
        if (dashIndex >= 0)
            cleaned = cleaned.Substring(0, dashIndex);

        string[] parts = cleaned.Split('.');
        var result = new int[parts.Length];
        for (int i = 0; i < parts.Length; i++)
        {
            // TryParse leaves 0 for a non-numeric or overflowing part, so "1.x.3" parses as [1, 0,
            // 3].
            int.TryParse(parts[i], out result[i]);
        }
        return result;
    }
}
