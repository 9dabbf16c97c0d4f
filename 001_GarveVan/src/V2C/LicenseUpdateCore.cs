using System.Security.Cryptography;

namespace GarveVan.V2C {

	/// <summary>
	/// Sequenza di aggiornamento licenze per chiave, indipendente da HTTP e HASP: tutto passa da
	/// <see cref="LicenseUpdateIo"/>. Per ogni chiave: licenza pendente → applicazione → conferma
	/// al server, finché il server non ha più nulla o si verifica un errore.
	/// </summary>
	internal static class LicenseUpdateCore {
		internal const string NOTE_ALREADY_APPLIED = "Licenza già applicata alla chiave.";
		internal const string NOTE_APPLIED = "Licenza applicata con successo.";

		/// <summary>
		/// Keys are processed one at a time. Only an unreachable License Manager ends the whole run;
		/// the keys after it get no result. Cancellation stops the run and returns what was done.
		/// </summary>
		internal static async Task<LicenseUpdateSummary> RunAsync(IReadOnlyList<string> haspIds, LicenseUpdateIo io, CancellationToken ct) {
			var results = new List<KeyLicenseResult>();

			foreach (var haspId in haspIds) {
				int applied = 0, already = 0;
				var errors = new List<string>();
				string? serverError = null;
				// The server may hand back the same file when a confirmation was lost: a repeated
				// name ends the loop for this key.
				var tried = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

				try {
					while (true) {
						PendingLicense? pending;
						try {
							pending = await io.GetPending(haspId, ct).ConfigureAwait(false);
						} catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested) {
							io.Log("WARN", $"Licenze: errore server per {haspId}: {ex.Message}");
							serverError = ex.Message;
							await TryReport(io, haspId, ex.Message, null).ConfigureAwait(false);
							break;
						}

						if (pending is null) {
							io.Log("INFO", $"Licenze: nessun aggiornamento pendente per {haspId}.");
							break;
						}
						if (!tried.Add(pending.Filename)) {
							io.Log("WARN", $"Licenze: {pending.Filename} già tentato per {haspId}, interruzione.");
							break;
						}

						// A file applied before (same bytes) is not sent to the key again; the server
						// is told, so it stops offering it.
						string hash = Hash(pending.Bytes);
						if (io.Store.Has(haspId, hash)) {
							io.Log("INFO", $"Licenze: {pending.Filename} già applicato in precedenza a {haspId}.");
							await TryConfirm(io, haspId, pending.Filename, NOTE_ALREADY_APPLIED).ConfigureAwait(false);
							already++;
							continue;
						}

						V2CApplyResult result;
						try {
							result = await io.Apply(haspId, pending.Bytes, ct).ConfigureAwait(false);
						} catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested) {
							io.Log("ERROR", $"Licenze: errore inatteso applicando {pending.Filename} a {haspId}: {ex.Message}");
							errors.Add(ex.Message);
							await TryReport(io, haspId, ex.Message, pending.Filename).ConfigureAwait(false);
							break;
						}

						if (result.IsUnreachable) {
							io.Log("ERROR", "Licenze: HASP LM non raggiungibile, interruzione: " + result.ErrorMessage);
							errors.Add(result.ErrorMessage ?? string.Empty);
							results.Add(new KeyLicenseResult(haspId, applied, already, errors, serverError));
							return new LicenseUpdateSummary(results, true, result.ErrorMessage);
						}
						if (!result.Success) {
							io.Log("ERROR", $"Licenze: {pending.Filename} rifiutato per {haspId}: {result.ErrorMessage}");
							errors.Add(result.ErrorMessage ?? string.Empty);
							await TryReport(io, haspId, result.ErrorMessage ?? string.Empty, pending.Filename).ConfigureAwait(false);
							break;
						}

						io.Store.Add(haspId, hash);
						var note = result.AlreadyApplied ? NOTE_ALREADY_APPLIED : result.SuccessMessage ?? NOTE_APPLIED;
						await TryConfirm(io, haspId, pending.Filename, note).ConfigureAwait(false);
						if (result.AlreadyApplied) already++;
						else applied++;
						io.Log("OK", $"Licenze: {pending.Filename} {(result.AlreadyApplied ? "già presente" : "applicato")} su {haspId}.");
					}
				} catch (OperationCanceledException) when (ct.IsCancellationRequested) {
					io.Log("WARN", $"Licenze: tempo scaduto durante {haspId}, interruzione.");
					results.Add(new KeyLicenseResult(haspId, applied, already, errors, serverError));
					return new LicenseUpdateSummary(results, false, null);
				}

				results.Add(new KeyLicenseResult(haspId, applied, already, errors, serverError));
			}

			return new LicenseUpdateSummary(results, false, null);
		}

		private static string Hash(byte[] bytes) {
			using var sha = SHA256.Create();
			return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", string.Empty);
		}

		/// <summary>A failed confirmation is only logged: the licence is on the key all the same.</summary>
		private static async Task TryConfirm(LicenseUpdateIo io, string haspId, string filename, string note) {
			try { await io.Confirm(haspId, filename, note).ConfigureAwait(false); }
			catch (Exception ex) { io.Log("WARN", $"Licenze: conferma al server fallita per {haspId}: {ex.Message}"); }
		}

		/// <summary>Never throws, so a reporting failure cannot hide the original error.</summary>
		private static async Task TryReport(LicenseUpdateIo io, string haspId, string message, string? filename) {
			try { await io.ReportError(haspId, message, filename).ConfigureAwait(false); }
			catch (Exception ex) { io.Log("WARN", $"Licenze: segnalazione errore fallita per {haspId}: {ex.Message}"); }
		}
	}
}
