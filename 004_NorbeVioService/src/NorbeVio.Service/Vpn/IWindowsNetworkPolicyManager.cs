/*
 * Declares the steps of the fail-closed Windows network policy around a tunnel. The prepare,
 * install-safety, complete, enter-recovery and reconnect steps each return a
 * WindowsNetworkPolicyPlan. The later steps take a plan as input, so a caller passes on the plan
 * an earlier step returned.
 */
namespace NorbeVio.Service.Vpn;

/// <summary>The fail-closed Windows network policy around a WireGuard tunnel.</summary>
public interface IWindowsNetworkPolicyManager
{
    WindowsNetworkSecurityState SecurityState { get; }
    Task<WindowsNetworkPolicyPlan> PrepareAsync(WireGuardTunnelContextSnapshot snapshot, string wireGuardExecutablePath, CancellationToken cancellationToken = default);
    Task<WindowsNetworkPolicyPlan> InstallSafetyAsync(WindowsNetworkPolicyPlan plan, CancellationToken cancellationToken = default);
    Task<WindowsNetworkPolicyPlan> CompleteTunnelAsync(WindowsNetworkPolicyPlan plan, string tunnelInterfaceName, CancellationToken cancellationToken = default);
    Task VerifyAsync(WindowsNetworkPolicyPlan plan, CancellationToken cancellationToken = default);
    /// <summary>
    /// Unlike InstallSafetyAsync and CompleteTunnelAsync it takes no plan, yet it still returns
    /// one.
    /// </summary>
    Task<WindowsNetworkPolicyPlan> EnterRecoveryControlOnlyAsync(CancellationToken cancellationToken = default);
    Task RefreshControlAddressesAsync(CancellationToken cancellationToken = default);
    Task<bool> IsActiveAsync(CancellationToken cancellationToken = default);
    Task<bool> HasPhysicalNetworkChangedAsync(CancellationToken cancellationToken = default);
    Task<WindowsNetworkPolicyPlan> PrepareReconnectAsync(WindowsNetworkPolicyPlan plan, CancellationToken cancellationToken = default);
    Task MarkErrorBlockedAsync(CancellationToken cancellationToken = default);
    Task RemoveAsync(CancellationToken cancellationToken = default);
    Task RecoverStaleAsync(CancellationToken cancellationToken = default);
}
