/*
 * Matches language names to the two supported UI cultures and applies the result. A persisted
 * value is trimmed and compared case-insensitively. If it matches neither, any Norwegian Windows
 * UI culture gives Bokmål, and anything else gives English.
 */
using System.Globalization;

namespace NorbeVio.Tray;

internal static class TrayLanguage
{
    public const string English = "en";
    public const string NorwegianBokmal = "nb-NO";

    /// <summary>Returns a supported language name, or null for anything else.</summary>
    public static string? NormalizePersisted(string? language)
    {
        // For example, " NB-no " trims and matches, returning "nb-NO". Null fails both comparisons
        // and returns null.
        if (string.Equals(language?.Trim(), English, StringComparison.OrdinalIgnoreCase))
        {
            return English;
        }

        return string.Equals(language?.Trim(), NorwegianBokmal, StringComparison.OrdinalIgnoreCase)
            ? NorwegianBokmal
            : null;
    }

    public static string ResolveForCurrentProcess(string? persistedLanguage)
    {
        return NormalizePersisted(persistedLanguage)
            ?? (CultureInfo.CurrentUICulture.TwoLetterISOLanguageName is "nb" or "no" or "nn"
                ? NorwegianBokmal
                : English);
    }

    public static void Apply(string language)
    {
        var culture = CultureInfo.GetCultureInfo(NormalizePersisted(language) ?? English);
        // Setting the default as well makes threads started later use this culture too.
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        Thread.CurrentThread.CurrentUICulture = culture;
    }
}
