namespace NorbeVio.Tray;

using System.ComponentModel;
using System.Diagnostics;

/// <summary>
/// Process is set only for Started. Failure is set for UacCanceled and Failed and is null for
/// Started.
/// </summary>
internal sealed record AppUpdateInstallerLaunchResult(
    AppUpdateInstallerLaunchDisposition Disposition,
    IAppUpdateInstallerProcess? Process,
    Exception? Failure);

/// <summary>
/// Starts the fixed update handoff helper, &lt;Program Files&gt;\NorbeVio\update-handoff\NorbeVio.UpdateHandoff.exe,
/// through UAC with the Service's authorization id and the staged installer's path.
/// </summary>
internal sealed class ElevatedAppUpdateInstallerLauncher : IAppUpdateInstallerLauncher
{
    /// <summary>Off Windows, where nothing is installed, points the launcher at a built helper.</summary>
    public const string HandoffPathVariable = "NORBEVIO_UPDATE_HANDOFF_PATH";

    /// <summary>
    /// Win32 ERROR_CANCELLED. Process.Start reports it when the user declines the elevation prompt.
    /// </summary>
    private const int UacCanceledErrorCode = 1223;
    private readonly IAppUpdateProcessStarter _processStarter;
    private readonly string? _handoffPath;

    public ElevatedAppUpdateInstallerLauncher(IAppUpdateProcessStarter processStarter, string? handoffPath)
    {
        _processStarter = processStarter;
        // An explicit path always wins. On Windows the environment variable is never read, so only
        // the installed helper path is used.
        _handoffPath = handoffPath ??
            (OperatingSystem.IsWindows() ? null : Environment.GetEnvironmentVariable(HandoffPathVariable));
    }

    public AppUpdateInstallerLaunchResult Launch(string authorizationId, string setupPath)
    {
        try
        {
            // Shell execute is required for the "runas" verb to raise the UAC prompt.
            var process = _processStarter.Start(new ProcessStartInfo
            {
                FileName = string.IsNullOrWhiteSpace(_handoffPath) ? GetInstalledHandoffPath() : _handoffPath,
                Arguments = $"--authorization-id {authorizationId} --setup-path \"{setupPath}\"",
                UseShellExecute = true,
                Verb = "runas"
            });
            return new AppUpdateInstallerLaunchResult(AppUpdateInstallerLaunchDisposition.Started, process, null);
        }
        catch (Win32Exception error) when (error.NativeErrorCode == UacCanceledErrorCode)
        {
            return new AppUpdateInstallerLaunchResult(AppUpdateInstallerLaunchDisposition.UacCanceled, null, error);
        }
        catch (Exception error)
        {
            return new AppUpdateInstallerLaunchResult(AppUpdateInstallerLaunchDisposition.Failed, null, error);
        }
    }

    private static string GetInstalledHandoffPath()
    {
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        if (string.IsNullOrWhiteSpace(programFiles))
        {
            // Thrown inside Launch's try, so it reaches the caller as a Failed result, not as an
            // exception.
            throw new InvalidOperationException("The Program Files directory is unavailable.");
        }

        return Path.Combine(programFiles, "NorbeVio", "update-handoff", "NorbeVio.UpdateHandoff.exe");
    }
}

internal sealed class SystemAppUpdateProcessStarter : IAppUpdateProcessStarter
{
    public IAppUpdateInstallerProcess Start(ProcessStartInfo startInfo)
    {
        // Exited never fires unless EnableRaisingEvents is set before the process starts.
        var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
        try
        {
            if (!process.Start())
            {
                throw new InvalidOperationException("The app update handoff helper did not start.");
            }
        }
        catch
        {
            // The caller never receives the Process on failure, so it must be released here.
            process.Dispose();
            throw;
        }

        return new SystemAppUpdateProcess(process);
    }

    /// <summary>
    /// Exited is forwarded from the underlying Process and may be raised on a thread-pool thread.
    /// </summary>
    private sealed class SystemAppUpdateProcess(Process process) : IAppUpdateInstallerProcess
    {
        public event EventHandler? Exited
        {
            add => process.Exited += value;
            remove => process.Exited -= value;
        }

        public bool HasExited => process.HasExited;

        public void Dispose() => process.Dispose();
    }
}
