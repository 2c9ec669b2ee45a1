/*
 * Internal contract that reports the current VPN connection state asynchronously.
 */
using NorbeVio.Shared.Models;

namespace NorbeVio.Service.Vpn;

internal interface IWireGuardStatusProvider
{
    Task<VpnConnectionState> GetConnectionStateAsync(CancellationToken cancellationToken = default);
}
