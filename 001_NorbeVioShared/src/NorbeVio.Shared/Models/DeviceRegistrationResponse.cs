/*
 * Carries the server's answer to a device registration: account status, assigned VPN address,
 * allowed servers and a message.
 */
using System.Text.Json.Serialization;

namespace NorbeVio.Shared.Models;

public sealed record DeviceRegistrationResponse
{
    [JsonPropertyName("account_status")]
    public string AccountStatus { get; init; } = string.Empty;

    [JsonPropertyName("assigned_vpn_ip")]
    public string AssignedVpnIp { get; init; } = string.Empty;

    /// <summary>
    /// Empty rather than null when the JSON omits allowed_servers.
    /// </summary>
    [JsonPropertyName("allowed_servers")]
    public IReadOnlyList<string> AllowedServers { get; init; } = Array.Empty<string>();

    [JsonPropertyName("message")]
    public string Message { get; init; } = string.Empty;
}
