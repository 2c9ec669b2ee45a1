/*
 * Holds a device's identity, WireGuard key pair, assigned address and server under snake_case JSON
 * names.
 */
using System.Text.Json.Serialization;

namespace NorbeVio.Shared.Models;

public sealed record DeviceIdentityRecord
{
    [JsonPropertyName("owner_user_id")]
    public string? OwnerUserId { get; init; }

    [JsonPropertyName("device_id")]
    public string DeviceId { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to the UTC time of construction, and keeps that value when the JSON omits
    /// created_at.
    /// </summary>
    [JsonPropertyName("created_at")]
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;

    [JsonPropertyName("wireguard_public_key")]
    public string WireGuardPublicKey { get; init; } = string.Empty;

    [JsonPropertyName("wireguard_private_key")]
    public string WireGuardPrivateKey { get; init; } = string.Empty;

    [JsonPropertyName("assigned_address")]
    public string? AssignedAddress { get; init; }

    [JsonPropertyName("server_id")]
    public string? ServerId { get; init; }

    [JsonPropertyName("reprovision_device_id")]
    public string? ReprovisionDeviceId { get; init; }

    /// <summary>
    /// Replaces the record's default printing of every property, so the private key never appears
    /// in string output.
    /// </summary>
    public override string ToString()
    {
        return "DeviceIdentityRecord { private key redacted }";
    }
}
