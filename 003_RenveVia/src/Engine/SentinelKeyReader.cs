using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Win32;
using RenveVia.Logging;

namespace RenveVia.Engine;

/// <summary>
/// Esito della lettura delle chiavi fisiche dal Sentinel LM. Distingue tre stati di errore
/// operativi diversi, cosi' la UI puo' dare un messaggio mirato invece di un generico "nessuna chiave".
/// </summary>
internal enum KeyReadStatus
{
    /// <summary>Almeno una chiave 89975 trovata.</summary>
    Ok,

    /// <summary>Sentinel LM raggiungibile, run-time installato, ma nessuna chiave inserita o rilevata.</summary>
    NoKeys,

    /// <summary>Il servizio "hasplms" (Sentinel LDK run-time) non e' installato sulla macchina.</summary>
    DriverNotInstalled,

    /// <summary>Il servizio esiste ma non risponde su localhost:1947 (spento o porta occupata).</summary>
    LmUnreachable,

    /// <summary>Il servizio risponde ma il formato della risposta non e' quello atteso.</summary>
    InvalidResponse,
}

/// <summary>Chiave fisica letta dal Sentinel LM (solo vendor 89975).</summary>
internal sealed record HaspKey(string HaspId, string Type);

/// <summary>Esito della lettura: stato, chiavi trovate ed eventuale dettaglio dell'errore.</summary>
internal sealed record KeyReadResult(KeyReadStatus Status, List<HaspKey> Keys, string? Detail);

/// <summary>
/// Legge le chiavi fisiche (soft e hardware) via HTTP da http://localhost:1947/_int_/tab_dev.html,
/// filtrando SOLO le chiavi con ven == 89975 (Vendor ID Autodesk).
/// </summary>
internal static class SentinelKeyReader
{
    /// <summary>
    /// The page is read as text, not as an HTML document: ParseKeys extracts a JSON fragment from
    /// it.
    /// </summary>
    private const string SENTINEL_URL = "http://localhost:1947/_int_/tab_dev.html";

    /// <summary>Vendor ID Autodesk dello Sentinel LDK (AEC). Unico vendor ammesso.</summary>
    private const string VENDOR_ID = "89975";

    /// <summary>Chiave di registry del servizio del runtime Sentinel LDK.</summary>
    private const string LM_SERVICE_KEY = @"SYSTEM\CurrentControlSet\Services\hasplms";

    // Timeout stretto: e' un servizio locale.
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(5) };

    // -----------------------------------------------------------------------
    // Punto d'ingresso: HTTP GET verso il Sentinel LM locale
    // -----------------------------------------------------------------------
    public static async Task<KeyReadResult> GetKeysAsync()
    {
        string raw;
        try
        {
            using var response = await _http.GetAsync(SENTINEL_URL).ConfigureAwait(false);
            // A non-2xx answer is reported as unreachable, not as an invalid response, because no
            // body is read.
            if (!response.IsSuccessStatusCode)
            {
                string msg = $"Sentinel License Manager ha risposto HTTP {(int)response.StatusCode}.";
                Logger.Warning(msg);
                return new KeyReadResult(KeyReadStatus.LmUnreachable, [], msg);
            }
            // The body is read inside the try, so a failure while reading is classified like a
            // connection failure.
            raw = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        }
        catch (Exception ex) when (HaspLmUploader.IsConnectionIssue(ex))
        {
            // The registry is checked only after a connection failure. An unreadable registry
            // counts as installed, which yields LmUnreachable.
            if (!IsLmServiceInstalled())
            {
                Logger.Error("Sentinel LDK run-time non installato (servizio hasplms assente).", ex);
                return new KeyReadResult(KeyReadStatus.DriverNotInstalled, [], ex.Message);
            }
            Logger.Error("Sentinel License Manager non raggiungibile su localhost:1947.", ex);
            return new KeyReadResult(KeyReadStatus.LmUnreachable, [], ex.Message);
        }
        catch (Exception ex)
        {
            Logger.Error("Errore di comunicazione con Sentinel License Manager.", ex);
            return new KeyReadResult(KeyReadStatus.LmUnreachable, [], ex.Message);
        }

        // Parsing stays outside the try so that JSON errors become InvalidResponse in ParseKeys
        // instead of LmUnreachable.
        return ParseKeys(raw);
    }

    // -----------------------------------------------------------------------
    // HELPERS
    // -----------------------------------------------------------------------

    /// <summary>
    /// True se il servizio del runtime Sentinel LDK e' installato su questa macchina. Non lo
    /// avvia. Se il registry non e' leggibile restituisce true.
    /// </summary>
    private static bool IsLmServiceInstalled()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(LM_SERVICE_KEY);
            return key is not null;
        }
        catch
        {
            return true; // se non riesco a leggere il registry, non allarmo l'utente
        }
    }

    // Separa "il Sentinel LM ha risposto ma non ci sono chiavi" da "risposta non leggibile".
    internal static KeyReadResult ParseKeys(string raw)
    {
        var keys = new List<HaspKey>();

        // Prendiamo il testo dalla prima '{' fino all'ultimo '/*' (o alla fine) e lo parsiamo
        // come array JSON di dispositivi.
        int brace = raw.IndexOf('{');
        if (brace < 0)
        {
            // No '{' but the device-list marker is present: the service answered with an empty
            // list, so this is NoKeys, not an invalid response.
            if (raw.Contains("JSON:devices", StringComparison.Ordinal))
            {
                Logger.Warning("Sentinel License Manager: nessun dispositivo elencato.");
                return new KeyReadResult(KeyReadStatus.NoKeys, keys, null);
            }
            Logger.Warning("Sentinel License Manager: risposta non riconosciuta (nessun elenco dispositivi).");
            return new KeyReadResult(KeyReadStatus.InvalidResponse, keys, "risposta non riconosciuta");
        }

        int budget = raw.LastIndexOf("/*", StringComparison.Ordinal);
        if (budget <= brace) budget = raw.Length;
        string block = raw.Substring(brace, budget - brace).TrimEnd().TrimEnd(',');

        try
        {
            using var doc = JsonDocument.Parse("[" + block + "]");
            foreach (var dev in doc.RootElement.EnumerateArray())
            {
                // Non-object entries are skipped without failing the whole response.
                if (dev.ValueKind != JsonValueKind.Object) continue;

                // Filtro vendor: solo chiavi 89975
                if (!dev.TryGetProperty("ven", out var venProp)) continue;
                if (venProp.ValueKind != JsonValueKind.String) continue;
                if (venProp.GetString() != VENDOR_ID) continue;

                // Escludi placeholder (chiave non ancora letta)
                if (!dev.TryGetProperty("typ", out var typeProp)) continue;
                // A "typ" that is not a JSON string makes GetString throw, and the catch below
                // turns the whole response into InvalidResponse.
                if (typeProp.GetString() == "placeholder") continue;

                // L'haspid puo' arrivare come stringa o come numero.
                if (!dev.TryGetProperty("haspid", out var idProp)) continue;
                // For a String kind GetString is never null. A numeric id keeps its literal text,
                // e.g. 123 becomes "123".
                string id = idProp.ValueKind == JsonValueKind.String ? idProp.GetString()! : idProp.GetRawText();
                // The fallback applies only when "typ" is JSON null.
                string type = typeProp.GetString() ?? "HASP";

                // Blank ids are dropped, and duplicate ids are kept.
                if (!string.IsNullOrWhiteSpace(id))
                    keys.Add(new HaspKey(id, type));
            }
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            Logger.Warning("Formato risposta Sentinel inatteso: " + ex.Message);
            return new KeyReadResult(KeyReadStatus.InvalidResponse, keys, ex.Message);
        }

        // A list that parsed correctly but has no matching vendor key gives the same NoKeys as an
        // empty listing.
        if (keys.Count == 0)
        {
            Logger.Warning("Nessuna chiave HASP con vendor ID 89975 rilevata.");
            return new KeyReadResult(KeyReadStatus.NoKeys, keys, null);
        }

        return new KeyReadResult(KeyReadStatus.Ok, keys, null);
    }

}
