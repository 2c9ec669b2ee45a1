/*
 * Records for reporting a device's connection state and the acknowledgement that echoes it back
 * with acceptance details.
 */
namespace NorbeVio.Shared.Models;

public sealed record ApiDeviceConnectionStateRequest
{
    /// <summary>
    /// Left unset, this and Reason describe a user-initiated disconnect.
    /// </summary>
    public string State { get; init; } = "disconnected";

    public DateTimeOffset OccurredAt { get; init; }

    public string? Reason { get; init; } = "user_disconnect";
}

public sealed record ApiDeviceConnectionStateResponse
{
    public string DeviceId { get; init; } = string.Empty;

    public string State { get; init; } = string.Empty;

    public string Reason { get; init; } = string.Empty;

    public DateTimeOffset AcceptedAt { get; init; }

    public bool StateChanged { get; init; }
}
