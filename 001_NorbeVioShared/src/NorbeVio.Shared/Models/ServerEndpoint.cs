/*
 * A server record: ids and display names, a location with an optional flag image, endpoint, key,
 * allowed IPs, DNS and a status. Every string defaults to empty rather than null, except
 * FlagAssetPath.
 */
namespace NorbeVio.Shared.Models;

public sealed record ServerEndpoint
{
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public string Country { get; init; } = string.Empty;
    public string CountryCode { get; init; } = string.Empty;
    public bool ShowCountryFlag { get; init; }
    public string? FlagAssetPath { get; init; }
    public string City { get; init; } = string.Empty;
    public string Endpoint { get; init; } = string.Empty;
    public string PublicKey { get; init; } = string.Empty;
    public string AllowedIps { get; init; } = string.Empty;
    public string Dns { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
}
