using System.Net;
using System.Net.Sockets;
using NorbeVio.Service.Api;
using NorbeVio.Service.Configuration;
using Microsoft.Extensions.Options;

namespace NorbeVio.Service.Vpn;

/// <summary>
/// Resolves a host through the system resolver and keeps only the safe unicast addresses the
/// network policy may admit, valid until the next address refresh plus its overlap.
/// </summary>
public sealed class ControlPlaneAddressResolver(IOptions<NorbeVioOptions> options, TimeProvider timeProvider) : IControlPlaneAddressResolver
{
    public async Task<ControlPlaneAddressSnapshot> ResolveAsync(
        string host,
        IReadOnlyCollection<AddressFamily> availableFamilies,
        CancellationToken cancellationToken = default)
    {
        var addresses = await Dns.GetHostAddressesAsync(host, cancellationToken).ConfigureAwait(false);
        var resolvedAt = timeProvider.GetUtcNow();
        var lifetime = TimeSpan.FromMinutes(
            Math.Max(1, options.Value.ControlPlaneAddressRefreshMinutes) + Math.Max(0, options.Value.ControlPlaneAddressOverlapMinutes));
        return new ControlPlaneAddressSnapshot
        {
            Host = host,
            Addresses = ControlPlanePolicyPlanner.ValidateAddresses(addresses, availableFamilies),
            ResolvedAtUtc = resolvedAt,
            ExpiresAtUtc = resolvedAt + lifetime
        };
    }
}
