/*
 * Keeps a small append-only lifecycle log under the common application data NorbeVio\Logs folder
 * and hands out per-run installer log paths in that same folder. Each write binds the directory,
 * rotates the log once it is full, and appends one line stamped with the UTC time in "O" format.
 * Input outside a narrow character set is dropped without a line, and write failures are swallowed
 * so logging never changes the caller's outcome.
 */
using System.Text;
using NorbeVio.Shared.Storage;

namespace NorbeVio.UpdateHandoff;

/// <summary>
/// Persists low-rate, secret-free lifecycle markers for the Inno close/relaunch
/// handshake without depending on its debug-only native process log.
/// </summary>
internal sealed class AppUpdateLifecycleLogger
{
    /// <summary>
    /// This is 2 MiB (2,097,152 bytes). RotateIfNeeded checks it before each append, so roughly two
    /// such files (current plus ".1") stay on disk.
    /// </summary>
    private const long MaximumLogBytes = 2 * 1024 * 1024;

    private readonly string _logDirectory;
    private readonly string _logPath;

    public AppUpdateLifecycleLogger()
    {
        _logDirectory = GetLogDirectory();
        _logPath = Path.Combine(_logDirectory, "update-lifecycle.log");
    }

    /// <summary>
    /// GetFullPath yields the canonical form that the exact string comparisons here and in
    /// AppUpdateInstallerProcessPolicy rely on.
    /// </summary>
    public static string GetLogDirectory()
        => Path.GetFullPath(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "NorbeVio",
            "Logs"));

    /// <summary>
    /// Only a path is returned, with no file created here. Old logs are pruned first, so up to four
    /// older logs plus this new one can exist. Unlike in Write, an exception from binding reaches
    /// the caller.
    /// </summary>
    public string CreateInstallerLogPath()
    {
        using var binding = BindLogDirectory();
        CleanupOldInstallerLogs();
        var fileName = $"setup-update-{DateTimeOffset.UtcNow:yyyyMMddTHHmmssfffZ}-{Environment.ProcessId}.log";
        return Path.Combine(_logDirectory, fileName);
    }

    /// <summary>
    /// Returns null off Windows, where the directory is only ensured to exist; a using over null is
    /// a no-op.
    /// </summary>
    private IDisposable? BindLogDirectory()
    {
        if (OperatingSystem.IsWindows())
        {
            return WindowsFixedStorage.BindRuntimeDirectory(_logDirectory);
        }

        Directory.CreateDirectory(_logDirectory);
        return null;
    }

    private void CleanupOldInstallerLogs()
    {
        try
        {
            // Sorting newest first and skipping four keeps the four most recently written logs,
            // e.g. with seven files the three oldest are deleted. An IO or access error ends the
            // sweep quietly.
            foreach (var file in new DirectoryInfo(_logDirectory)
                .EnumerateFiles("setup-update-*.log", SearchOption.TopDirectoryOnly)
                .OrderByDescending(static file => file.LastWriteTimeUtc)
                .Skip(4))
            {
                file.Delete();
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    public void Write(string transition, int? installerExitCode = null)
    {
        // Limiting the name to ASCII letters, digits, '-', '.' and '_' keeps spaces and newlines
        // out of the key=value line.
        if (string.IsNullOrWhiteSpace(transition)
            || transition.Any(static character => !char.IsAsciiLetterOrDigit(character)
                && character is not '-' and not '.' and not '_'))
        {
            return;
        }

        try
        {
            using var binding = BindLogDirectory();
            RotateIfNeeded();
            var line = new StringBuilder()
                .Append(DateTimeOffset.UtcNow.ToString("O"))
                .Append(" transition=")
                .Append(transition);
            if (installerExitCode is not null)
            {
                line.Append(" installer_exit_code=").Append(installerExitCode.Value);
            }

            line.AppendLine();
            // Append creates the file if it is missing. The share flags let other writers, and
            // rotation by another instance, work while the file is open.
            using var stream = new FileStream(
                _logPath,
                FileMode.Append,
                FileAccess.Write,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            using var writer = new StreamWriter(stream, new UTF8Encoding(false));
            writer.Write(line.ToString());
        }
        catch
        {
        }
    }

    public void WriteInstallerContext(string expectedVersion, string installerLogPath)
    {
        // The version is capped at 64 characters from a fixed set, so it can't break the line
        // format.
        if (string.IsNullOrWhiteSpace(expectedVersion)
            || expectedVersion.Length > 64
            || expectedVersion.Any(static character => !char.IsAsciiLetterOrDigit(character)
                && character is not '.' and not '-' and not '+'))
        {
            return;
        }

        try
        {
            var normalizedPath = Path.GetFullPath(installerLogPath);
            // Repeats the policy's folder check, and the name check below also requires the
            // setup-update- prefix. Only the bare file name is logged.
            if (!string.Equals(normalizedPath, installerLogPath, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(
                    Path.GetDirectoryName(normalizedPath),
                    _logDirectory,
                    StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            var setupLogName = Path.GetFileName(normalizedPath);
            if (!setupLogName.StartsWith("setup-update-", StringComparison.Ordinal)
                || !setupLogName.EndsWith(".log", StringComparison.Ordinal))
            {
                return;
            }

            using var binding = BindLogDirectory();
            RotateIfNeeded();
            var line = new StringBuilder()
                .Append(DateTimeOffset.UtcNow.ToString("O"))
                .Append(" transition=installer-context-created")
                .Append(" expected_version=").Append(expectedVersion)
                .Append(" setup_log_file=").Append(setupLogName)
                .AppendLine();
            using var stream = new FileStream(
                _logPath,
                FileMode.Append,
                FileAccess.Write,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            using var writer = new StreamWriter(stream, new UTF8Encoding(false));
            writer.Write(line.ToString());
        }
        catch
        {
            // Diagnostics must not affect the updater result written by the Service.
        }
    }

    private void RotateIfNeeded()
    {
        var info = new FileInfo(_logPath);
        if (!info.Exists || info.Length < MaximumLogBytes)
        {
            return;
        }

        // File.Move without overwrite throws if the target exists, so the previous ".1" is deleted
        // first and older history is lost.
        var previousPath = _logPath + ".1";
        if (File.Exists(previousPath))
        {
            File.Delete(previousPath);
        }

        File.Move(_logPath, previousPath);
    }
}
