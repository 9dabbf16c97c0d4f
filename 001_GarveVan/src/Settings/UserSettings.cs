/*
 * Keeps the per-user channel and last-check time as indented camel-case JSON under roaming
 * application data. Load returns the stored values, or a fresh default instance when the file is
 * missing, cannot be read or parsed, or holds JSON null. Save creates the folder and overwrites
 * the file.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GarveVan.Settings;

internal sealed class UserSettings
{
    /// <summary>
    /// Load and Save share these options, so names map the same way both ways, e.g. Channel is
    /// stored as "channel".
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public string Channel { get; set; } = "stable";

    /// <summary>
    /// A null value is left out of the file, and a missing key loads back as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTime? LastCheckTimestamp { get; set; }

    public UserSettings() { }

    /// <summary>
    /// The path includes the running Rhino major version, so each major version keeps its own
    /// settings. For Rhino 8 this is …\McNeel\Rhinoceros\8.0\Plug-ins\GarveVan.
    /// </summary>
    private static string GetSettingsFolder()
    {
        string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        int major = Rhino.RhinoApp.Version.Major;
        var segments = new[]
        {
            appData,
            "McNeel",
            "Rhinoceros",
            $"{major}.0",
            "Plug-ins",
            "GarveVan"
        };
        return Path.Combine(segments);
    }

    private static string GetSettingsFilePath() => Path.Combine(GetSettingsFolder(), "settings.json");

    internal static UserSettings Load()
    {
        string path = GetSettingsFilePath();

        // With no file yet, the defaults apply, so Channel is "stable".
        if (!File.Exists(path))
            return new UserSettings();

        try
        {
            string json = File.ReadAllText(path);
            var loaded = JsonSerializer.Deserialize<UserSettings>(json, _jsonOptions);
            // A file holding the JSON literal null deserializes to null. That case and any read or
            // parse exception fall through to defaults.
            if (loaded != null)
                return loaded;
        }
        catch (Exception)
        {
        }

        return new UserSettings();
    }

    internal void Save()
    {
        try
        {
            string folder = GetSettingsFolder();
            // Creates every missing folder in the path and does nothing if it already exists.
            Directory.CreateDirectory(folder);

            string json = JsonSerializer.Serialize(this, _jsonOptions);

            string path = GetSettingsFilePath();
            File.WriteAllText(path, json);
        }
        catch (Exception)
        {
        }
    }
}
