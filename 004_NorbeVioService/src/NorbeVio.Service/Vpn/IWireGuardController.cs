/*
 * Connects and disconnects the WireGuard tunnel, each call returning a bool asynchronously.
 */
namespace NorbeVio.Service.Vpn;

public interface IWireGuardController
{
    Task<bool> ConnectAsync(CancellationToken cancellationToken = default);
    Task<bool> DisconnectAsync(CancellationToken cancellationToken = default);
}
