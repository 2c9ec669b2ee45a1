/*
 * Resolves a host into an address snapshot, limited to the address families passed in.
 */
using System.Net.Sockets;
using NorbeVio.Service.Api;

namespace NorbeVio.Service.Vpn;

public interface IControlPlaneAddressResolver
{
    Task<ControlPlaneAddressSnapshot> ResolveAsync(
        string host,
        IReadOnlyCollection<AddressFamily> availableFamilies,
        CancellationToken cancellationToken = default);
}
