using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using RenveVia.Logging;

namespace RenveVia.Engine;

/// <summary>
/// Invia un file .v2c al servizio di amministrazione del Sentinel LM (localhost:1947), lo stesso
/// che SentinelKeyReader interroga, e traduce la risposta in <see cref="HaspLmUploadResult"/>.
/// </summary>
internal static class HaspLmUploader
{
    private const string CHECKIN_URL = "http://localhost:1947/_int_/checkin_file.html";

    /// <summary>Codici di stato del runtime Sentinel LDK che indicano un .v2c già presente sulla chiave.</summary>
    private const int HASP_UPDATE_TOO_OLD = 54;
    private const int HASP_UPDATE_ALREADY_ADDED = 65;

    // Servizio locale: timeout stretto, ma l'applicazione sulla chiave richiede qualche secondo.
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };

    private static readonly Regex StatusPattern = new(@"status\W{0,3}(\d+)", RegexOptions.IgnoreCase);

    public static async Task<HaspLmUploadResult> UploadAsync(string v2cFilePath, CancellationToken ct = default)
    {
        byte[] bytes = File.ReadAllBytes(v2cFilePath);
        using var form = new MultipartFormDataContent();
        form.Add(new ByteArrayContent(bytes), "check_in_file", Path.GetFileName(v2cFilePath));

        try
        {
            using var response = await _http.PostAsync(CHECKIN_URL, form, ct).ConfigureAwait(false);
            string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            return FromResponse((int)response.StatusCode, body);
        }
        catch (Exception ex) when (IsConnectionIssue(ex) && !ct.IsCancellationRequested)
        {
            Logger.Error("Sentinel License Manager non raggiungibile durante l'upload del .v2c.", ex);
            return HaspLmUploadResult.Unreachable("Sentinel License Manager non raggiungibile: " + ex.Message);
        }
    }

    /// <summary>Mappa la risposta HTTP del Sentinel LM: stato 0 = applicato, 54/65 = già applicato.</summary>
    internal static HaspLmUploadResult FromResponse(int httpStatus, string body)
    {
        if (httpStatus < 200 || httpStatus > 299)
            return HaspLmUploadResult.LmError(httpStatus, $"Sentinel License Manager ha risposto HTTP {httpStatus}.");

        Match match = StatusPattern.Match(body);
        if (!match.Success || !int.TryParse(match.Groups[1].Value, out int code))
            return HaspLmUploadResult.LmError(-2, "Risposta non riconosciuta dal Sentinel License Manager.");

        if (code == 0)
            return HaspLmUploadResult.Ok("Licenza applicata con successo.");
        if (code == HASP_UPDATE_TOO_OLD || code == HASP_UPDATE_ALREADY_ADDED)
            return HaspLmUploadResult.Already(code, "Licenza già applicata alla chiave.");
        return HaspLmUploadResult.LmError(code, $"Il Sentinel License Manager ha rifiutato il file (stato {code}).");
    }

    /// <summary>
    /// True quando l'eccezione (o una interna) indica che il servizio non c'è: connessione
    /// rifiutata, errore di rete o timeout.
    /// </summary>
    public static bool IsConnectionIssue(Exception ex)
    {
        for (Exception? e = ex; e is not null; e = e.InnerException)
        {
            if (e is HttpRequestException or SocketException or WebException
                or TaskCanceledException or TimeoutException)
                return true;
        }
        return false;
    }
}
