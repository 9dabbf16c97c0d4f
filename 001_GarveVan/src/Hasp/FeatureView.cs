/*
 * Maps licensed features and feature ids to display text.
 */
namespace GarveVan.Hasp;

internal static class FeatureView
{
    /// <summary>
    /// Blank text or the "—" marker means no expiry and shows the caller's perpetual label.
    /// </summary>
    internal static string ExpiryText(HaspLicensedFeature f, string perpetualLabel)
        => !string.IsNullOrWhiteSpace(f.ExpirationDisplay) && f.ExpirationDisplay != "—"
            ? f.ExpirationDisplay
            : perpetualLabel;

    internal static string? KnownName(int fid) => fid switch   // null per un feature_id ignoto
    {
        HaspFeatures.FEATURE_BETA => "Beta",
        HaspFeatures.FEATURE_STABLE => "Stable",
        _ => null,
    };
}
