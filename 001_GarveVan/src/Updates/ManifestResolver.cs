using System.Collections.Generic;

namespace GarveVan.Updates;

/// <summary>
/// Risolve la fusione multi-manifest: per ogni package_name sceglie
/// la fonte preferita.
/// </summary>
internal static class ManifestResolver
{
    /// <summary>
    /// stable e beta possono essere null. La fonte predefinita è "stable" se
    /// preferredChannel è "stable" o vuoto; "beta" se preferredChannel è "beta".
    /// </summary>
    internal static List<PackageResolution> Resolve(
        List<FeatureEntry>? stable,
        List<FeatureEntry>? beta,
        string preferredChannel)
    {
        // Entrambi i manifest sono indicizzati per PackageName.
        var stableByKey = new Dictionary<string, FeatureEntry>(StringComparer.OrdinalIgnoreCase);
        // Within one manifest, a repeated package name keeps the last entry.
        if (stable != null)
        {
            foreach (var f in stable)
                stableByKey[f.PackageName] = f;
        }

        var betaByKey = new Dictionary<string, FeatureEntry>(StringComparer.OrdinalIgnoreCase);
        if (beta != null)
        {
            foreach (var f in beta)
                betaByKey[f.PackageName] = f;
        }

        // Unione delle chiavi
        var allKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string k in stableByKey.Keys) allKeys.Add(k);
        foreach (string k in betaByKey.Keys) allKeys.Add(k);

        var result = new Dictionary<string, PackageResolution>(StringComparer.OrdinalIgnoreCase);

        foreach (string key in allKeys)
        {
            bool hasStable = stableByKey.TryGetValue(key, out FeatureEntry? stableEntry);
            bool hasBeta = betaByKey.TryGetValue(key, out FeatureEntry? betaEntry);

            FeatureEntry winner;
            string source;

            // preferredChannel matters only when both manifests list the package. Any value other
            // than exactly "beta" (case-sensitive) picks stable.
            if (hasStable && hasBeta)
            {
                // Entrambi: il canale preferito vince
                if (preferredChannel == "beta")
                {
                    winner = betaEntry!;
                    source = "beta";
                }
                else
                {
                    winner = stableEntry!;
                    source = "stable";
                }
            }
            else if (hasStable)
            {
                winner = stableEntry!;
                source = "stable";
            }
            else
            {
                // This branch is reached only with hasBeta true, because every key comes from one
                // of the two maps. Beta-only packages are therefore offered even on the stable
                // channel.
                winner = betaEntry!;
                source = "beta";
            }

            // Chiave: package_name. Ogni pacchetto vive con la versione della
            // fonte scelta (non si massimizza tra le fonti come "più recente vince").
            result[key] = new PackageResolution(
                PackageId: winner.PackageName,
                Version: winner.Version,
                YakUrl: winner.YakUrl,
                Source: source,
                FeatureId: winner.Id);
        }

        // The order follows dictionary enumeration and is not sorted. If both inputs are null, the
        // result is an empty list.
        return new List<PackageResolution>(result.Values);
    }
}
