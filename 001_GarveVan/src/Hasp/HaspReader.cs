using GarveVan.Logging;
using GarveVan.V2C;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace GarveVan.Hasp;

internal static class HaspReader
{
    /// <summary>
    /// One shared client serves every call. Its 5-second timeout shows up as a
    /// TaskCanceledException, which GetKeyIdAsync logs as a timeout.
    /// </summary>
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(5) };

    // ─── API pubblica ────────────────────────────────────────────────────────

    /// <summary>
    /// Restituisce gli ID delle feature attive su tutte le chiavi Sentinel visibili, ordinati e senza duplicati.
    /// Due passaggi: lista delle chiavi (SentinelHelper) → feature di ciascuna chiave (HaspFeatureReader).
    /// </summary>
    internal static async Task<IReadOnlyList<int>> GetActiveFeaturesAsync()
    {
        // SortedSet sorts and removes duplicates across keys. For example, key A with features {3,
        // 1} and key B with {1} give [1, 3].
        var allIds = new SortedSet<int>();

        try
        {
            // Passaggio 1 — chiavi visibili.
            List<HaspKey> keys = await SentinelHelper.GetKeysAsync().ConfigureAwait(false);
            foreach (HaspKey key in keys)
            {
                // Passaggio 2 — feature della chiave.
                IReadOnlyList<HaspLicensedFeature> features = await HaspFeatureReader.GetFeaturesAsync(key.HaspId).ConfigureAwait(false);
                foreach (HaspLicensedFeature f in features)
                    allIds.Add(f.Fid);
            }
        }
        catch (Exception ex)
        {
            // A failure partway through is not rethrown. The IDs gathered before it are still
            // logged and returned, so a partial list can come back instead of an empty one.
            Logger.Error("HaspReader.GetActiveFeaturesAsync: errore.", ex);
        }

        Logger.Info($"HaspReader: active features detected = [{string.Join(", ", allIds)}]");
        return [.. allIds];
    }

    /// <summary>
    /// Vista sincrona di <see cref="GetActiveFeaturesAsync"/>. Ritorna la lista vuota in caso di errore.
    /// </summary>
    internal static IReadOnlyList<int> GetActiveFeatures()
    {
        try
        {
            // Dispatch su thread pool: la continuation non riprende sul SynchronizationContext del
            // chiamante, così un GetResult() invocato dal thread UI non resta bloccato.
            return Task.Run(GetActiveFeaturesAsync).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            Logger.Error("HaspReader.GetActiveFeatures: errore.", ex);
            return [];
        }
    }

    /// <summary>
    /// Verifica se una specifica feature è attiva.
    /// </summary>
    /// <param name="featureId">ID feature (es. <see cref="HaspFeatures.FEATURE_STABLE"/>).</param>
    internal static bool IsFeatureActive(int featureId)
    {
        try
        {
            // Every call queries the driver again, and nothing is cached between calls.
            IReadOnlyList<int> active = GetActiveFeatures();
            // The name is used only for the log. Unknown IDs are still looked up.
            string name = featureId switch
            {
                HaspFeatures.FEATURE_STABLE => "STABLE",
                HaspFeatures.FEATURE_BETA   => "BETA",
                _                           => "UNKNOWN"
            };
            bool isActive = active.Contains(featureId);
            Logger.Info($"HaspReader: feature {name} ({featureId}) = {isActive}");
            return isActive;
        }
        catch (Exception ex)
        {
            Logger.Error($"HaspReader.IsFeatureActive({featureId}): errore.", ex);
            return false;
        }
    }

    /// <summary>
    /// Orario della chiave: non disponibile, restituisce sempre null.
    /// </summary>
    internal static DateTime? GetKeyTime()
    {
        try { return null; }
        catch (Exception ex)
        {
            Logger.Error("HaspReader.GetKeyTime: errore.", ex);
            return null;
        }
    }

    // ─── Key ID (composer .v2c) ──────────────────────────────────────────────

    /// <summary>
    /// ID della prima chiave del vendor <see cref="VENDOR_ID"/> con tipo diverso da "placeholder".
    /// Restituisce null se il driver Sentinel non risponde o nessuna chiave corrisponde.
    /// </summary>
    internal static async Task<string?> GetKeyIdAsync()
    {
        try
        {
            return ParseFirstKeyId(await _http.GetStringAsync(SENTINEL_KEY_ENDPOINT).ConfigureAwait(false));
        }
        catch (HttpRequestException ex) when (ex.InnerException is SocketException { SocketErrorCode: SocketError.ConnectionRefused })
        {
            Logger.Warning("HaspReader: driver Sentinel LDK non attivo (connessione rifiutata).");
            return null;
        }
        catch (TaskCanceledException)
        {
            Logger.Warning("HaspReader: timeout lettura chiave HASP.");
            return null;
        }
        catch (Exception ex)
        {
            Logger.Error("HaspReader.GetKeyIdAsync: errore.", ex);
            return null;
        }
    }

    /// <summary>Endpoint locale del driver Sentinel con l'elenco delle chiavi.</summary>
    private const string SENTINEL_KEY_ENDPOINT = "http://localhost:1947/_int_/tab_dev.html";

    /// <summary>Vendor Id Smart 3D.</summary>
    private const string VENDOR_ID = "89975";

    private static string? ParseFirstKeyId(string raw)
    {
        try
        {
            int start = raw.IndexOf('{');
            int end   = raw.LastIndexOf("/*", StringComparison.Ordinal);
            if (start < 0 || end <= start) return null;

            string json = raw.Substring(start, end - start).TrimEnd().TrimEnd(',');
            using JsonDocument doc = JsonDocument.Parse("[" + json + "]");
            foreach (JsonElement el in doc.RootElement.EnumerateArray())
            {
                // The first element in the driver's order that passes every filter wins. An
                // element with a blank haspid is skipped, and the search moves on to the next one.
                if (!el.TryGetProperty("ven",   out JsonElement ven)  || ven.GetString() != VENDOR_ID) continue;
                if (!el.TryGetProperty("typ",   out JsonElement typ)  || typ.GetString() == "placeholder") continue;
                if (!el.TryGetProperty("haspid", out JsonElement hid)) continue;
                string? id = hid.GetString();
                if (!string.IsNullOrWhiteSpace(id)) return id;
            }
            return null;
        }
        catch (JsonException ex)
        {
            Logger.Warning("HaspReader: formato risposta Sentinel inatteso: " + ex.Message);
            return null;
        }
    }
}
