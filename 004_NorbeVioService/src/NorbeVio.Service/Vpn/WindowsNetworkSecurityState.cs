/*
 * Enumerates nine Windows network security states, five of them ending in `Blocked`.
 */
namespace NorbeVio.Service.Vpn;

public enum WindowsNetworkSecurityState
{
    StartupRecovery,
    DisconnectedOpen,
    PreparingBlocked,
    ConnectingBlocked,
    ConnectedSecure,
    ReconnectingBlocked,
    RecoveryControlOnly,
    DisconnectingBlocked,
    ErrorBlocked
}
