using System.Text.Json;
using GarveVan.Logging;

namespace GarveVan.V2C {

	/// <summary>Chiave HASP vista dal Sentinel License Manager (locale o di rete).</summary>
	internal sealed record HaspKey(
		string HaspId,
		string Type,
		bool   IsLocal,
		string Hostname,
		string Ven,
		string FwVersion,
		string Ip,
		bool   Locked);

	/// <summary>
	/// Elenco delle chiavi del vendor 89975 dalla pagina dispositivi del Sentinel LM
	/// (http://localhost:1947/_int_/tab_dev.html), la stessa che legge HaspReader.
	/// </summary>
	internal static class SentinelHelper {
		private const string SENTINEL_DEV_URL = "http://localhost:1947/_int_/tab_dev.html";
		private const string VENDOR_ID = "89975";

		private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(5) };

		/// <summary>
		/// Never throws: a License Manager that does not answer, or an unreadable page, gives an
		/// empty list, which the callers treat as "no key".
		/// </summary>
		internal static async Task<List<HaspKey>> GetKeysAsync() {
			try {
				var raw = await _http.GetStringAsync(SENTINEL_DEV_URL).ConfigureAwait(false);
				return ParseKeys(raw);
			} catch (Exception ex) {
				Logger.Warning("SentinelHelper: lettura chiavi HASP fallita: " + ex.Message);
				return [];
			}
		}

		/// <summary>
		/// The device records sit between the first "{" and the last "/*" of the page. Placeholder
		/// records (a key not read yet) and other vendors are skipped.
		/// </summary>
		internal static List<HaspKey> ParseKeys(string raw) {
			var keys = new List<HaspKey>();
			int start = raw.IndexOf('{');
			int end = raw.LastIndexOf("/*", StringComparison.Ordinal);
			if (start < 0) return keys;
			if (end <= start) end = raw.Length;

			try {
				using var doc = JsonDocument.Parse("[" + raw[start..end].TrimEnd().TrimEnd(',') + "]");
				foreach (var dev in doc.RootElement.EnumerateArray()) {
					if (dev.ValueKind != JsonValueKind.Object) continue;
					if (Text(dev, "ven") != VENDOR_ID) continue;
					string type = Text(dev, "typ");
					if (type == "placeholder") continue;
					string id = Text(dev, "haspid");
					if (string.IsNullOrWhiteSpace(id)) continue;

					// Local keys carry "Local" (or nothing) where a network key carries its address.
					string ip = Text(dev, "ip");
					string locked = Text(dev, "locked");
					keys.Add(new HaspKey(
						id,
						type.Length > 0 ? type : "HASP",
						ip.Length == 0 || ip == "Local",
						Text(dev, "host"),
						VENDOR_ID,
						Text(dev, "fw"),
						ip,
						locked == "1" || locked.Equals("true", StringComparison.OrdinalIgnoreCase)));
				}
			} catch (JsonException ex) {
				Logger.Warning("SentinelHelper: formato risposta Sentinel inatteso: " + ex.Message);
			}
			return keys;
		}

		/// <summary>A string or numeric field as text; empty when missing or of another kind.</summary>
		private static string Text(JsonElement el, string name) {
			if (!el.TryGetProperty(name, out var value)) return string.Empty;
			return value.ValueKind switch {
				JsonValueKind.String => value.GetString() ?? string.Empty,
				JsonValueKind.Number => value.GetRawText(),
				_ => string.Empty
			};
		}
	}
}
