/*
 * Appends log lines to a per-user file. Each line starts with the UTC time in round-trip format
 * and a level, and any exception's text follows on later lines. A lock serialises writes from
 * different threads. IO and access failures are swallowed, so these two kinds of error do not
 * reach callers.
 */
using System.Globalization;

namespace NorbeVio.Tray;

/// <summary>
/// Appends the Tray's secret-free diagnostic lines to %LOCALAPPDATA%\NorbeVio\Logs\tray.log.
/// </summary>
internal sealed class TrayLogger : IStartupRegistrationLog
{
    private readonly object _gate = new();
    private readonly string _path = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "NorbeVio",
        "Logs",
        "tray.log");

    public void Info(string message) => Write("INFO", message, null);

    public void Error(string message, Exception? exception = null) => Write("ERROR", message, exception);

    private void Write(string level, string message, Exception? exception)
    {
        var line = $"{DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture)} {level} {message}";
        if (exception is not null)
        {
            line += Environment.NewLine + exception;
        }

        lock (_gate)
        {
            try
            {
                // The folder is created on every write, so deleting it while the program runs does
                // not stop logging.
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                File.AppendAllText(_path, line + Environment.NewLine);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
            }
        }
    }
}
