/*
 * An immutable record, versioned by SchemaVersion, of what one generation owns: its state, control
 * host, timestamps, control addresses stored as strings, and its routes and filters. The lists
 * default to empty rather than null.
 */
namespace NorbeVio.Service.Vpn;

public sealed record WindowsNetworkPolicyOwnership
{
    public const int CurrentSchemaVersion = 1;

    public int SchemaVersion { get; init; } = CurrentSchemaVersion;
    public required Guid Generation { get; init; }
    public required string State { get; init; }
    public required string ControlHost { get; init; }
    public required DateTimeOffset CreatedAtUtc { get; init; }
    public required DateTimeOffset UpdatedAtUtc { get; init; }
    public DateTimeOffset AddressExpiresAtUtc { get; init; }
    public uint? TunnelInterfaceIndex { get; init; }
    public IReadOnlyList<string> ControlAddresses { get; init; } = [];
    public IReadOnlyList<ManagedRouteRecord> Routes { get; init; } = [];
    public IReadOnlyList<ManagedWfpFilterRecord> Filters { get; init; } = [];
}
