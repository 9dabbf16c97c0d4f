using GarveVan.V2C;

namespace GarveVan.V2C;

/// <summary>
/// Dipendenze iniettabili del flusso di aggiornamento.
/// A runtime sono collegate a LicenseServerClientAdapter
/// (GET/confirm/error) e V2CApplyOrchestrator.
/// </summary>
internal sealed class LicenseUpdateIo {
	/// <summary>null = nessuna licenza pendente (404); eccezione = errore transiente.</summary>
	public Func<string, CancellationToken, Task<PendingLicense?>> GetPending {
		get;
		init;
	}

	/// <summary>
	/// This receives the HASP ID and the raw .v2c bytes.
	/// </summary>
	public Func<string, byte[], CancellationToken, Task<V2CApplyResult>> Apply {
		get;
		init;
	}

	/// <summary>
	/// The arguments are HASP ID, filename, note. ReportError has the same shape but takes HASP ID,
	/// message, filename, so keep the order straight.
	/// </summary>
	public Func<string, string, string?, Task> Confirm {
		get;
		init;
	}

	public Func<string, string, string?, Task> ReportError {
		get;
		init;
	}

	public AppliedV2cStore Store {
		get;
		init;
	}

	/// <summary>
	/// The default no-op lets Log be called without a null check.
	/// </summary>
	public Action<string, string> Log {
		get;
		init;
	} = (_, _) => { };
}
