using System.Reflection;

namespace GarveVan.Updates;

/// <summary>
/// Utility per l'auto-update del plugin GarveVan stesso.
/// <see cref="OwnVersion"/> legge la InformationalVersion embed-data dall'assembly (preferita)
/// con fallback su <see cref="Version"/>; fonte di verità il tag git di release.
/// <see cref="ShouldSkip"/> blocca auto-download se la versione disponibile non è strettamente
/// superiore a quella embed-data nel .rhp in esecuzione — indipendente da qualsiasi cache su disco.
/// </summary>
internal static class SelfUpdateGuard
{
    internal static string? OwnVersion(Assembly assembly)
    {
        var info = assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;

        // The fallback applies only when the attribute is absent, not when it is present but
        // empty.
        if (info == null)
            info = assembly.GetName().Version?.ToString();

        // A null or blank result makes ShouldSkip allow the update rather than block it.
        if (string.IsNullOrWhiteSpace(info))
            return null;

        // Rimuove eventuale build-metadata ("+sha") che VersionCompare non gestisce
        var plusIdx = info.IndexOf('+');
        // Example: "1.4.2+abc123" becomes "1.4.2".
        return plusIdx >= 0 ? info[..plusIdx] : info;
    }

    /// <summary>
    /// Ritorna <c>true</c> quando l'auto-update non deve procedere: la versione disponibile
    /// non è strettamente superiore alla versione embed-data nell'assembly in esecuzione.
    /// </summary>
    internal static bool ShouldSkip(string? availableVersion, string? ownVersion)
    {
        // Nessuna versione embed-data (dev build senza stamp) → procedi senza bloccare.
        if (string.IsNullOrEmpty(ownVersion)) return false;

        // Skip quando available <= own (non strettamente maggiore).
        return !VersionCompare.IsNewer(availableVersion, ownVersion);
    }
}
