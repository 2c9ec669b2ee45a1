/*
 * Launches a staged installer from an elevated Windows process, but only after the Service
 * approves it over the named pipe, then reports the installer's exit code back and checks that the
 * Service still answers. Main runs its checks in a fixed order: platform, arguments, elevation,
 * staging root, Service authorization, installer launch, wait for exit, exit report, and health
 * probe. Each failing step writes a "failed" lifecycle entry and returns its own exit code.
 * TryNotifyServiceAsync turns pipe failures into a null reply, which Main treats the same as a
 * rejection.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using NorbeVio.Shared.Ipc;
using NorbeVio.Shared.Models;
using NorbeVio.Shared.Update;

namespace NorbeVio.UpdateHandoff;

internal static partial class Program
{
    private const int InvalidArgumentsExitCode = 10;
    private const int UnsupportedPlatformExitCode = 11;
    private const int ElevationRequiredExitCode = 12;
    private const int AuthorizationRejectedExitCode = 13;
    private const int InstallerLaunchFailedExitCode = 14;
    private const int ServiceHealthProbeFailedExitCode = 15;
    /// <summary>
    /// Limits the post-install probe, so a Service that never answers ends in exit code 15 instead
    /// of an indefinite wait.
    /// </summary>
    private static readonly TimeSpan ServiceHealthProbeTimeout = TimeSpan.FromSeconds(4);

    private static async Task<int> Main(string[] args)
    {
        var lifecycleLogger = new AppUpdateLifecycleLogger();
        lifecycleLogger.Write("updater-started");

        if (!OperatingSystem.IsWindows())
        {
            lifecycleLogger.Write("failed", UnsupportedPlatformExitCode);
            await Console.Error.WriteLineAsync(
                "NorbeVio update handoff is available only on Windows.");
            return UnsupportedPlatformExitCode;
        }

        string authorizationId;
        string setupPath;
        try
        {
            (authorizationId, setupPath) = ParseArguments(args);
            // The full path is what both the staging-root check and the later comparison with the
            // Service's InstallerFilePath see. Path.GetFullPath can throw ArgumentException, which
            // lands in the same catch.
            setupPath = Path.GetFullPath(setupPath);
        }
        catch (ArgumentException ex)
        {
            lifecycleLogger.Write("failed", InvalidArgumentsExitCode);
            await Console.Error.WriteLineAsync(ex.Message);
            return InvalidArgumentsExitCode;
        }

        using (var identity = WindowsIdentity.GetCurrent())
        {
            if (!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator))
            {
                lifecycleLogger.Write("failed", ElevationRequiredExitCode);
                await Console.Error.WriteLineAsync(
                    "NorbeVio update handoff must run in an elevated process.");
                return ElevationRequiredExitCode;
            }
        }

        const string expectedPublisher = "NorbeVio";
        const string expectedFileName = "NorbeVio.Momentum-Setup-winx64.exe";
        var verifiedArtifact = new AppUpdateVerifiedArtifact(expectedPublisher, expectedFileName);
        // The artifact lookup ignores its argument and always supplies the same publisher and file
        // name. The expected version is still unset here and is filled in only after the Service
        // replies.
        if (!new AppUpdateStagingPolicy(_ => verifiedArtifact).IsStagedInstaller(setupPath))
        {
            lifecycleLogger.Write("failed", InvalidArgumentsExitCode);
            await Console.Error.WriteLineAsync(
                "The setup path is outside the staged installer root.");
            return InvalidArgumentsExitCode;
        }

        var client = new NamedPipeVpnClient(debugCommandsEnabled: false);
        var authorized = await TryNotifyServiceAsync(
            client,
            VpnCommandType.PrepareAppUpdateInstallLaunch,
            authorizationId).ConfigureAwait(false);
        // Authorization requires three things: a successful reply, the Launching state, and an
        // installer path equal to setupPath ignoring case. A null reply from a pipe failure fails
        // the pattern, so an unreachable Service also exits with 13.
        if (authorized is not { Success: true, AppUpdateInstallation: { State: AppUpdateInstallationState.Launching } launch }
            || !string.Equals(launch.InstallerFilePath, setupPath, StringComparison.OrdinalIgnoreCase))
        {
            lifecycleLogger.Write("failed", AuthorizationRejectedExitCode);
            await Console.Error.WriteLineAsync(
                "The Service did not authorize this staged installer.");
            return AuthorizationRejectedExitCode;
        }
        lifecycleLogger.Write("handoff-accepted");
        // A with-expression produces a copy carrying the version the Service expects, which is
        // then written to the installer context log.
        verifiedArtifact = verifiedArtifact with { ExpectedVersion = launch.ExpectedVersion };

        Process? installer = null;
        try
        {
            var installerLogPath = lifecycleLogger.CreateInstallerLogPath();
            var startInfo = AppUpdateInstallerProcessPolicy.CreateStartInfo(
                setupPath,
                installerLogPath);
            // Process.Start may return null. Turning that into an exception routes it through the
            // catch below, which returns exit code 14.
            installer = Process.Start(startInfo)
                ?? throw new InvalidOperationException("The trusted Inno process did not start.");
            lifecycleLogger.Write("installer-started");
            lifecycleLogger.WriteInstallerContext(verifiedArtifact.ExpectedVersion, installerLogPath);
        }
        catch (Exception ex)
        {
            lifecycleLogger.Write("failed", InstallerLaunchFailedExitCode);
            await Console.Error.WriteLineAsync(ex.Message);
            return InstallerLaunchFailedExitCode;
        }

        int? finalExitCode = null;
        try
        {
            await installer.WaitForExitAsync().ConfigureAwait(false);
            finalExitCode = installer.ExitCode;
            // Besides plain success, an error reply carrying AppUpdateInstallFailed also counts as
            // acknowledged. Any other reply, or a null one, is treated as a reconciliation
            // failure.
            var notified = await TryNotifyServiceAsync(
                client,
                VpnCommandType.ReportAppUpdateInstallerExited,
                authorizationId,
                finalExitCode).ConfigureAwait(false) is { Success: true } or { ErrorCode: VpnErrorCodes.AppUpdateInstallFailed };

            if (!notified)
            {
                lifecycleLogger.Write("failed", AuthorizationRejectedExitCode);
                await Console.Error.WriteLineAsync(
                    $"The installer finished with {finalExitCode}, but Service reconciliation failed.");
                return AuthorizationRejectedExitCode;
            }

            lifecycleLogger.Write("installer-exited", finalExitCode.Value);

            // A nonzero installer code becomes the handoff's own exit code. For example, an
            // installer exiting with 2 logs "failed" with 2 and returns 2, skipping the health
            // probe.
            if (finalExitCode.Value != 0)
            {
                lifecycleLogger.Write("failed", finalExitCode.Value);
                return finalExitCode.Value;
            }

            // The probe runs only after a zero exit, once the installer's report has been
            // accepted.
            using var healthProbeTimeout = new CancellationTokenSource(ServiceHealthProbeTimeout);
            var serviceHealthy = await AppUpdateServiceHealthProbe.ProbeAsync(
                client,
                healthProbeTimeout.Token).ConfigureAwait(false);
            if (!serviceHealthy)
            {
                lifecycleLogger.Write("failed", ServiceHealthProbeFailedExitCode);
                await Console.Error.WriteLineAsync(
                    "The installer completed, but the restarted Service did not become healthy.");
                return ServiceHealthProbeFailedExitCode;
            }

            lifecycleLogger.Write("completed", finalExitCode.Value);
            return finalExitCode.Value;
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or IOException)
        {
            // If finalExitCode is still null, the failure happened before the installer's exit
            // code was read, so the result is 14. Otherwise the installer's own code is kept.
            var exitCode = finalExitCode ?? InstallerLaunchFailedExitCode;
            lifecycleLogger.Write("failed", exitCode);
            await Console.Error.WriteLineAsync(ex.Message);
            return exitCode;
        }
    }

    /// <summary>
    /// Sends one command carrying the authorization id and, when given, the installer exit code. No
    /// cancellation token is passed, so the client's own behaviour bounds the wait.
    /// </summary>
    internal static async Task<VpnResponse?> TryNotifyServiceAsync(
        NamedPipeVpnClient client,
        VpnCommandType commandType,
        string authorizationId,
        int? installerExitCode = null)
    {
        try
        {
            return await client.SendAsync(new VpnCommand
            {
                Command = commandType,
                RequestedBy = "NorbeVio.UpdateHandoff.exe",
                AppUpdateInstallAuthorizationId = authorizationId,
                AppUpdateInstallerExitCode = installerExitCode
            }).ConfigureAwait(false);
        }
        catch (Exception ex) when (IsPipeFailure(ex))
        {
            // Null tells callers the Service could not be reached; exceptions outside
            // IsPipeFailure still propagate to Main.
            return null;
        }
    }

    /// <summary>
    /// This is the same exception set the health probe catches, so both pipe paths treat the same
    /// failures as "no answer".
    /// </summary>
    private static bool IsPipeFailure(Exception exception)
        => exception is IOException
            or InvalidDataException
            or UnauthorizedAccessException
            or TimeoutException
            or OperationCanceledException;
}
