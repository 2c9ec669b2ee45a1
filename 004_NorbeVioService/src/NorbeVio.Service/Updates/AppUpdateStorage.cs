/*
 * Computes the update download directory as "Updates" directly under the normalised data
 * directory, and each installer's path as prefix + hash + ".exe" directly inside it. Both methods
 * throw when the resolved parent differs from the expected directory.
 */
using NorbeVio.Service.Configuration;

namespace NorbeVio.Service.Updates;

internal static class AppUpdateStorage
{
    public const string DirectoryName = "Updates";
    public const string InstallerFilePrefix = "NorbeVio-Update-";

    public static string GetDownloadDirectory(NorbeVioOptions options)
    {
        string dataDirectory = NorbeVioPathDefaults.NormalizeDataDirectory(options.DataDirectory);
        // Trimming the trailing separator lets the parent comparison work; for a data directory
        // ending in a separator, the trimmed form equals what GetDirectoryName returns for the
        // child.
        string dataPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dataDirectory));
        string updatePath = Path.GetFullPath(Path.Combine(dataPath, DirectoryName));
        string? parent = Path.GetDirectoryName(updatePath);
        if (!string.Equals(parent, dataPath, PathComparison))
        {
            throw new InvalidOperationException("The app update directory escaped the configured Service data directory.");
        }

        return updatePath;
    }

    /// <summary>
    /// The hash is not validated here. If it contained a separator or "..", GetFullPath would
    /// resolve outside the directory and the parent check below would throw.
    /// </summary>
    public static string GetDestinationPath(NorbeVioOptions options, string sha256)
    {
        string directory = GetDownloadDirectory(options);
        string path = Path.GetFullPath(Path.Combine(
            directory,
            InstallerFilePrefix + sha256 + ".exe"));
        string? parent = Path.GetDirectoryName(path);
        if (!string.Equals(parent, directory, PathComparison))
        {
            throw new InvalidOperationException("The app update destination escaped Service-owned update storage.");
        }

        return path;
    }

    private static StringComparison PathComparison =>
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
}
