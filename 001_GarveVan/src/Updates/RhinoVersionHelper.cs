/*
 * Gives the running Rhino major version and builds each channel's manifest base URL and
 * features.xml URL from it.
 */
namespace GarveVan.Updates;

/// <summary>
/// Versione corrente di Rhino e URL dei manifest per canale.
/// </summary>
internal static class RhinoVersionHelper
{
    internal static int GetCurrentRhinoMajorVersion()
    {
        return Rhino.RhinoApp.Version.Major;
    }

    private const string BASE_URL_STABLE = "https://downloads.example/download/Rhino{0}/";
    private const string BASE_URL_BETA = "https://downloads.example/download/Rhino{0}/beta/";

    internal static string GetManifestBaseUrl(string channel)
    {
        int rhinoMajor = GetCurrentRhinoMajorVersion();
        // Any channel other than "beta" gets the stable template. {0} becomes the major version,
        // for example 8, and the trailing slash lets file names be appended.
        string template = channel == "beta" ? BASE_URL_BETA : BASE_URL_STABLE;
        return string.Format(template, rhinoMajor);
    }

    internal static string GetManifestUrl(string channel) => GetManifestBaseUrl(channel) + "features.xml";
}
