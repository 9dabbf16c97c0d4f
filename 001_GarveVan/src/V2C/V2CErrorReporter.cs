using GarveVan.Logging;

namespace GarveVan.V2C {

	/// <summary>
	/// Ultimo errore di applicazione V2C della sessione: registrato nel log quando avviene,
	/// e chiuso quando un V2C successivo va a buon fine.
	/// </summary>
	internal sealed class V2CErrorReporter {
		public static V2CErrorReporter Instance { get; } = new();

		private readonly object _lock = new();
		private string? _kind;

		private V2CErrorReporter() { }

		/// <param name="kind">categoria (es. HaspLmUnreachable, ApplyFailed).</param>
		public void RecordError(string kind, string? message) {
			lock (_lock) {
				_kind = kind;
				Logger.Warning($"V2CErrorReporter: errore {kind}: {message}");
			}
		}

		/// <summary>Nothing is logged when no error is open.</summary>
		public void Clear() {
			lock (_lock) {
				if (_kind == null) return;
				Logger.Info($"V2CErrorReporter: errore {_kind} risolto.");
				_kind = null;
			}
		}
	}
}
