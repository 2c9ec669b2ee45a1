/*
 * Recovery controller contract that exposes the current network security state. It offers three
 * async transitions, each returning bool: enter recovery-control-only, reconnect from recovery and
 * exit to disconnected.
 */
namespace NorbeVio.Service.Vpn;

public interface IWindowsWireGuardRecoveryController
{
    WindowsNetworkSecurityState NetworkSecurityState { get; }
    Task<bool> EnterRecoveryControlOnlyAsync(CancellationToken cancellationToken = default);
    Task<bool> ReconnectFromRecoveryAsync(CancellationToken cancellationToken = default);
    Task<bool> ExitRecoveryToDisconnectedAsync(CancellationToken cancellationToken = default);
}
