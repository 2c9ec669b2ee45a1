/*
 * Defines the status snapshot the Service returns and the record of its last lifecycle operation.
 * The defaults make a fresh snapshot show a logged-out account and an empty catalog rather than
 * nulls. The connection state of a fresh snapshot is Idle, the first enum member.
 */
using System.Text.Json.Serialization;
using NorbeVio.Shared.Ipc;

namespace NorbeVio.Shared.Models;

public enum VpnConnectionState
{
    Idle,
    Disconnected,
    Connecting,
    Connected,
    Disconnecting,
    Error
}

/// <summary>
/// The Service's authoritative state, sent with every response.
/// </summary>
public sealed record VpnStatusSnapshot
{
    public VpnConnectionState State { get; init; }

    public AccountStatusSnapshot Account { get; init; } = AccountStatusSnapshot.LoggedOut();

    public string Message { get; init; } = string.Empty;

    /// <summary>
    /// The only property with a public setter, so its timestamp can be changed after the record is
    /// built.
    /// </summary>
    public DateTimeOffset LastUpdatedUtc { get; set; }

    public string? ServiceInstanceId { get; init; }

    public string? DeviceId { get; init; }

    public string? SelectedServerId { get; init; }

    public string? ConnectedServerId { get; init; }

    public string? ConnectedServerName { get; init; }

    public string? AssignedAddress { get; init; }

    public ServerCatalogInfo Servers { get; init; } = ServerCatalogInfo.Empty();

    /// <summary>
    /// Serialized through its own converter instead of the serializer's default enum handling.
    /// </summary>
    [JsonConverter(typeof(AppVersionSupportStateJsonConverter))]
    public AppVersionSupportState AppVersionSupport { get; init; }

    public string? WarningCode { get; init; }

    public string? WarningMessage { get; init; }

    public VpnOperationSnapshot? Operation { get; init; }

    /// <summary>
    /// Returns Idle, the logged-out account, an empty catalog and a waiting message.
    /// </summary>
    public static VpnStatusSnapshot CreateDefault() => new() { Message = "Waiting for the VPN service." };
}

/// <summary>
/// The last lifecycle mutation (connect, disconnect, login, logout) the Service ran, so a client that
/// lost the reply can reconcile it by request id.
/// </summary>
public sealed record VpnOperationSnapshot
{
    public string OperationId { get; init; } = string.Empty;

    public string? RequestId { get; init; }

    /// <summary>
    /// If this is never set, it reads as Status, the first VpnCommandType member.
    /// </summary>
    public VpnCommandType CommandKind { get; init; }

    public string Outcome { get; init; } = string.Empty;

    public bool IsTerminal { get; init; }

    public bool Success { get; init; }

    public string Message { get; init; } = string.Empty;

    public string? ErrorCode { get; init; }
}
