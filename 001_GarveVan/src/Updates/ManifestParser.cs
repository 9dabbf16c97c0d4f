/*
 * Turns every child element of the manifest root into a FeatureEntry, skipping comments, text and
 * elements that have no name or version. Each entry's .yak URL comes from the base URL, name,
 * version and Rhino major version.
 */
using System.Collections.Generic;
using System.Xml.Linq;
using GarveVan.Logging;

namespace GarveVan.Updates;

/// <summary>
/// Parse del manifest <c>features.xml</c>: restituisce la lista tipizzata delle voci.
/// </summary>
internal static class ManifestParser
{
    internal static List<FeatureEntry> Parse(string xmlContent, string baseUrl, int rhinoMajor)
    {
        var features = new List<FeatureEntry>();
        var doc = XDocument.Parse(xmlContent);
        XElement? root = doc.Root;

        if (root == null)
            return features;

        foreach (XNode node in root.Nodes())
        {
            if (node is XComment comment)
                continue;

            if (node is not XElement element)
                continue;

            string? packageAttr = element.Attribute("id")?.Value;
            // The name is taken from the name attribute, else the package attribute, else the
            // element's trimmed text.
            string? nameAttr = element.Attribute("name")?.Value
                          ?? element.Attribute("package")?.Value
                          ?? element.Value?.Trim();
            string? versionAttr = element.Attribute("version")?.Value;

            if (string.IsNullOrWhiteSpace(nameAttr) || string.IsNullOrWhiteSpace(versionAttr))
                continue;

            // A missing or unparseable id stays 0, which is the id UpdateChecker treats as the
            // installer.
            int id = 0;
            if (!string.IsNullOrWhiteSpace(packageAttr))
                int.TryParse(packageAttr, out id);

            string yakUrl = BuildYakUrl(baseUrl, nameAttr, versionAttr, rhinoMajor);
            features.Add(new FeatureEntry(id, nameAttr, versionAttr, yakUrl));
        }

        return features;
    }

    internal static string BuildYakUrl(string baseUrl, string name, string version, int rhinoMajor)
    {
        // The parts are joined as plain text, so baseUrl must end in a slash. For example, base
        // B/, name Foo, version 1.2 and major 8 give B/foo-1.2-rh8-win.yak.
        return $"{baseUrl}{name.ToLower()}-{version}-rh{rhinoMajor}-win.yak";
    }
}
