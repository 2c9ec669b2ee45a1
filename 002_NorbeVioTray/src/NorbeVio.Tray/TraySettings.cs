namespace NorbeVio.Tray;

internal sealed record TraySettings
{
    public bool StartWithWindows { get; init; }

    /// <summary>The chosen UI language; empty follows the Windows display language.</summary>
    public string Language { get; init; } = string.Empty;

    public TraySettings WithValidatedLanguage() =>
        this with { Language = TrayLanguage.NormalizePersisted(Language) ?? string.Empty };
}
