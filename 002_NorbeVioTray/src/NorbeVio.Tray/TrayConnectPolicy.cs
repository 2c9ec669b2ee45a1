/*
 * Decides whether the tray's connect/disconnect toggle is enabled, and which resource key explains
 * a block caused by the app's version support state. Both methods check the connection state
 * first, so an existing connection can always be ended. Only CanToggle looks at the account, the
 * server and the persisted identity.
 */
using NorbeVio.Shared.Models;

namespace NorbeVio.Tray;

internal static class TrayConnectPolicy
{
    public static bool CanToggle(
        VpnConnectionState connectionState,
        AccountStatusSnapshot account,
        AppVersionSupportState supportState,
        bool isBusy,
        bool hasServer,
        bool canRecoverPersistedIdentity)
    {
        // Busy work or a transition in progress blocks the toggle before any account or version
        // check.
        if (isBusy || connectionState is VpnConnectionState.Connecting or VpnConnectionState.Disconnecting)
        {
            return false;
        }

        // A live connection can always be ended, even with an inactive subscription or an
        // unsupported version.
        if (connectionState is VpnConnectionState.Connected)
        {
            return true;
        }

        // A MissingDevice account passes the eligibility check but can connect only when the
        // persisted identity can be recovered.
        if (!IsEligibleForConnect(account) ||
            (account.State is AccountConnectionState.MissingDevice &&
             !canRecoverPersistedIdentity))
        {
            return false;
        }

        // A recoverable identity can stand in for a missing server.
        return supportState is not (AppVersionSupportState.Unsupported or AppVersionSupportState.Stale) &&
               (hasServer || canRecoverPersistedIdentity);
    }

    private static bool IsEligibleForConnect(AccountStatusSnapshot account)
    {
        return account.SubscriptionActive &&
               account.State is AccountConnectionState.Active or AccountConnectionState.RenewalWarning or AccountConnectionState.MissingDevice;
    }

    public static string? GetBlockedDetailResourceKey(
        VpnConnectionState connectionState,
        AppVersionSupportState supportState)
    {
        // Returns null when connected, because CanToggle never blocks in that state.
        if (connectionState is VpnConnectionState.Connected)
        {
            return null;
        }

        return supportState switch
        {
            AppVersionSupportState.Unsupported => "DetailUpdateRequired",
            AppVersionSupportState.Stale => "DetailSupportPolicyStale",
            _ => null
        };
    }
}
