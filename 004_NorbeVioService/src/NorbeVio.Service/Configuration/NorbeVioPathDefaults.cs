/*
 * Picks the data directory: the configured value trimmed, or the shared data root when the value
 * is blank or whitespace.
 */
using NorbeVio.Shared.Configuration;

namespace NorbeVio.Service.Configuration;

public static class NorbeVioPathDefaults
{
    public static string GetDataDirectory() => NorbeVioDataPaths.DataRoot;

    public static string NormalizeDataDirectory(string? configured) =>
        string.IsNullOrWhiteSpace(configured) ? GetDataDirectory() : configured.Trim();
}
