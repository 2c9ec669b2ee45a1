/*
 * Immutable records carry API payloads through System.Text.Json: a user summary, a server's
 * display and endpoint settings, a device's key and revocation time, and a request to provision a
 * VPN device. The records hold no shared state and have no call order. Their non-nullable strings
 * start as empty, so a field missing from the JSON is read as empty rather than null.
 */
using System.Text.Json.Serialization;

namespace NorbeVio.Shared.Models;

public sealed record ApiUserSummary
{
    public string Id { get; init; } = string.Empty;
    public string Email { get; init; } = string.Empty;
    public bool EmailVerified { get; init; }
    public bool SubscriptionActive { get; init; }
    public string? SubscriptionProvider { get; init; }
    public string SubscriptionStatus { get; init; } = string.Empty;
    /// <summary>
    /// Role is read and written through ApiUserRoleJsonConverter instead of the default string
    /// handling.
    /// </summary>
    [JsonConverter(typeof(ApiUserRoleJsonConverter))]
    public string Role { get; init; } = string.Empty;
    public DateTimeOffset CreatedAt { get; init; }
}

public sealed record ApiServerInfo
{
    public string DisplayName { get; init; } = string.Empty;
    public string CountryCode { get; init; } = string.Empty;
    public bool ShowCountryFlag { get; init; }
    public string? FlagAssetPath { get; init; }
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Country { get; init; } = string.Empty;
    public string City { get; init; } = string.Empty;
    public string EndpointHost { get; init; } = string.Empty;
    public int EndpointPort { get; init; }
    public string PublicKey { get; init; } = string.Empty;
    public string AllowedIps { get; init; } = string.Empty;
    public string Dns { get; init; } = string.Empty;
    public int CapacityLimit { get; init; }
}

public sealed record ApiDeviceInfo
{
    public string Id { get; init; } = string.Empty;
    public string PublicKey { get; init; } = string.Empty;
    public DateTimeOffset? RevokedAt { get; init; }
}

public sealed record ApiProvisionVpnRequest
{
    public string DeviceName { get; init; } = string.Empty;
    public string PublicKey { get; init; } = string.Empty;
    public string ServerId { get; init; } = string.Empty;
    public string? ReprovisionDeviceId { get; init; }

    /// <summary>
    /// With WhenWritingDefault, a false value is left out of the serialized JSON, so the field is
    /// written only when it is true.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool MigrateServer { get; init; }
}
