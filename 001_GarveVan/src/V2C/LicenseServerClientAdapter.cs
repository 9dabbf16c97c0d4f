using System.Net;
using System.Net.Http.Json;
using GarveVan.Logging;

namespace GarveVan.V2C;

/// <summary>Licenza pronta da applicare (filename dal server + byte .v2c).</summary>
internal sealed record PendingLicense(string Filename, byte[] Bytes);

/// <summary>
/// All non-cancellation download failures and invalid filenames surface as this type.
/// </summary>
internal sealed class LicenseServerException : Exception {
	public LicenseServerException(string message) : base(message) { }
}

/// <summary>Esito del flusso di aggiornamento per una singola chiave (esito parziale).</summary>
internal sealed record KeyLicenseResult(
	string         HaspId,
	/// <summary>Licenze appena applicate alla chiave.</summary>
	int            Applied,
	/// <summary>Licenze già presenti sulla chiave (applicazione saltata).</summary>
	int            Already,
	IReadOnlyList<string> Errors,
	/// <summary>Avviso del server relativo alla chiave (messaggio libero).</summary>
	string? ServerError);

internal sealed record LicenseUpdateSummary(
	IReadOnlyList<KeyLicenseResult> Keys,
	bool           HaspLmUnreachable,
	string?        UnreachableMessage) {
	public bool AnyApplied => Keys.Any(k => k.Applied > 0);
	/// <summary>
	/// Server warnings count as errors even when no apply error occurred.
	/// </summary>
	public bool AnyError   => Keys.Any(k => k.Errors.Count > 0 || k.ServerError != null);
}

/// <summary>
/// Client HTTP verso il server licenze. Usa <see cref="HttpClient"/> e l'API JSON standard.
/// GET del .v2c; 404 = nessuna licenza.
/// Le operazioni di conferma/errore non propagano eccezioni.
/// </summary>
internal static class LicenseServerClientAdapter {
	private const string SERVER_API_BASE = "https://licenses.example/api/license";

	/// <summary>
	/// One shared client is used. The 15 s timeout applies to every request, including confirm and
	/// error reports.
	/// </summary>
	private static readonly HttpClient _http = new() {
		Timeout = TimeSpan.FromSeconds(15)
	};

	static LicenseServerClientAdapter() {
		_http.DefaultRequestHeaders.Add("Accept", "application/json");
		var version = typeof(LicenseServerClientAdapter).Assembly.GetName().Version?.ToString() ?? "0.0.0.0";
		// This avoids header validation, so an unusual version string cannot throw inside the
		// static constructor and break the type.
		_http.DefaultRequestHeaders.TryAddWithoutValidation(
			"User-Agent", $"GarveVan/{version}");
	}

	// ===== Download licenza pendente =====

	/// <summary>
	/// Scarica la prossima licenza pendente.
	/// - null  → nessuna licenza pendente (404)
	/// - excpt → errore server, timeout o server non raggiungibile
	/// </summary>
	public static async Task<PendingLicense?> GetPendingAsync(string haspId, CancellationToken ct = default) {
		// Escaping keeps an ID with slashes or reserved characters from changing the URL path.
		var url = $"{SERVER_API_BASE}/{Uri.EscapeDataString(haspId)}";
		try {
			using var response = await _http.GetAsync(url, ct).ConfigureAwait(false);

			// 404 must be tested before the success check, because it means "nothing pending", not
			// an error.
			if (response.StatusCode == HttpStatusCode.NotFound) {
				Logger.Info($"LicenseServerClientAdapter: nessun aggiornamento per {haspId} (404).");
				return null; // nessuna licenza pendente
			}

			if (!response.IsSuccessStatusCode) {
				Logger.Warning($"LicenseServerClientAdapter: errore server HTTP {(int)response.StatusCode} per {haspId}.");
				throw new LicenseServerException($"Errore server: HTTP {(int)response.StatusCode}.");
			}

			// The encoded FileNameStar is preferred. The plain FileName is the fallback.
			var rawName = response.Content.Headers.ContentDisposition?.FileNameStar
			              ?? response.Content.Headers.ContentDisposition?.FileName;
			var filename = SanitizeFilename(rawName, haspId);

			var bytes = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
			Logger.Info($"LicenseServerClientAdapter: scaricato {filename} ({bytes.Length} bytes) per {haspId}.");
			return new PendingLicense(filename, bytes);
		} catch (OperationCanceledException) when (ct.IsCancellationRequested) {
			throw; // cancellazione voluta: propagata
		} catch (TaskCanceledException) {
			Logger.Warning($"LicenseServerClientAdapter: timeout per {haspId}.");
			throw new LicenseServerException("Timeout durante la connessione al server licenze.");
		} catch (Exception ex) when (ex is HttpRequestException or IOException) {
			Logger.Warning($"LicenseServerClientAdapter: server non raggiungibile per {haspId}: {ex.Message}");
			throw new LicenseServerException("Server licenze non raggiungibile. Verificare la connessione.");
		}
	}

	/// <summary>
	/// Valida il nome file fornito dal server prima di usarlo come nome file locale.
	/// Il nome è dato dal server, ma la rete non è affidabile per scelta.
	/// </summary>
	internal static string SanitizeFilename(string? raw, string haspId) {
		// Header values may arrive quoted, so surrounding quotes and spaces are stripped.
		var name = raw?.Trim().Trim('"').Trim();
		if (string.IsNullOrWhiteSpace(name))
			 name = haspId + ".v2c"; // fallback: usa l'HASP ID come nome

		// Solo il componente finale, niente percorsi.
		name = Path.GetFileName(name.Replace('/', '\\'));

		// After reduction to the last path component, "../x/a.v2c" becomes "a.v2c". A name without
		// a .v2c extension, or with invalid characters, throws.
		if (string.IsNullOrWhiteSpace(name) || name == "." || name == ".."
		    || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
		    || !name.EndsWith(".v2c", StringComparison.OrdinalIgnoreCase)) {
			Logger.Warning($"LicenseServerClientAdapter: filename non valido '{raw}' per {haspId}.");
			throw new LicenseServerException("Il server ha restituito un nome di file non valido.");
		}
		return name;
	}

	// ===== Conferma licenza =====

	/// <summary>
	/// Conferma al server che la licenza è stata applicata correttamente. Non propaga errori.
	/// </summary>
	public static async Task ConfirmLicenseAsync(string haspId, string filename, string? note = null) {
		var url = $"{SERVER_API_BASE}/{Uri.EscapeDataString(haspId)}";
		try {
			// A blank note is omitted from the JSON rather than sent empty.
			object payload = string.IsNullOrWhiteSpace(note)
				? new { filename }
				: new { filename, note };

			// No cancellation token is passed. The confirm runs until it completes or the client
			// timeout expires.
			using var response = await _http.PutAsJsonAsync(url, payload).ConfigureAwait(false);
			if (response.IsSuccessStatusCode)
				 Logger.Info($"LicenseServerClientAdapter: licenza confermata al server ({haspId}, {filename}).");
			else
				 Logger.Warning($"LicenseServerClientAdapter: conferma licenza, risposta HTTP {(int)response.StatusCode} ({haspId}).");
		} catch (Exception ex) {
			Logger.Warning($"LicenseServerClientAdapter: conferma licenza fallita ({haspId}): {ex.Message}");
		}
	}

	// ===== Segnalazione errore =====

	/// <summary>
	/// Segnala al server un errore di applicazione. Non propaga errori.
	/// </summary>
	public static async Task ReportErrorAsync(string haspId, string errorMessage, string? filename = null) {
		var url = $"{SERVER_API_BASE}/{Uri.EscapeDataString(haspId)}/error";
		try {
			object payload = filename == null
				? new { error = errorMessage }
				: new { error = errorMessage, filename };

			using var response = await _http.PostAsJsonAsync(url, payload).ConfigureAwait(false);
			if (response.IsSuccessStatusCode)
				 Logger.Info($"LicenseServerClientAdapter: errore segnalato per {haspId}.");
			else
				 Logger.Warning($"LicenseServerClientAdapter: segnalazione errore risposta HTTP {(int)response.StatusCode}.");
		} catch (Exception ex) {
			Logger.Warning($"LicenseServerClientAdapter.ReportErrorAsync: {ex.Message}");
		}
	}
}
