namespace GarveVan.Hasp;

/// <summary>
/// IsExpired comes from the key's ex/unusable flags, not from the date.
/// </summary>
internal record HaspLicensedFeature(
    int    Fid,               // feature ID numerico (1, 3, …)
    bool   IsExpired,          // false = attivo, true = scaduto
    string ExpirationDisplay); // "—" = permanente, altrimenti stringa di scadenza
