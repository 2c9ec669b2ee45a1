namespace NorbeVio.Shared.Configuration;

/// <summary>
/// Where the product keeps its machine-wide data: %ProgramData%\NorbeVio on Windows.
/// </summary>
public static class NorbeVioDataPaths
{
    public const string UpdatesDirectoryName = "Updates";

    public static string DataRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "NorbeVio");

    public static string UpdatesDirectory => Path.Combine(DataRoot, UpdatesDirectoryName);
}
