using GarveVan.Logging;

namespace GarveVan.V2C;

/// <summary>
/// Aggiornamento automatico licenze HASP a runtime dal server licenze.
/// La sequenza è in <see cref="LicenseUpdateCore"/>.
/// </summary>
internal static class LicenseAutoUpdater {

	/// <summary>
	/// The store file is created lazily, next to the log file, on first use.
	/// </summary>
	private static readonly Lazy<AppliedV2cStore> _store = new(() =>
		new AppliedV2cStore(Path.Combine(Path.GetDirectoryName(Logger.LogFilePath)!, "applied-v2c.json")));

	/// <param name="keys">chiavi HASP fisiche rilevate.</param>
	/// <param name="log">livello (OK/INFO/ERROR/WARN) + messaggio.</param>
	internal static Task<LicenseUpdateSummary> RunAsync(
			IEnumerable<HaspKey> keys,
			CancellationToken ct = default,
			Action<string, string>? log = null)
	{
		var io = new LicenseUpdateIo {
			// adapter → LicenseServerClientAdapter; 404 → null, errore transiente → eccezione
			GetPending = (haspId, token) => LicenseServerClientAdapter.GetPendingAsync(haspId, token),

			// L'API HASP accetta solo percorsi: l'archivio viene scritto in un file
			// temporaneo locale, applicato e cancellato subito dopo (try/finally).
			Apply = ApplyViaTempFileAsync,

			Confirm = (haspId, file, note) => LicenseServerClientAdapter.ConfirmLicenseAsync(haspId, file, note),
			ReportError = (haspId, msg, file) => LicenseServerClientAdapter.ReportErrorAsync(haspId, msg, file),
			Store = _store.Value,
			Log = (level, msg) => {
				// Any other level, including OK and WARN, is logged as a warning.
				if (level == "INFO")
					 Logger.Info(msg);
				else if (level == "ERROR")
					 Logger.Error(msg);
				else
					 Logger.Warning(msg);
				// The caller's callback sees every message, after the logger.
				log?.Invoke(level, msg);
			}
		};
		// Only the HASP IDs are passed on. The list is materialized once, so the keys enumerable
		// is iterated only here.
		return LicenseUpdateCore.RunAsync(keys.Select(k => k.HaspId).ToList(), io, ct);
	}

	/// <summary>
	/// Scrive i byte V2C in un file temporaneo, lo applica tramite
	/// <see cref="V2CApplyOrchestrator"/> e lo cancella nel finally.
	/// </summary>
	private static async Task<V2CApplyResult> ApplyViaTempFileAsync(string haspId, byte[] bytes, CancellationToken ct) {
		// The GUID keeps concurrent applies for the same key from writing to the same path.
		var temp = Path.Combine(Path.GetTempPath(), $"v2c_{haspId}_{Guid.NewGuid():N}.v2c");
		try {
			await File.WriteAllBytesAsync(temp, bytes, ct).ConfigureAwait(false);
			return await V2CApplyOrchestrator.ApplyAsync(temp, ct).ConfigureAwait(false);
		} finally {
			// A failed delete is ignored, so it never replaces the apply result or exception.
			try { File.Delete(temp); } catch { /* best-effort */ }
		}
	}
}
