/*
 * Immutable records that carry physical route candidates, Windows routing table rows and lookup
 * diagnostics, and the routes and WFP filters the service keeps track of as its own.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace NorbeVio.Service.Vpn;

public sealed record PhysicalRouteCandidate(
    AddressFamily Family,
    uint InterfaceIndex,
    IPAddress NextHop,
    uint RouteMetric,
    uint InterfaceMetric,
    string InterfaceName)
{
    /// <summary>
    /// The sum is taken in ulong so that two uint metrics cannot overflow; for example 4294967295 +
    /// 10 gives 4294967305.
    /// </summary>
    public ulong EffectiveMetric => (ulong)RouteMetric + InterfaceMetric;
}

public sealed record WindowsRouteEntry(
    string Destination,
    byte PrefixLength,
    uint InterfaceIndex,
    string NextHop,
    uint Metric,
    int Protocol);

public sealed record WindowsRouteDiagnostics(
    string Destination,
    uint BestInterfaceIndex,
    string BestRouteDestination,
    byte BestRoutePrefixLength,
    string BestNextHop,
    uint BestRouteMetric,
    IReadOnlyList<WindowsRouteEntry> MatchingRoutes);

public sealed record ManagedRouteRecord
{
    public required ManagedRouteKind Kind { get; init; }
    public required string Destination { get; init; }
    public required byte PrefixLength { get; init; }
    public required uint InterfaceIndex { get; init; }
    public required string NextHop { get; init; }
    public required uint Metric { get; init; }
    /// <summary>
    /// Unlike the other members this is not required, so it is false when an initializer leaves it
    /// out.
    /// </summary>
    public bool Installed { get; init; }
}

public sealed record ManagedWfpFilterRecord
{
    public required Guid Key { get; init; }
    public required string Purpose { get; init; }
    /// <summary>
    /// Not required, so it stays 0 unless it is set.
    /// </summary>
    public ulong FilterId { get; init; }
}
