namespace GarveVan.Hasp;

/// <summary>Costanti ID feature Smart 3D su Aladdin HASP HL.</summary>
internal static class HaspFeatures
{
    /// <summary>Versione Stabile.</summary>
    public const int FEATURE_STABLE = 1;

    /// <summary>Versione Beta.</summary>
    public const int FEATURE_BETA = 3;
}
