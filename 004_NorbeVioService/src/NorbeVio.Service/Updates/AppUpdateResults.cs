using NorbeVio.Shared.Models;

namespace NorbeVio.Service.Updates;

/// <summary>An update the manifest offers that is newer than the running version.</summary>
public sealed record AppUpdateCandidate(
    string CurrentVersion,
    string Version,
    Uri InstallerUri,
    string Sha256,
    string? Signature,
    bool Mandatory,
    string? ReleaseNotes);

/// <summary>What a manifest check found: the offered version, a candidate when it is newer, and the support policy.</summary>
public sealed record AppUpdateCheckResult(
    string CurrentVersion,
    string LatestVersion,
    AppUpdateCandidate? Candidate,
    AppSupportPolicyObservation? SupportPolicy);

public sealed record AppUpdateDownloadResult(string FilePath, AppUpdateAuthenticityState AuthenticityState);

/// <summary>The manifest's statement of the oldest client version the control plane still supports.</summary>
public sealed record AppSupportPolicyObservation(string? MinimumSupportedVersion, bool IsCurrentVersionSupported);

/// <summary>A downloaded installer whose authenticity the configured policy did not accept.</summary>
public sealed class AppUpdateAuthenticityException(AppUpdateAuthenticityState state)
    : Exception($"The downloaded app update failed authenticity verification ({state}).")
{
    public AppUpdateAuthenticityState State { get; } = state;
}

/// <summary>An Authenticode signer whose chain and timestamp the platform verified.</summary>
public sealed record AuthenticodeVerifiedSigner(
    byte[][] CertificateChain,
    byte[]? TimestampCertificate,
    DateTime? VerifiedSigningTimeUtc);
