/*
 * Maps a VPN status snapshot and a local busy flag to what the tray shows: a visual state that
 * selects the icon color, which panel is visible, and resource keys for the status text and the
 * connect caption. Resolve combines ResolveState with the two private key resolvers. Logged-out
 * users see login prompts unless the tunnel is still connected, and being logged out or having
 * access revoked forces the neutral visual state.
 */
using NorbeVio.Shared.Models;

namespace NorbeVio.Tray;

/// <summary>
/// Resolve always sets exactly one of the two panel flags, login when logged out and account
/// otherwise.
/// </summary>
internal sealed record TrayVisualSnapshot(
    TrayVisualState State,
    bool IsAuthenticated,
    bool ShowLoginPanel,
    bool ShowAccountPanel,
    string StateResourceKey,
    string ConnectCaptionResourceKey);

internal static class TrayVisualPresentation
{
    public static TrayVisualSnapshot Resolve(VpnStatusSnapshot status, bool isBusy)
    {
        ArgumentNullException.ThrowIfNull(status);

        // Any account state other than LoggedOut counts as authenticated.
        var isAuthenticated = status.Account.State != AccountConnectionState.LoggedOut;
        var accessRevoked = TrayStatusPresentation.IsAccessRevoked(status);
        var state = ResolveState(status.State, isAuthenticated, accessRevoked, isBusy);
        // While connected, a logged-out user still gets the ordinary key, for example
        // StateProtected, instead of StateLoggedOut.
        var stateResourceKey = !isAuthenticated && status.State != VpnConnectionState.Connected
            ? "StateLoggedOut"
            : ResolveStateResourceKey(status, isBusy);
        var connectCaptionResourceKey = !isAuthenticated && status.State != VpnConnectionState.Connected
            ? "CaptionLoginFirst"
            : ResolveConnectCaptionResourceKey(status.State, isBusy);

        return new TrayVisualSnapshot(
            state,
            isAuthenticated,
            ShowLoginPanel: !isAuthenticated,
            ShowAccountPanel: isAuthenticated,
            stateResourceKey,
            connectCaptionResourceKey);
    }

    public static TrayVisualState ResolveState(
        VpnConnectionState connectionState,
        bool isAuthenticated,
        bool accessRevoked,
        bool isBusy)
    {
        // The checks run in priority order: logged-out or revoked beats busy, and busy beats the
        // connection state. For example, revoked access while Connecting gives Neutral.
        if (!isAuthenticated || accessRevoked)
        {
            return TrayVisualState.Neutral;
        }

        if (isBusy || connectionState is VpnConnectionState.Connecting or VpnConnectionState.Disconnecting)
        {
            return TrayVisualState.Transitional;
        }

        // Error, Idle and any other state fall back to Neutral.
        return connectionState switch
        {
            VpnConnectionState.Disconnected => TrayVisualState.Disconnected,
            VpnConnectionState.Connected => TrayVisualState.Protected,
            _ => TrayVisualState.Neutral
        };
    }

    /// <summary>
    /// Each visual state has a fixed opaque color (FromArgb with three arguments sets alpha to
    /// 255), and Neutral shares the fallback color with any unlisted state.
    /// </summary>
    public static Color GetStateColor(TrayVisualState state)
    {
        return state switch
        {
            TrayVisualState.Disconnected => Color.FromArgb(239, 68, 68),
            TrayVisualState.Transitional => Color.FromArgb(245, 158, 11),
            TrayVisualState.Protected => Color.FromArgb(34, 197, 94),
            _ => Color.FromArgb(113, 128, 150)
        };
    }

    private static string ResolveStateResourceKey(VpnStatusSnapshot status, bool isBusy)
    {
        // Revocation is reported only when not busy and not already disconnected, so a revoked
        // tunnel that is disconnected shows StateDisconnected.
        if (!isBusy &&
            TrayStatusPresentation.IsAccessRevoked(status) &&
            status.State != VpnConnectionState.Disconnected)
        {
            return "StateAccessRevoked";
        }

        if (isBusy)
        {
            return "StateWorking";
        }

        return status.State switch
        {
            VpnConnectionState.Connected => "StateProtected",
            VpnConnectionState.Connecting => "StateConnecting",
            VpnConnectionState.Disconnecting => "StateDisconnecting",
            VpnConnectionState.Error => "StateNeedsAttention",
            VpnConnectionState.Idle => "StateUnknown",
            _ => "StateDisconnected"
        };
    }

    private static string ResolveConnectCaptionResourceKey(VpnConnectionState state, bool isBusy)
    {
        if (isBusy)
        {
            return "CaptionWorking";
        }

        // Every state without its own caption, including Error and Idle, offers CaptionConnect.
        return state switch
        {
            VpnConnectionState.Connected => "CaptionDisconnect",
            VpnConnectionState.Connecting => "CaptionConnecting",
            VpnConnectionState.Disconnecting => "CaptionDisconnecting",
            _ => "CaptionConnect"
        };
    }
}
