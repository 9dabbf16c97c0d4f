namespace GarveVan.Updates;

/// <summary>
/// Informazioni su un aggiornamento disponibile per un singolo pacchetto,
/// compreso lo stato di scadenza della licenza.
/// </summary>
internal record UpdateInfo(
    string PackageId,
    string CurrentVersion,
    string AvailableVersion,
    string YakUrl,
    string Source,
    bool IsNewInstall,
    bool IsExpired,
    string ExpirationDisplay);
