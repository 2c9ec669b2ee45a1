/*
 * Defines the result of an installer authenticity check and the verifier contract that produces
 * it; acceptance is derived from the state alone.
 */
using NorbeVio.Shared.Models;

namespace NorbeVio.Service.Updates;

public sealed record AppUpdateAuthenticityVerificationResult(
    AppUpdateAuthenticityState State,
    AppUpdateTrustReason Reason = AppUpdateTrustReason.NotChecked,
    string? SignedProductVersion = null)
{
    public bool IsAccepted => State is AppUpdateAuthenticityState.Verified
        or AppUpdateAuthenticityState.NotRequired;
}

public interface IAppUpdateAuthenticityVerifier
{
    Task<AppUpdateAuthenticityVerificationResult> VerifyAsync(string filePath, CancellationToken cancellationToken = default);

    /// <summary>
    /// Unless an implementation overrides it, this overload rejects every file as InvalidSignature
    /// with VersionMismatch, without inspecting it.
    /// </summary>
    Task<AppUpdateAuthenticityVerificationResult> VerifyAsync(
        string filePath,
        string expectedVersion,
        CancellationToken cancellationToken = default) =>
        Task.FromResult(new AppUpdateAuthenticityVerificationResult(
            AppUpdateAuthenticityState.InvalidSignature,
            AppUpdateTrustReason.VersionMismatch));
}
