/*
 * Loads and saves the per-user Tray settings as web-style JSON with camelCase names. Load returns
 * defaults when the file is missing, deserialises to null, or cannot be read, and it normalises
 * the language. Both methods log failures instead of throwing, so a broken file only costs the
 * saved choices.
 */
using System.Text.Json;
using NorbeVio.Shared.Storage;

namespace NorbeVio.Tray;

/// <summary>
/// Keeps the per-user Tray settings in %LOCALAPPDATA%\NorbeVio\tray-settings.json.
/// </summary>
internal sealed class TraySettingsStore
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);
    private readonly TrayLogger _logger;
    private readonly string _path = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "NorbeVio",
        "tray-settings.json");

    public TraySettingsStore(TrayLogger logger)
    {
        _logger = logger;
    }

    public TraySettings Load()
    {
        try
        {
            if (!File.Exists(_path))
            {
                return new TraySettings();
            }

            // The language is checked again on load, so a hand-edited value such as "fr" becomes
            // empty and the Windows language is used.
            var settings = SecurityJson.Deserialize<TraySettings>(File.ReadAllText(_path), Options) ?? new TraySettings();
            return settings.WithValidatedLanguage();
        }
        catch (Exception error)
        {
            _logger.Error("Unable to read the Tray settings. Using defaults.", error);
            return new TraySettings();
        }
    }

    public void Save(TraySettings settings)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Save writes the language as given, without checking it. The next Load repairs it.
            File.WriteAllText(_path, JsonSerializer.Serialize(settings, Options));
        }
        catch (Exception error)
        {
            _logger.Error("Unable to save the Tray settings.", error);
        }
    }
}
