/*
 * Builds the start settings for running an update installer, refusing any installer or log path
 * that isn't already absolute and in canonical form. The installer must be an .exe, and its log
 * must be a .log file directly inside the folder returned by
 * AppUpdateLifecycleLogger.GetLogDirectory, so the two classes must agree on that folder.
 */
using System.Diagnostics;
using System.IO;

namespace NorbeVio.UpdateHandoff;

internal static class AppUpdateInstallerProcessPolicy
{
    public static ProcessStartInfo CreateStartInfo(
        string authorizedInstallerPath,
        string installerLogPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(authorizedInstallerPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(installerLogPath);

        // A relative path such as "Setup.exe" is rejected here, before GetFullPath could resolve
        // it against the current directory.
        if (!Path.IsPathFullyQualified(authorizedInstallerPath))
        {
            throw new InvalidOperationException(
                "The Service-authorized installer path must be absolute.");
        }

        var normalizedInstallerPath = Path.GetFullPath(authorizedInstallerPath);
        // Requiring the normalized form to equal the input rejects non-canonical spellings, e.g.
        // "C:\Updates\..\Setup.exe" normalizes to "C:\Setup.exe" and fails; case differences are
        // tolerated.
        if (!string.Equals(
                normalizedInstallerPath,
                authorizedInstallerPath,
                StringComparison.OrdinalIgnoreCase)
            || !string.Equals(
                Path.GetExtension(normalizedInstallerPath),
                ".exe",
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "The Service-authorized installer path is invalid.");
        }

        if (!Path.IsPathFullyQualified(installerLogPath))
        {
            throw new InvalidOperationException(
                "The persistent installer log path must be absolute.");
        }

        var normalizedLogPath = Path.GetFullPath(installerLogPath);
        var logDirectory = AppUpdateLifecycleLogger.GetLogDirectory();
        // A log at "...\Logs\sub\x.log" fails because its directory is "...\Logs\sub", not the
        // logs folder itself.
        if (!string.Equals(normalizedLogPath, installerLogPath, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(
                Path.GetDirectoryName(normalizedLogPath),
                logDirectory,
                StringComparison.OrdinalIgnoreCase)
            || !string.Equals(
                Path.GetExtension(normalizedLogPath),
                ".log",
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "The persistent installer log path is invalid.");
        }

        // With UseShellExecute false the executable is started directly, and ErrorDialog false
        // means no dialog appears if the start fails. ArgumentList quotes each entry separately,
        // so a log path containing spaces still reaches the installer as one argument.
        return new ProcessStartInfo
        {
            FileName = normalizedInstallerPath,
            WorkingDirectory = Path.GetDirectoryName(normalizedInstallerPath)
                ?? throw new InvalidOperationException(
                    "The Service-authorized installer directory is invalid."),
            UseShellExecute = false,
            ErrorDialog = false,
            WindowStyle = ProcessWindowStyle.Normal,
            ArgumentList =
            {
                "/CYRAFENUPDATE",
                "/NOCLOSEAPPLICATIONS",
                "/NOFORCECLOSEAPPLICATIONS",
                "/NORESTARTAPPLICATIONS",
                "/LOGCLOSEAPPLICATIONS",
                "/LOG=" + normalizedLogPath
            }
        };
    }
}
