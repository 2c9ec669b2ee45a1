/*
 * Declares the one call a client needs: send a VpnCommand and await the Service's VpnResponse.
 */
namespace NorbeVio.Shared.Ipc;

public interface IVpnPipeClient
{
    Task<VpnResponse> SendAsync(VpnCommand command, CancellationToken cancellationToken = default);
}
