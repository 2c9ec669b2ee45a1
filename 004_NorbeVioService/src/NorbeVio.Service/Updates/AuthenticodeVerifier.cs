/*
 * Checks a downloaded installer by inspecting its Authenticode signature and choosing a trust
 * reason according to the configured authenticity policy. It can also check the signed product
 * version, and it maps the resulting reason to an authenticity state. AuthenticodeInspectionResult
 * carries the inspector's evidence into ArtifactSigningTrustPolicy. Both VerifyAsync overloads
 * share VerifyCoreAsync and differ only in whether a version is expected.
 */
using NorbeVio.Service.Configuration;
using NorbeVio.Shared.Models;
using Microsoft.Extensions.Options;

namespace NorbeVio.Service.Updates;

/// <summary>
/// Exposes Authenticode evidence only. Callers must still apply a signer policy before accepting an update.
/// </summary>
public sealed record AuthenticodeInspectionResult(
    AuthenticodeSignatureStatus Status,
    string? SigningPublicKeySha256 = null,
    AuthenticodeVerifiedSigner? VerifiedSigner = null,
    string? SignedProductVersion = null);

/// <summary>
/// Decides whether a downloaded installer is authentic under the configured
/// <see cref="AppUpdateAuthenticityPolicy"/>: the Authenticode evidence must satisfy the pinned
/// Artifact Signing identity (or, for RequireTrustedPublisher, a signature the platform trusts), and a
/// closed beta may accept an unsigned installer. The signed product version must be the expected one.
/// </summary>
public sealed class AuthenticodeVerifier(
    IAuthenticodeSignatureInspector inspector,
    IOptions<NorbeVioOptions> options,
    ILogger<AuthenticodeVerifier> logger) : IAppUpdateAuthenticityVerifier
{
    public Task<AppUpdateAuthenticityVerificationResult> VerifyAsync(string filePath, CancellationToken cancellationToken = default) =>
        VerifyCoreAsync(filePath, expectedVersion: null, cancellationToken);

    public Task<AppUpdateAuthenticityVerificationResult> VerifyAsync(string filePath, string expectedVersion, CancellationToken cancellationToken = default) =>
        VerifyCoreAsync(filePath, expectedVersion, cancellationToken);

    private async Task<AppUpdateAuthenticityVerificationResult> VerifyCoreAsync(string filePath, string? expectedVersion, CancellationToken cancellationToken)
    {
        var inspection = await inspector.InspectAsync(filePath, cancellationToken).ConfigureAwait(false);
        var policy = options.Value.AppUpdateAuthenticityPolicy;
        // Only Unsigned is let through under the closed-beta policy; a signed installer under that
        // policy still goes through the pinned identity checks below.
        if (policy == AppUpdateAuthenticityPolicy.AllowUnsignedClosedBeta && inspection.Status == AuthenticodeSignatureStatus.Unsigned)
        {
            logger.LogWarning("Accepting an unsigned app update under the closed-beta authenticity policy.");
            return new AppUpdateAuthenticityVerificationResult(AppUpdateAuthenticityState.NotRequired, AppUpdateTrustReason.NotSigned);
        }

        // RequireTrustedPublisher relies on the inspector's Valid status alone, while every other
        // policy applies ArtifactSigningTrustPolicy.
        var reason = policy == AppUpdateAuthenticityPolicy.RequireTrustedPublisher
            ? inspection.Status switch
            {
                AuthenticodeSignatureStatus.Valid => AppUpdateTrustReason.Trusted,
                AuthenticodeSignatureStatus.Unsigned => AppUpdateTrustReason.NotSigned,
                _ => AppUpdateTrustReason.InvalidAuthenticode
            }
            : ArtifactSigningTrustPolicy.Evaluate(inspection);
        // The version is compared only when the reason is already Trusted and an expected version
        // was given, so the single-argument VerifyAsync never yields VersionMismatch. A missing
        // signed version becomes an empty string that cannot match.
        if (reason == AppUpdateTrustReason.Trusted
            && expectedVersion is not null
            && !ArtifactSigningTrustPolicy.MatchesReleaseVersion(inspection.SignedProductVersion ?? string.Empty, expectedVersion))
        {
            reason = AppUpdateTrustReason.VersionMismatch;
        }

        logger.LogInformation("App update authenticity: {Reason} under {Policy}.", reason, policy);
        // Identity failures map to UntrustedPublicKey and a wrong version maps to
        // SignatureMismatch. Malformed evidence, bad timestamps and invalid signatures all fall to
        // InvalidSignature.
        return new AppUpdateAuthenticityVerificationResult(
            reason switch
            {
                AppUpdateTrustReason.Trusted => AppUpdateAuthenticityState.Verified,
                AppUpdateTrustReason.NotSigned => AppUpdateAuthenticityState.MissingSignature,
                AppUpdateTrustReason.VersionMismatch => AppUpdateAuthenticityState.SignatureMismatch,
                AppUpdateTrustReason.PublisherMismatch or AppUpdateTrustReason.ChainMismatch
                    or AppUpdateTrustReason.MissingCodeSigningEku or AppUpdateTrustReason.IdentityPolicyMismatch
                    => AppUpdateAuthenticityState.UntrustedPublicKey,
                _ => AppUpdateAuthenticityState.InvalidSignature
            },
            reason,
            inspection.SignedProductVersion);
    }
}
