using System.Collections.Generic;
using GarveVan.Hasp;

namespace GarveVan.Updates;

/// <summary>
/// Confronto versioni e costruzione delle liste di aggiornamenti.
/// </summary>
internal static class UpdateChecker
{
    // Id della voce del manifest che rappresenta l'installer stesso: i suoi
    // aggiornamenti finiscono nella lista silenziosa.
    private const int FEATURE_ID_INSTALLER = 0;

    /// <summary>
    /// Genera due liste per i pacchetti licenziati: una da mostrare all'utente,
    /// una per l'aggiornamento silenzioso dell'installer stesso.
    /// Le voci senza feature di licenza corrispondente sono escluse.
    /// </summary>
    /// <param name="resolved">Pacchetti risolti dalla fusione multi-manifest.</param>
    /// <param name="installed">Pacchetti installati (package_name → versione).</param>
    /// <param name="licensedFeatures">Feature di licenza per featureID.</param>
    /// <param name="visible">Aggiornamenti da mostrare all'utente.</param>
    /// <param name="silent">Aggiornamenti silenziosi (installer stesso).</param>
    internal static void Compare(
        List<PackageResolution> resolved,
        Dictionary<string, string> installed,
        IReadOnlyDictionary<int, HaspLicensedFeature> licensedFeatures,
        out List<UpdateInfo> visible,
        out List<UpdateInfo> silent)
    {
        visible = new List<UpdateInfo>();
        silent = new List<UpdateInfo>();

        // Packages whose FeatureId is absent from licensedFeatures are skipped entirely. This
        // includes the installer entry when id 0 is not licensed.
        foreach (var package in resolved)
        {
            // Validazione licenza: salta se il FeatureId non corrisponde a una feature
            // licenziata. Il matching avviene solo per id esplicito.
            if (licensedFeatures.TryGetValue(package.FeatureId, out var feature))
            {
            // Cerca la versione installata
            bool isInstalled = installed.TryGetValue(package.PackageId, out string? installedVersion);
            // The dash is only for display; IsNewInstall carries the same fact.
            string currentVersion = isInstalled ? installedVersion! : "—";

            // Confronta la versione disponibile con quella installata
            if (!isInstalled || IsNewer(package.Version, installedVersion!))
            {
                // Caso Installer: sé stesso per id esplicito. Se la versione nel
                // manifest non è più recente di quella del plugin in esecuzione,
                // la voce viene saltata in silenzio.
                if (package.FeatureId == FEATURE_ID_INSTALLER
                    && SelfUpdateGuard.ShouldSkip(
                        package.Version,
                        SelfUpdateGuard.OwnVersion(typeof(UpdateChecker).Assembly)))
                {
                    // An installer entry is logged and dropped when SelfUpdateGuard.ShouldSkip
                    // judges it not newer than the running assembly.
                    GarveVan.Logging.Logger.Info(
                        $"UpdateChecker: {package.PackageId} {package.Version} "
                        + "non è più recente del plugin in esecuzione: saltato.");
                }
                else
                {
                // Only packages that are not installed, or whose manifest version is newer, reach
                // here. Equal or older installed versions produce no entry.
                var entry = new UpdateInfo(
                    PackageId: package.PackageId,
                    CurrentVersion: currentVersion,
                    AvailableVersion: package.Version,
                    YakUrl: package.YakUrl,
                    Source: package.Source,
                    IsNewInstall: !isInstalled,
                    IsExpired: feature.IsExpired,
                    ExpirationDisplay: feature.ExpirationDisplay);

                // Feature id 0 goes to the silent list. This includes manifest entries whose id
                // was missing or non-numeric, since the parser defaults them to 0.
                if (package.FeatureId == FEATURE_ID_INSTALLER)
                {
                    silent.Add(entry);
                }
                else
                {
                    visible.Add(entry);
                }
                }
            }
            }
        }
    }

    /// <summary>
    /// Verifica se la versione disponibile è più recente di quella installata.
    /// Confronto semantico: Major.Minor.Build, con ignore di suffissi non-numerici.
    /// Tollera formati variabili (3, 4 o più componenti numeriche).
    /// </summary>
    internal static bool IsNewer(string available, string current)
    {
        // The padding and suffix rules are those of VersionCompare.IsNewer.
        return VersionCompare.IsNewer(available, current);
    }
}
