/*
 * Fetches one key's feature page from the local license service on port 1947, cuts out the JSON
 * records embedded in it and keeps the features of one vendor. GetFeaturesAsync makes the request
 * and absorbs every failure. ParseFeatures appends records to the caller's list one at a time.
 * FormatLicenseDisplay turns each record's HTML license text into a short date, an expiry notice
 * or the "—" no-expiry marker. The test runner below calls HaspReader and only prints what it
 * gets.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using GarveVan.Logging;

namespace GarveVan.Hasp;

internal static class HaspFeatureReader
{
    /// <summary>
    /// Shared by all calls; a reply slower than five seconds cancels the request, which
    /// GetFeaturesAsync logs like any other failure.
    /// </summary>
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// Compared as a string with each record's "ven" value; records without "ven" are kept.
    /// </summary>
    private const string VENDOR_ID = "89975";
    private const string FEAT_URL = "http://localhost:1947/_int_/tab_feat.html?haspid={0}";

    /// <summary>
    /// Never throws: a failed request, a timeout or malformed JSON is only logged. An empty list
    /// can therefore mean either no features or an error, and records added before a parse error
    /// stay in the list.
    /// </summary>
    internal static async Task<List<HaspLicensedFeature>> GetFeaturesAsync(string haspId)
    {
        var result = new List<HaspLicensedFeature>();

        try
        {
            var url = string.Format(FEAT_URL, haspId);
            var raw = await _http.GetStringAsync(url).ConfigureAwait(false);
            ParseFeatures(raw, result);
        }
        catch (Exception ex)
        {
            Logger.Warning("HaspFeatureReader: errore lettura feature per " + haspId + ": " + ex.Message);
        }

        return result;
    }

    private static void ParseFeatures(string raw, List<HaspLicensedFeature> result)
    {
        int start = raw.IndexOf('{');
        int end = raw.LastIndexOf("/*", StringComparison.Ordinal);
        if (start < 0 || end <= start) return;

        // Trailing whitespace and commas are removed and brackets added, so
        // {"fid":"1"},{"fid":"3"}, becomes a two-element array.
        string featBlock = raw[start..end].TrimEnd().TrimEnd(',');
        using var doc = JsonDocument.Parse("[" + featBlock + "]");

        foreach (var el in doc.RootElement.EnumerateArray())
        {
            // Salta record keyinfo: hanno fhaspid, nessuna feature
            if (el.TryGetProperty("fhaspid", out _)) continue;

            // Filtra per vendor_id
            if (el.TryGetProperty("ven", out var ven) && ven.GetString() != VENDOR_ID) continue;

            // Every GetString here needs a JSON string or null and throws on any other kind, which
            // ends the parse; fid must hold an integer such as "3", or the record is skipped.
            if (!el.TryGetProperty("fid", out var fid_el)) continue;
            if (!int.TryParse(fid_el.GetString(), out int fid)) continue;

            bool unusable = false;
            // The feature is unusable when ex is "1", or when unusable is present and not "0";
            // with neither property the feature counts as usable.
            if (el.TryGetProperty("ex", out var ex) && ex.GetString() == "1") unusable = true;
            if (el.TryGetProperty("unusable", out var us) && us.GetString() != "0") unusable = true;

            string raw_lic = el.TryGetProperty("lic", out var lic) ? lic.GetString() ?? "" : "";
            string display = FormatLicenseDisplay(raw_lic, unusable);

            result.Add(new HaspLicensedFeature(fid, unusable, display));
        }
    }

    /// <summary>
    /// Parsed with the invariant culture: English weekday and month abbreviations, an unpadded day,
    /// a four-digit year and 24-hour time.
    /// </summary>
    private static readonly string[] _dateFmts = { "ddd MMM d, yyyy HH:mm", "ddd MMM  d, yyyy HH:mm" };

    /// <summary>
    /// Returns "—" for empty or perpetual text, otherwise a date taken from the text, or the text's
    /// first line when no date is found; isExpired affects only the date cases.
    /// </summary>
    private static string FormatLicenseDisplay(string lic, bool isExpired)
    {
        if (string.IsNullOrWhiteSpace(lic)) return "—";

        // Convert HTML line breaks and strip tags
        lic = Regex.Replace(lic, @"<br\s*/?>", "\n", RegexOptions.IgnoreCase);
        lic = Regex.Replace(lic, @"<[^>]+>", string.Empty);
        lic = lic.Replace("\r\n", "\n").Replace("\r", "\n");

        // Checked before the expiry flag, so a perpetual license shows "—" even when it is
        // unusable.
        if (lic.Contains("Perpetual", StringComparison.OrdinalIgnoreCase)) return "—";

        string? dateStr = null;

        if (lic.Contains("Expiration Date", StringComparison.OrdinalIgnoreCase))
        {
            var lines = lic.Split('\n');
            // The date is the second line; with only one line, dateStr stays null.
            if (lines.Length >= 2) dateStr = lines[1].Trim();
        }
        else if (lic.Contains("Time Period", StringComparison.OrdinalIgnoreCase))
        {
            foreach (var line in lic.Split('\n'))
            {
                var t = line.Trim();
                // Only the first "End:" line counts; the text after its prefix is the date.
                if (t.StartsWith("End:", StringComparison.OrdinalIgnoreCase))
                {
                    dateStr = t[4..].Trim();
                    break;
                }
            }
        }

        // When no date is found, the first cleaned line is shown without any expiry prefix.
        if (dateStr == null)
            return lic.Split('\n')[0].Trim();

        // Normalize extra whitespace (single-digit day uses 2 spaces in Sentinel format)
        string normalized = Regex.Replace(dateStr, @"\s{2,}", " ");

        // On a failed parse, an expired feature shows just "Scaduta" and a live one shows the date
        // text as it was before normalization.
        if (!DateTime.TryParseExact(normalized, _dateFmts,
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
            return isExpired ? "Scaduta" : dateStr;

        // The time is dropped and the month abbreviation is lower-cased.
        string formatted = dt.ToString("d MMM yyyy", CultureInfo.InvariantCulture).ToLower(CultureInfo.InvariantCulture);
        return isExpired ? "Scaduta " + formatted : formatted;
    }
}

/// <summary>
/// Test runner per il rilevamento delle feature HASP.
/// Uso: new GarveVan.Hasp.HaspFeatureReaderTests().RunAllTests().
/// Stampa i risultati su Console.Out.
/// </summary>
internal class HaspFeatureReaderTests
{
    /// <summary>
    /// Runs the checks in order, awaiting only the key id lookup; nothing asserts, so missing keys
    /// or features produce warnings rather than failures.
    /// </summary>
    internal async Task RunAllTests()
    {
        Console.WriteLine("\n╔══════════════════════════════════════════╗");
        Console.WriteLine("║ HASP Feature Reader Tests (Feature IDs)  ║");
        // These numbers are literal text, independent of the HaspFeatures constants.
        Console.WriteLine("║ STABLE=1, BETA=3                         ║");
        Console.WriteLine("╚══════════════════════════════════════════╝");

        TestGetActiveFeatures();
        TestIsFeatureActive();
        await TestGetKeyId();
        TestGetKeyTime();

        Console.WriteLine("\n✅ All tests completed.");
    }

    internal void TestGetActiveFeatures()
    {
        Console.WriteLine("\n=== TestGetActiveFeatures ===");
        var active = HaspReader.GetActiveFeatures();
        Console.WriteLine("Active features: [" + string.Join(", ", active) + "]");
        if (active.Count == 0)
        {
            Console.WriteLine("⚠️ WARNING: No active features detected. Check:");
            Console.WriteLine("  1. Sentinel LDK driver installed and running (services.msc)");
            Console.WriteLine("  2. HASP key inserted and detected");
            Console.WriteLine("  3. Vendor code properly embedded and decrypted");
            return;
        }

        bool stable = false, beta = false;
        foreach (var fid in active)
        {
            if (fid == HaspFeatures.FEATURE_STABLE) stable = true;
            if (fid == HaspFeatures.FEATURE_BETA) beta = true;
        }
        Console.WriteLine($"✅ Feature STABLE (1): {stable}");
        Console.WriteLine($"✅ Feature BETA (3): {beta}");
    }

    internal void TestIsFeatureActive()
    {
        Console.WriteLine("\n=== TestIsFeatureActive ===");
        bool stable = HaspReader.IsFeatureActive(HaspFeatures.FEATURE_STABLE);
        bool beta = HaspReader.IsFeatureActive(HaspFeatures.FEATURE_BETA);

        Console.WriteLine($"FEATURE_STABLE (1): {stable}");
        Console.WriteLine($"FEATURE_BETA (3): {beta}");

        if (!stable && !beta)
        {
            Console.WriteLine("⚠️ WARNING: Neither STABLE nor BETA feature is active.");
        }
        else
        {
            Console.WriteLine($"✅ License active: STABLE={stable}, BETA={beta}");
        }
    }

    internal async Task TestGetKeyId()
    {
        Console.WriteLine("\n=== TestGetKeyId (async) ===");
        var keyId = await HaspReader.GetKeyIdAsync();
        if (string.IsNullOrWhiteSpace(keyId))
        {
            Console.WriteLine("⚠️ WARNING: Could not retrieve Key ID. Check:");
            Console.WriteLine("  1. Sentinel LDK running on localhost:1947");
            Console.WriteLine("  2. Endpoint is accessible");
            Console.WriteLine("  3. HASP key is detected and vendor code matches");
        }
        else
        {
            Console.WriteLine($"✅ Key ID retrieved: {keyId}");
        }
    }

    internal void TestGetKeyTime()
    {
        Console.WriteLine("\n=== TestGetKeyTime ===");
        var keyTime = HaspReader.GetKeyTime();
        if (keyTime.HasValue)
        {
            Console.WriteLine($"✅ Key time: {keyTime:yyyy-MM-dd HH:mm:ss}");
            // Compared with UtcNow, so the gap is near zero only if the key time is in UTC.
            double diff = Math.Abs((DateTime.UtcNow - keyTime.Value).TotalSeconds);
            Console.WriteLine($"   (Difference from system time: {diff:F1}s)");
        }
        else
        {
            Console.WriteLine("⚠️ WARNING: Could not retrieve key time.");
        }
    }
}
