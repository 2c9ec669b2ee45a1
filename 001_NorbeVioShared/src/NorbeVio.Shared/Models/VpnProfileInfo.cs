/*
 * Immutable record of one device's tunnel settings: the device and server identities plus the
 * address, DNS, peer key, endpoint and allowed IPs needed to configure it.
 */
namespace NorbeVio.Shared.Models;

public sealed record VpnProfileInfo
{
    public string DeviceId { get; init; } = string.Empty;

    public string DeviceName { get; init; } = string.Empty;

    public string ServerId { get; init; } = string.Empty;

    public string ServerName { get; init; } = string.Empty;

    public string AssignedAddress { get; init; } = string.Empty;

    public string Dns { get; init; } = string.Empty;

    public string PeerPublicKey { get; init; } = string.Empty;

    public string Endpoint { get; init; } = string.Empty;

    public string AllowedIps { get; init; } = string.Empty;
}
