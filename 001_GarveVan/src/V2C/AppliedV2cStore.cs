using System.Text.Json;

namespace GarveVan.V2C {

	/// <summary>
	/// Registro locale persistente degli hash dei V2C applicati, indicizzato per HASP ID.
	/// Se il file non è leggibile, si riparte da zero.
	/// </summary>
	internal sealed class AppliedV2cStore {
		/// <summary>
		/// At most 20 hashes are kept per key. On the 21st distinct hash, the oldest one (index 0)
		/// is dropped first.
		/// </summary>
		private const int KEEP_PER_KEY = 20;

		private readonly string _path;
		private readonly object _lock = new();

		public AppliedV2cStore(string path) => _path = path;

		public bool Has(string haspId, string hash) {
			lock (_lock) {
				// Every call reloads the file, so there is no in-memory state. The lock only
				// serializes callers that share this instance.
				return Load().TryGetValue(haspId, out var list)
				       && list.Contains(hash, StringComparer.OrdinalIgnoreCase);
			}
		}

		public void Add(string haspId, string hash) {
			lock (_lock) {
				var store = Load();
				if (!store.TryGetValue(haspId, out var list)) store[haspId] = list = [];
				if (!list.Contains(hash, StringComparer.OrdinalIgnoreCase)) list.Add(hash);
				if (list.Count > KEEP_PER_KEY) list.RemoveRange(0, list.Count - KEEP_PER_KEY); // FIFO semplice
				try {
					Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
					// Write failures are swallowed. The hash is then not remembered, and the same
					// update may be applied again on a later run.
					File.WriteAllText(_path, JsonSerializer.Serialize(store));
				} catch { /* best-effort */ }
			}
		}

		private Dictionary<string, List<string>> Load() {
			try {
				if (File.Exists(_path))
					return JsonSerializer.Deserialize<Dictionary<string, List<string>>>(File.ReadAllText(_path)) ?? new();
			} catch { /* file corrotto: riparti da zero */ }
			// A missing, unreadable or unparsable file yields an empty store.
			return new Dictionary<string, List<string>>();
		}
	}
}
