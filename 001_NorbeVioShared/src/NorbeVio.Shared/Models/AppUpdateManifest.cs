/*
 * Describes an app update with the installer location, expected SHA-256, optional signature and
 * notes, and whether the update is mandatory, all under snake_case JSON names.
 */
using System.Text.Json.Serialization;

namespace NorbeVio.Shared.Models;

public sealed record AppUpdateManifest
{
    [JsonPropertyName("version")]
    public string Version { get; init; } = string.Empty;

    [JsonPropertyName("installer_url")]
    public string InstallerUrl { get; init; } = string.Empty;

    [JsonPropertyName("sha256")]
    public string Sha256 { get; init; } = string.Empty;

    [JsonPropertyName("signature")]
    public string? Signature { get; init; }

    [JsonPropertyName("mandatory")]
    public bool Mandatory { get; init; }

    [JsonPropertyName("release_notes")]
    public string? ReleaseNotes { get; init; }

    [JsonPropertyName("minimum_supported_version")]
    public string? MinimumSupportedVersion { get; init; }

    /// <summary>
    /// Nullable, so a manifest without this field reads as null rather than as an explicit false.
    /// </summary>
    [JsonPropertyName("is_current_version_supported")]
    public bool? IsCurrentVersionSupported { get; init; }
}
