/*
 * Describes an authorization to install one update candidate and checks that its identity,
 * installer path and expiry suit its state.
 */
using System.Text.Json.Serialization;

namespace NorbeVio.Shared.Models;

public sealed record AppUpdateInstallationInfo
{
    [JsonPropertyName("state")]
    public AppUpdateInstallationState State { get; init; }

    [JsonPropertyName("authorization_id")]
    public string AuthorizationId { get; init; } = string.Empty;

    [JsonPropertyName("candidate_id")]
    public string CandidateId { get; init; } = string.Empty;

    [JsonPropertyName("expected_version")]
    public string ExpectedVersion { get; init; } = string.Empty;

    [JsonPropertyName("installer_file_path")]
    public string InstallerFilePath { get; init; } = string.Empty;

    [JsonPropertyName("expires_at_utc")]
    public DateTimeOffset? ExpiresAtUtc { get; init; }

    public bool HasValidShape()
    {
        // The authorization id must be exactly 32 hex digits; the candidate id and expected
        // version must be non-blank.
        var hasIdentity =
            AuthorizationId.Length == 32 &&
            AuthorizationId.All(Uri.IsHexDigit) &&
            !string.IsNullOrWhiteSpace(CandidateId) &&
            !string.IsNullOrWhiteSpace(ExpectedVersion);
        var hasExpiration = ExpiresAtUtc is not null;
        var hasArtifact =
            !string.IsNullOrWhiteSpace(InstallerFilePath) &&
            Path.IsPathFullyQualified(InstallerFilePath);
        // A relative path such as "setup.exe" sets neither flag, so such a record fails in every
        // state.
        var hasNoArtifact = string.IsNullOrWhiteSpace(InstallerFilePath);

        // Only Launching may hold an installer path, and it requires one. Authorized and Launching
        // need an expiry, while Starting, Succeeded and Failed must have none. Any other value is
        // invalid.
        return State switch
        {
            AppUpdateInstallationState.Authorized =>
                hasIdentity && hasNoArtifact && hasExpiration,

            AppUpdateInstallationState.Launching =>
                hasIdentity && hasArtifact && hasExpiration,

            AppUpdateInstallationState.Starting =>
                hasIdentity && hasNoArtifact && !hasExpiration,

            AppUpdateInstallationState.Succeeded or AppUpdateInstallationState.Failed =>
                hasIdentity && hasNoArtifact && !hasExpiration,

            _ => false
        };
    }
}
