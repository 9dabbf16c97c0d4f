using System.Net;
using System.Net.Http.Json;
using RenveVia.Logging;

namespace RenveVia.Engine;

/// <summary>Licenza pendente scaricata dal server: nome file e contenuto .v2c.</summary>
internal sealed record PendingLicense(string Filename, byte[] FileBytes);

/// <summary>
/// Client del server licenze. GET del .v2c pendente (404 = nessuno), PUT di conferma,
/// POST di segnalazione errore.
/// </summary>
internal static class LicenseServerClient
{
    private const string SERVER_API_BASE = "https://licenses.example/api/license";

    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>null = nessuna licenza pendente; eccezione = errore del server o di rete.</summary>
    public static async Task<PendingLicense?> GetPendingLicenseAsync(string haspId)
    {
        try
        {
            using var response = await _http.GetAsync(KeyUrl(haspId)).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.NotFound)
                return null;
            if (!response.IsSuccessStatusCode)
                throw new InvalidOperationException($"Errore server: HTTP {(int)response.StatusCode}.");

            var disposition = response.Content.Headers.ContentDisposition;
            string filename = CheckFilename(disposition?.FileNameStar ?? disposition?.FileName, haspId);
            byte[] bytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            Logger.Info($"Server licenze: scaricato {filename} ({bytes.Length} byte) per {haspId}.");
            return new PendingLicense(filename, bytes);
        }
        catch (Exception ex) when (HaspLmUploader.IsConnectionIssue(ex) || ex is IOException)
        {
            throw new InvalidOperationException("Server licenze non raggiungibile. Verificare la connessione.", ex);
        }
    }

    /// <summary>Il nome dato dal server diventa un nome file locale: solo un nome .v2c, senza percorsi.</summary>
    internal static string CheckFilename(string? raw, string haspId)
    {
        string? name = raw?.Trim().Trim('"').Trim();
        if (string.IsNullOrWhiteSpace(name))
            name = haspId + ".v2c";
        name = Path.GetFileName(name!.Replace('\\', '/'));
        if (string.IsNullOrWhiteSpace(name) || name == "." || name == ".."
            || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            || !name.EndsWith(".v2c", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Il server ha restituito un nome di file non valido.");
        return name;
    }

    /// <summary>Conferma l'applicazione. Lancia un'eccezione se il server non la registra.</summary>
    public static async Task ConfirmLicenseAsync(string haspId, string filename, string? note)
    {
        object payload = string.IsNullOrWhiteSpace(note) ? new { filename } : new { filename, note };
        using var response = await _http.PutAsJsonAsync(KeyUrl(haspId), payload).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"Conferma non registrata dal server: HTTP {(int)response.StatusCode}.");
        Logger.Info($"Server licenze: licenza confermata ({haspId}, {filename}).");
    }

    /// <summary>Segnala un errore di applicazione. Non lancia eccezioni: la segnalazione è best effort.</summary>
    public static async Task ReportErrorAsync(string haspId, string? message, string? filename)
    {
        try
        {
            object payload = filename == null
                ? new { error = message }
                : new { error = message, filename };
            using var response = await _http.PostAsJsonAsync(KeyUrl(haspId) + "/error", payload).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                Logger.Warning($"Server licenze: segnalazione errore, risposta HTTP {(int)response.StatusCode}.");
        }
        catch (Exception ex)
        {
            Logger.Warning($"Server licenze: segnalazione errore fallita per {haspId}: {ex.Message}");
        }
    }

    private static string KeyUrl(string haspId) => $"{SERVER_API_BASE}/{Uri.EscapeDataString(haspId)}";
}
