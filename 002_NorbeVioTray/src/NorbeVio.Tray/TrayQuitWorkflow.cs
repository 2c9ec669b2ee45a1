/*
 * Decides whether the tray may exit by asking the VPN service over the pipe client. It reads the
 * current status and exits at once if the tunnel is already down. It asks the user before tearing
 * down a connected tunnel, sends an application-quit command, then queries status again to confirm
 * the tunnel is disconnected. Each request runs under its own timeout, and every outcome, thrown
 * exceptions included, becomes a TrayQuitResult holding a disposition, localized text and the
 * response that decided it.
 */
using NorbeVio.Shared.Ipc;
using NorbeVio.Shared.Models;

namespace NorbeVio.Tray;

internal sealed class TrayQuitWorkflow
{
    /// <summary>
    /// Used when the constructor receives null: a status query may take 5 seconds, while the
    /// application-quit command may take up to 40.
    /// </summary>
    private static readonly TimeSpan DefaultStatusTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan DefaultApplicationQuitTimeout = TimeSpan.FromSeconds(40);

    private readonly IVpnPipeClient client;
    private readonly TimeSpan statusTimeout;
    private readonly TimeSpan applicationQuitTimeout;

    public TrayQuitWorkflow(
        IVpnPipeClient client,
        TimeSpan? statusTimeout = null,
        TimeSpan? applicationQuitTimeout = null)
    {
        this.client = client;
        // A supplied value, for example TimeSpan.FromSeconds(1), replaces the default; null keeps
        // it.
        this.statusTimeout = statusTimeout ?? DefaultStatusTimeout;
        this.applicationQuitTimeout = applicationQuitTimeout ?? DefaultApplicationQuitTimeout;
    }

    public async Task<TrayQuitResult> PrepareAsync(
        Func<bool> confirmConnectedQuit,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so confirmConnectedQuit, which
            // runs after this await, is invoked on the caller's context.
            var status = await SendAsync(VpnCommandType.Status, statusTimeout, cancellationToken)
                .ConfigureAwait(true);
            if (!status.Success)
            {
                // A failed reply carries no state to trust, so the quit stops here as Failed.
                return VerificationFailed(status);
            }

            switch (status.Status.State)
            {
                case VpnConnectionState.Disconnected:
                    return new TrayQuitResult(
                        TrayQuitDisposition.Exit,
                        TrayResources.Get("QuitTunnelDisconnected"),
                        status);
                // This guard runs only when the state is Connected, so the user is prompted only
                // for a live tunnel; a false answer cancels without sending anything more.
                case VpnConnectionState.Connected when !confirmConnectedQuit():
                    return new TrayQuitResult(
                        TrayQuitDisposition.Canceled,
                        TrayResources.Get("QuitCanceled"),
                        status);
                case VpnConnectionState.Connected:
                    break;
                // A transition in progress blocks the quit, and the result text names the current
                // state through GetOutcomeMessage.
                case VpnConnectionState.Connecting:
                case VpnConnectionState.Disconnecting:
                    return StateNotDisconnected(status);
                // Any other state, such as Error, is reported as a verification failure rather
                // than with a state-specific message.
                default:
                    return VerificationFailed(status);
            }

            // Reached only after the user confirmed quitting a connected tunnel.
            var disconnect = await SendAsync(
                VpnCommandType.ApplicationQuit,
                applicationQuitTimeout,
                cancellationToken).ConfigureAwait(true);
            if (!disconnect.Success)
            {
                return new TrayQuitResult(
                    TrayQuitDisposition.Failed,
                    TrayResources.Get("QuitDisconnectFailed"),
                    disconnect);
            }

            // A successful reply is not enough; the state it reports must already be Disconnected.
            if (disconnect.Status.State != VpnConnectionState.Disconnected)
            {
                return StateNotDisconnected(disconnect);
            }

            // A separate status query confirms the disconnect, and the tray exits only when both
            // the quit reply and this check say Disconnected.
            var verification = await SendAsync(
                VpnCommandType.Status,
                statusTimeout,
                cancellationToken).ConfigureAwait(true);
            if (!verification.Success)
            {
                return VerificationFailed(verification);
            }

            return verification.Status.State == VpnConnectionState.Disconnected
                ? new TrayQuitResult(
                    TrayQuitDisposition.Exit,
                    TrayResources.Get("QuitTunnelDisconnected"),
                    verification)
                : StateNotDisconnected(verification);
        }
        catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            // Catches cancellation that did not come from the caller's token, such as the
            // per-request timeout set in SendAsync, so the text reports a timeout and there is no
            // response.
            return new TrayQuitResult(
                TrayQuitDisposition.Failed,
                TrayResources.Get("QuitTimedOut"),
                null,
                exception);
        }
        catch (Exception exception)
        {
            // Any other exception raised while talking to the service becomes a Failed result with
            // the exception attached, instead of propagating.
            return new TrayQuitResult(
                TrayQuitDisposition.Failed,
                TrayResources.Get("QuitServiceUnavailable"),
                null,
                exception);
        }
    }

    private async Task<VpnResponse> SendAsync(
        VpnCommandType commandType,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        // The linked source cancels on either the caller's token or this call's own timeout, and
        // it is disposed once the send completes, so each request gets a fresh timer.
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(timeout);
        // Each command records the current user name as the requester.
        return await client.SendAsync(
            new VpnCommand
            {
                Command = commandType,
                RequestedBy = Environment.UserName,
            },
            timeoutSource.Token).ConfigureAwait(true);
    }

    private static TrayQuitResult VerificationFailed(VpnResponse response) =>
        new(TrayQuitDisposition.Failed, TrayResources.Get("QuitVerificationFailed"), response);

    /// <summary>
    /// Used for responses whose state is not Disconnected, so the text names that state.
    /// </summary>
    private static TrayQuitResult StateNotDisconnected(VpnResponse response) =>
        new(TrayQuitDisposition.Failed, GetOutcomeMessage(response.Status.State), response);

    /// <summary>
    /// Error maps to the faulted text; Disconnected or any unlisted state falls through to the
    /// generic not-disconnected text.
    /// </summary>
    private static string GetOutcomeMessage(VpnConnectionState state) =>
        state switch
        {
            VpnConnectionState.Connected => TrayResources.Get("QuitStillConnected"),
            VpnConnectionState.Connecting => TrayResources.Get("QuitStillConnecting"),
            VpnConnectionState.Disconnecting => TrayResources.Get("QuitStillDisconnecting"),
            VpnConnectionState.Error => TrayResources.Get("QuitFaulted"),
            _ => TrayResources.Get("QuitNotDisconnected"),
        };
}
