/*
 * Records for a device's periodic status report and the reply, which suggests how often to report
 * next and flags an outdated client version, a revoked device or a server not accepting
 * connections.
 */
namespace NorbeVio.Shared.Models;

public sealed record ApiDeviceHeartbeatRequest
{
    public string DeviceId { get; init; } = string.Empty;

    public string? ClientVersion { get; init; }

    public string? OperatingSystemName { get; init; }

    public string? OperatingSystemVersion { get; init; }

    public string? Architecture { get; init; }

    public bool TunnelConnected { get; init; }

    public string? CurrentServerId { get; init; }

    public string? AssignedVpnAddress { get; init; }

    /// <summary>
    /// Nullable, so a request may leave out the moment the reported status was captured.
    /// </summary>
    public DateTimeOffset? EventTimestamp { get; init; }
}

public sealed record ApiDeviceHeartbeatResponse
{
    public DateTimeOffset AcceptedAt { get; init; }

    public int RecommendedHeartbeatSeconds { get; init; }

    public bool ClientVersionOutdated { get; init; }

    public bool DeviceRevoked { get; init; }

    public bool AssignedServerAcceptingConnections { get; init; }

    public string? AdministrativeMessage { get; init; }
}
