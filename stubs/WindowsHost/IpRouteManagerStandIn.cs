// Stand-in for the Windows IP route table (iphlpapi: GetIpForwardTable2, CreateIpForwardEntry2,
// DeleteIpForwardEntry2, GetBestRoute2). It starts from this machine's real IPv4 default route, keeps the
// Service's managed routes in memory, and answers best-route questions by longest prefix over both.
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using NorbeVio.Service.Vpn;

namespace NorbeVio.Stubs.WindowsHost;

public sealed class IpRouteManagerStandIn : IWindowsIpRouteManager
{
    private const uint TunnelInterfaceIndexBase = 1000;
    private readonly object _lock = new();
    private readonly List<ManagedRouteRecord> _routes = [];
    private readonly Dictionary<string, uint> _tunnelInterfaces = new(StringComparer.OrdinalIgnoreCase);

    public IReadOnlyList<ManagedRouteRecord> Routes
    {
        get
        {
            lock (_lock)
            {
                return _routes.ToArray();
            }
        }
    }

    public Task<IReadOnlyList<PhysicalRouteCandidate>> GetEffectivePhysicalRoutesAsync(string excludedInterfaceName, CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<PhysicalRouteCandidate>>(ReadPhysicalRoutes()
            .Where(route => !string.Equals(route.InterfaceName, excludedInterfaceName, StringComparison.OrdinalIgnoreCase))
            .ToArray());

    public Task<uint> WaitForInterfaceAsync(string interfaceName, CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            if (!_tunnelInterfaces.TryGetValue(interfaceName, out var index))
            {
                // Returns at once with an index invented from 1000 upward, without waiting for any
                // adapter to appear; names that differ only in case share one index.
                index = TunnelInterfaceIndexBase + (uint)_tunnelInterfaces.Count;
                _tunnelInterfaces[interfaceName] = index;
            }

            return Task.FromResult(index);
        }
    }

    public Task AddAsync(ManagedRouteRecord route, CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            if (_routes.Any(existing => SameRoute(existing, route)))
            {
                throw new IOException($"The route {route.Destination}/{route.PrefixLength} already exists.");
            }

            _routes.Add(route with { Installed = true });
        }

        return Task.CompletedTask;
    }

    public Task RemoveAsync(ManagedRouteRecord route, CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            // A route that is not present is ignored silently here, whereas DeleteIpForwardEntry2
            // returns ERROR_NOT_FOUND.
            _routes.RemoveAll(existing => SameRoute(existing, route));
        }

        return Task.CompletedTask;
    }

    public async Task<uint> GetBestInterfaceIndexAsync(IPAddress destination, CancellationToken cancellationToken = default) =>
        (await GetRouteDiagnosticsAsync(destination, cancellationToken).ConfigureAwait(false)).BestInterfaceIndex;

    public Task<WindowsRouteDiagnostics> GetRouteDiagnosticsAsync(IPAddress destination, CancellationToken cancellationToken = default)
    {
        List<WindowsRouteEntry> entries;
        lock (_lock)
        {
            entries = _routes
                .Select(route => new WindowsRouteEntry(route.Destination, route.PrefixLength, route.InterfaceIndex, route.NextHop, route.Metric, Protocol: 3))
                .ToList();
        }

        entries.AddRange(ReadPhysicalRoutes()
            .Where(route => route.Family == destination.AddressFamily)
            .Select(route => new WindowsRouteEntry(
                route.Family == AddressFamily.InterNetwork ? "0.0.0.0" : "::",
                0,
                route.InterfaceIndex,
                route.NextHop.ToString(),
                route.RouteMetric,
                Protocol: 2)));
        var matching = entries.Where(entry => Matches(entry, destination)).ToArray();
        // Ties on prefix length are broken by route metric alone, while Windows ranks routes by
        // route metric plus interface metric.
        var best = matching.OrderByDescending(entry => entry.PrefixLength).ThenBy(entry => entry.Metric).FirstOrDefault()
            ?? throw new IOException($"No route to {destination}.");
        return Task.FromResult(new WindowsRouteDiagnostics(
            destination.ToString(),
            best.InterfaceIndex,
            best.Destination,
            best.PrefixLength,
            best.NextHop,
            best.Metric,
            matching));
    }

    public Task<bool> IsPhysicalRouteCurrentAsync(PhysicalRouteCandidate route, CancellationToken cancellationToken = default) =>
        Task.FromResult(ReadPhysicalRoutes().Contains(route));

    /// <summary>
    /// Only IPv4 gateways of adapters that are up and not loopback are read, each as a default
    /// route with fixed metrics of 0 and 25, unlike GetIpForwardTable2, which returns the whole
    /// table for both families with their real metrics.
    /// </summary>
    private static IEnumerable<PhysicalRouteCandidate> ReadPhysicalRoutes() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(adapter => adapter.OperationalStatus == OperationalStatus.Up && adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(adapter => adapter.GetIPProperties().GatewayAddresses
                .Where(gateway => gateway.Address.AddressFamily == AddressFamily.InterNetwork && !gateway.Address.Equals(IPAddress.Any))
                .Select(gateway => new PhysicalRouteCandidate(
                    AddressFamily.InterNetwork,
                    (uint)adapter.GetIPProperties().GetIPv4Properties().Index,
                    gateway.Address,
                    RouteMetric: 0,
                    InterfaceMetric: 25,
                    adapter.Name)));

    private static bool Matches(WindowsRouteEntry entry, IPAddress destination)
    {
        if (!IPAddress.TryParse(entry.Destination, out var network) || network.AddressFamily != destination.AddressFamily)
        {
            return false;
        }

        var networkBytes = network.GetAddressBytes();
        var destinationBytes = destination.GetAddressBytes();
        for (var bit = 0; bit < entry.PrefixLength; bit++)
        {
            var mask = 0x80 >> (bit % 8);
            if ((networkBytes[bit / 8] & mask) != (destinationBytes[bit / 8] & mask))
            {
                return false;
            }
        }

        return true;
    }

    private static bool SameRoute(ManagedRouteRecord left, ManagedRouteRecord right) =>
        left.Destination == right.Destination && left.PrefixLength == right.PrefixLength
        && left.InterfaceIndex == right.InterfaceIndex && left.NextHop == right.NextHop;
}
