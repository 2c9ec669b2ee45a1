/*
 * Turns the user's choices in the tray update dialog, and install-lifecycle events, into
 * VpnCommand objects, throwing InvalidOperationException when a prerequisite is missing. A
 * download request needs a non-blank candidate id. An install request also needs the effective
 * state to be ReadyToInstall with accepted authenticity. Lifecycle commands carry a non-blank
 * authorization id instead of a candidate id. Ids are trimmed before they go into the command.
 */
using NorbeVio.Shared.Ipc;
using NorbeVio.Shared.Models;

namespace NorbeVio.Tray;

/// <summary>
/// Converts preloaded guidance and explicit user choices into bounded app-update commands.
/// </summary>
internal static class TrayUpdateWorkflow
{
    /// <summary>
    /// Creates the bounded download/apply command for a user consent action.
    /// </summary>
    /// <remarks>
    /// <see cref="TrayUpdateUserAction.Later"/> intentionally returns <see langword="null"/>.
    /// </remarks>
    public static VpnCommand? CreateCommand(
        TrayUpdateUserAction action,
        AppUpdateInfo update,
        string requestedBy)
    {
        ArgumentNullException.ThrowIfNull(update);

        // Any action outside the three named ones, such as an undefined cast integer, throws.
        return action switch
        {
            TrayUpdateUserAction.DownloadNow => CreateDownloadCommand(update, requestedBy),
            TrayUpdateUserAction.InstallNow => CreateInstallCommand(update, requestedBy),
            TrayUpdateUserAction.Later => null,
            _ => throw new ArgumentOutOfRangeException(nameof(action), action, "Unsupported Tray update action.")
        };
    }

    public static VpnCommand CreateDownloadCommand(AppUpdateInfo update, string requestedBy)
    {
        ArgumentNullException.ThrowIfNull(update);

        // A download checks only that a candidate id is present, not the effective state.
        var candidateId = string.IsNullOrWhiteSpace(update.CandidateId)
            ? throw new InvalidOperationException("An app update candidate id is required before requesting a download.")
            : update.CandidateId.Trim();

        return new VpnCommand
        {
            Command = VpnCommandType.DownloadAppUpdate,
            RequestedBy = requestedBy,
            AppUpdateCandidateId = candidateId
        };
    }

    public static VpnCommand CreateInstallCommand(AppUpdateInfo update, string requestedBy)
    {
        ArgumentNullException.ThrowIfNull(update);

        // The state and authenticity checks run before GetCandidateId, so a ready update with a
        // blank id fails with the installation-specific id message.
        if (update.GetEffectiveState() != AppUpdateState.ReadyToInstall || !update.HasAcceptedAuthenticity())
        {
            throw new InvalidOperationException("The Service-owned app update is not ready to install.");
        }

        return new VpnCommand
        {
            Command = VpnCommandType.InstallAppUpdate,
            RequestedBy = requestedBy,
            AppUpdateCandidateId = GetCandidateId(update)
        };
    }

    public static VpnCommand CreateInstallLifecycleCommand(
        VpnCommandType commandType,
        string authorizationId,
        string requestedBy,
        int? installerExitCode = null)
    {
        // Only these four lifecycle types are accepted; every other command type, including
        // download and install, is rejected.
        if (commandType is not (
            VpnCommandType.ConfirmAppUpdateInstallStarted or
            VpnCommandType.ReportAppUpdateInstallerExited or
            VpnCommandType.ReleaseAppUpdateInstall or
            VpnCommandType.ReleaseAppUpdateInstallLaunchFailure))
        {
            throw new ArgumentOutOfRangeException(nameof(commandType), commandType, "Unsupported install lifecycle command.");
        }

        if (string.IsNullOrWhiteSpace(authorizationId))
        {
            throw new InvalidOperationException("A Service-issued app update installation authorization is required.");
        }

        // The exit code is attached only for ReportAppUpdateInstallerExited. For the other three
        // types it is set to null even when a value is passed.
        return new VpnCommand
        {
            Command = commandType,
            RequestedBy = requestedBy,
            AppUpdateInstallAuthorizationId = authorizationId.Trim(),
            AppUpdateInstallerExitCode = commandType == VpnCommandType.ReportAppUpdateInstallerExited
                ? installerExitCode
                : null
        };
    }

    private static string GetCandidateId(AppUpdateInfo update)
    {
        return string.IsNullOrWhiteSpace(update.CandidateId)
            ? throw new InvalidOperationException("An app update candidate id is required before requesting installation.")
            : update.CandidateId.Trim();
    }
}
