/*
 * Disconnect step for a physical network change, returning a bool asynchronously.
 */
namespace NorbeVio.Service.Vpn;

public interface IWindowsNetworkChangeTransition
{
    Task<bool> DisconnectForPhysicalNetworkChangeAsync(CancellationToken cancellationToken);
}
