/*
 * Filters and orders the inputs for a control-plane network policy. Resolved addresses are
 * narrowed to unicast addresses in families that have a route, default-route candidates are
 * reduced to one per family, and an endpoint string is split into host and port. The methods keep
 * no state, and each one throws instead of returning an empty result.
 */
using System.Net;
using System.Net.Sockets;

namespace NorbeVio.Service.Vpn;

internal static class ControlPlanePolicyPlanner
{
    /// <summary>
    /// ValidateAddresses throws, rather than truncating, when more than this many addresses pass
    /// filtering.
    /// </summary>
    public const int MaximumAddressCount = 16;

    public static IReadOnlyList<IPAddress> ValidateAddresses(
        IEnumerable<IPAddress> addresses,
        IReadOnlyCollection<AddressFamily> availableFamilies)
    {
        ArgumentNullException.ThrowIfNull(addresses);
        ArgumentNullException.ThrowIfNull(availableFamilies);

        var validated = addresses
            .Where(address => address is not null)
            .Select(address => address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address)
            .Where(address => availableFamilies.Contains(address.AddressFamily))
            .Where(IsSafeUnicastAddress)
            .Distinct(IPAddressComparer.Instance)
            .OrderBy(address => address.AddressFamily == AddressFamily.InterNetwork ? 0 : 1)
            .ThenBy(address => Convert.ToHexString(address.GetAddressBytes()), StringComparer.Ordinal)
            .Take(MaximumAddressCount + 1)
            .ToArray();

        if (validated.Length == 0)
        {
            throw new IOException("The Cyrafen control hostname did not resolve to a safe address with a usable physical route.");
        }

        if (validated.Length > MaximumAddressCount)
        {
            throw new IOException($"The Cyrafen control hostname resolved to more than {MaximumAddressCount} addresses.");
        }

        return validated;
    }

    public static IReadOnlyDictionary<AddressFamily, PhysicalRouteCandidate> SelectPhysicalRoutes(
        IEnumerable<PhysicalRouteCandidate> candidates)
    {
        ArgumentNullException.ThrowIfNull(candidates);

        // Drops candidates with interface index 0, a next hop from another family, or an
        // unspecified next hop. Within each family the lowest effective metric wins, with
        // interface index and next-hop bytes breaking ties.
        var selected = candidates
            .Where(
                candidate =>
                    candidate.InterfaceIndex != 0 &&
                    candidate.NextHop.AddressFamily == candidate.Family &&
                    !candidate.NextHop.Equals(IPAddress.Any) &&
                    !candidate.NextHop.Equals(IPAddress.IPv6Any))
            .GroupBy(candidate => candidate.Family)
            .Select(group => group
                .OrderBy(candidate => candidate.EffectiveMetric)
                .ThenBy(candidate => candidate.InterfaceIndex)
                .ThenBy(candidate => Convert.ToHexString(candidate.NextHop.GetAddressBytes()), StringComparer.Ordinal)
                .First())
            .ToDictionary(candidate => candidate.Family);

        if (selected.Count == 0)
        {
            throw new IOException("No effective non-WireGuard default route is available.");
        }

        return selected;
    }

    public static (string Host, ushort Port) ParseWireGuardEndpoint(string endpoint)
    {
        // The scheme prefix lets Uri parse host:port, including bracketed IPv6. Input without a
        // port gets Port -1 for this scheme and is rejected.
        if (!Uri.TryCreate("udp://" + endpoint?.Trim(), UriKind.Absolute, out var value) ||
            string.IsNullOrWhiteSpace(value.Host) ||
            value.Port is <= 0 or > ushort.MaxValue)
        {
            throw new InvalidDataException("The selected WireGuard endpoint is invalid.");
        }

        // The range test above means the checked cast cannot overflow.
        return (value.IdnHost, checked((ushort)value.Port));
    }

    public static bool IsSafeUnicastAddress(IPAddress address)
    {
        if (IPAddress.IsLoopback(address) ||
            address.Equals(IPAddress.Any) ||
            address.Equals(IPAddress.IPv6Any))
        {
            return false;
        }

        var bytes = address.GetAddressBytes();
        if (address.AddressFamily == AddressFamily.InterNetwork)
        {
            return bytes[0] switch
            {
                0 or 127 => false,
                >= 224 => false,
                10 => false,
                100 when bytes[1] is >= 64 and <= 127 => false,
                169 when bytes[1] == 254 => false,
                172 when bytes[1] is >= 16 and <= 31 => false,
                192 when bytes[1] == 168 => false,
                _ => true
            };
        }

        if (address.AddressFamily != AddressFamily.InterNetworkV6)
        {
            return false;
        }

        // The mask test matches the fc00::/7 unique local block.
        return !address.IsIPv6LinkLocal &&
               !address.IsIPv6Multicast &&
               !address.IsIPv6SiteLocal &&
               (bytes[0] & 0xfe) != 0xfc;
    }

    private sealed class IPAddressComparer : IEqualityComparer<IPAddress>
    {
        public static IPAddressComparer Instance { get; } = new();

        public bool Equals(IPAddress? x, IPAddress? y)
            => x is not null && y is not null && x.Equals(y);

        public int GetHashCode(IPAddress obj) => obj.GetHashCode();
    }
}
