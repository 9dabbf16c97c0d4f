namespace GarveVan.Updates;

/// <summary>
/// Risultato della fusione multi-manifest: pacchetto risolto con versione,
/// URL .yak e fonte ("stable" o "beta").
/// </summary>
internal record PackageResolution(
    string PackageId,
    string Version,
    string YakUrl,
    string Source,
    int FeatureId);
