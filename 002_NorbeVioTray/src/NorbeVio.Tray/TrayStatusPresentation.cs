/*
 * Turns a Service status snapshot into the one localized line the Tray shows. A warning comes
 * first. An inactive subscription comes next, while not connected. The connection state comes
 * last. Unknown warning codes and unknown states fall back to generic strings.
 */
using NorbeVio.Shared.Models;

namespace NorbeVio.Tray;

internal static class TrayStatusPresentation
{
    /// <summary>
    /// The comparison is ordinal, so the code must match exactly, including case.
    /// </summary>
    private const string AccessRevokedWarningCode = "access_revoked";

    public static bool IsAccessRevoked(VpnStatusSnapshot status) =>
        string.Equals(status.WarningCode, AccessRevokedWarningCode, StringComparison.Ordinal);

    public static string GetDisplayMessage(VpnStatusSnapshot status)
    {
        // Any non-blank warning wins, even while connected. An unrecognised code still gives the
        // generic warning text.
        if (!string.IsNullOrWhiteSpace(status.WarningCode))
        {
            return GetWarningText(status.WarningCode);
        }

        // The inactive-subscription message applies only when not connected, so a live connection
        // still shows as connected.
        if (status.State != VpnConnectionState.Connected &&
            status.Account.State == AccountConnectionState.SubscriptionInactive)
        {
            return TrayResources.Get("ErrorSubscriptionInactive");
        }

        return status.State switch
        {
            VpnConnectionState.Connected => TrayResources.Get("StatusConnected"),
            VpnConnectionState.Connecting => TrayResources.Get("StatusConnecting"),
            VpnConnectionState.Disconnecting => TrayResources.Get("StatusDisconnecting"),
            VpnConnectionState.Disconnected => TrayResources.Get("StatusDisconnected"),
            VpnConnectionState.Error => TrayResources.Get("StatusError"),
            _ => TrayResources.Get("StatusWaiting")
        };
    }

    public static string GetWarningText(string? warningCode) => warningCode switch
    {
        "heartbeat_failed" => TrayResources.Get("WarningHeartbeatFailed"),
        "offline_report_failed" => TrayResources.Get("WarningOfflineReportFailed"),
        AccessRevokedWarningCode => TrayResources.Get("WarningAccessRevoked"),
        _ => TrayResources.Get("WarningGeneric")
    };
}
