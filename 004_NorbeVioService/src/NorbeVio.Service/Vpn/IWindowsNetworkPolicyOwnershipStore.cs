/*
 * Stores the network policy ownership record at StatePath, with load, which may yield null, save
 * and delete.
 */
namespace NorbeVio.Service.Vpn;

public interface IWindowsNetworkPolicyOwnershipStore
{
    string StatePath { get; }
    Task<WindowsNetworkPolicyOwnership?> LoadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(WindowsNetworkPolicyOwnership ownership, CancellationToken cancellationToken = default);
    Task DeleteAsync(CancellationToken cancellationToken = default);
}
