/*
 * Abstracts Windows routing. It lists physical route candidates while leaving out one named
 * interface, waits on a named interface, and adds and removes managed routes. It also queries the
 * best interface and route diagnostics for a destination address, and checks whether a previously
 * found physical route still holds. Every call is async and cancellable.
 */
using NorbeVio.Service.Api;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace NorbeVio.Service.Vpn;

public interface IWindowsIpRouteManager
{
    Task<IReadOnlyList<PhysicalRouteCandidate>> GetEffectivePhysicalRoutesAsync(
        string excludedInterfaceName,
        CancellationToken cancellationToken = default);
    Task<uint> WaitForInterfaceAsync(
        string interfaceName,
        CancellationToken cancellationToken = default);
    Task AddAsync(ManagedRouteRecord route,
        CancellationToken cancellationToken = default);
    Task RemoveAsync(ManagedRouteRecord route,
        CancellationToken cancellationToken = default);
    Task<uint> GetBestInterfaceIndexAsync(
        IPAddress destination,
        CancellationToken cancellationToken = default);
    Task<WindowsRouteDiagnostics> GetRouteDiagnosticsAsync(
        IPAddress destination,
        CancellationToken cancellationToken = default);
    Task<bool> IsPhysicalRouteCurrentAsync(
        PhysicalRouteCandidate route,
        CancellationToken cancellationToken = default);
}
