/*
 * Declares the contracts for launching an update installer: a launch outcome, a disposable process
 * handle that reports its exit, a process starter and the launcher itself.
 */
namespace NorbeVio.Tray;

using System.Diagnostics;

internal enum AppUpdateInstallerLaunchDisposition
{
    Started,
    UacCanceled,
    Failed,
}

internal interface IAppUpdateInstallerProcess : IDisposable
{
    event EventHandler? Exited;
    bool HasExited { get; }
}

internal interface IAppUpdateProcessStarter
{
    IAppUpdateInstallerProcess Start(ProcessStartInfo startInfo);
}

internal interface IAppUpdateInstallerLauncher
{
    AppUpdateInstallerLaunchResult Launch(string authorizationId, string setupPath);
}
