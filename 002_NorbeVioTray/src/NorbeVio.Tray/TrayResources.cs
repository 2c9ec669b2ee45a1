/*
 * Looks up tray UI strings by key. It uses the Norwegian Bokmål table when the current UI culture
 * is nb-NO and the invariant table otherwise. Each table is read once, on first use, from a
 * .resources manifest stream into an ordinal dictionary, with no fallback between cultures. Format
 * passes Get's string to string.Format.
 */
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Resources;

namespace NorbeVio.Tray;

internal static class TrayResources
{
    private static readonly Lazy<IReadOnlyDictionary<string, string>> EnglishResources =
        new(() => GetDirectResourceEntries(CultureInfo.InvariantCulture));

    private static readonly Lazy<IReadOnlyDictionary<string, string>> NorwegianBokmalResources =
        new(() => GetDirectResourceEntries(CultureInfo.GetCultureInfo("nb-NO")));

    public static string Get(string key)
    {
        // Only the exact name nb-NO, ignoring case, selects Norwegian, so nb or nn get English.
        var resources = string.Equals(CultureInfo.CurrentUICulture.Name, "nb-NO", StringComparison.OrdinalIgnoreCase)
            ? NorwegianBokmalResources.Value
            : EnglishResources.Value;

        // An empty value counts as missing, so a blank translation throws instead of showing
        // nothing.
        if (resources.TryGetValue(key, out var value) && !string.IsNullOrEmpty(value))
        {
            return value;
        }

        throw new MissingManifestResourceException(
            $"Tray resource '{key}' is missing for culture '{CultureInfo.CurrentUICulture.Name}'.");
    }

    public static string Format(string key, params object[] arguments) =>
        string.Format(CultureInfo.CurrentUICulture, Get(key), arguments);

    internal static IReadOnlyDictionary<string, string> GetDirectResourceEntries(CultureInfo culture)
    {
        // The invariant table is embedded in this assembly, while other cultures come from their
        // satellite assembly.
        var assembly = culture.Equals(CultureInfo.InvariantCulture)
            ? typeof(TrayResources).Assembly
            : typeof(TrayResources).Assembly.GetSatelliteAssembly(culture);
        using var stream = assembly.GetManifestResourceStream(culture.Equals(CultureInfo.InvariantCulture)
                ? "NorbeVio.Tray.Resources.resources"
                : $"NorbeVio.Tray.Resources.{culture.Name}.resources")
            ?? throw new MissingManifestResourceException(
                $"Tray resources are missing for culture '{culture.Name}'.");
        using var reader = new ResourceReader(stream);
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (DictionaryEntry entry in reader)
        {
            // Entries whose key or value is not a string are skipped.
            if (entry.Key is string key && entry.Value is string value)
            {
                values.Add(key, value);
            }
        }

        return values;
    }
}
