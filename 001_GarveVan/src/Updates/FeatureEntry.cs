namespace GarveVan.Updates;

/// <summary>
/// Una voce del manifest <c>features.xml</c>: id, package_name, versione e URL .yak
/// come riportati dal manifest.
/// </summary>
internal record FeatureEntry(int Id, string PackageName, string Version, string YakUrl);
