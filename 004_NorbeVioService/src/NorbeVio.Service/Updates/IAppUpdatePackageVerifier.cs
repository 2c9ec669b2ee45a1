using System.IO;
using NorbeVio.Shared.Models;

namespace NorbeVio.Service.Updates;

public sealed record AppUpdatePackageVerificationResult(AppUpdateAuthenticityState AuthenticityState)
{
    public bool IsAccepted => AuthenticityState is AppUpdateAuthenticityState.Verified
        or AppUpdateAuthenticityState.NotRequired;
}

/// <summary>
/// Authenticates the installer artifact for an update candidate.
/// </summary>
public interface IAppUpdatePackageVerifier
{
    Task<AppUpdatePackageVerificationResult> VerifyAsync(
        AppUpdateCandidate candidate,
        string filePath,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Verifies the file and returns a lease for its full path. Implementations may override this
    /// to hold a locked stream for the lifetime of the lease.
    /// </summary>
    async Task<AppUpdatePackageVerificationLease> AcquireVerifiedLeaseAsync(
        AppUpdateCandidate candidate,
        string filePath,
        CancellationToken cancellationToken = default)
    {
        var result = await VerifyAsync(candidate, filePath, cancellationToken).ConfigureAwait(false);
        return new AppUpdatePackageVerificationLease(Path.GetFullPath(filePath), result, null!);
    }
}

/// <summary>Verified path; disposal releases the locked stream and any storage binding held by the lease.</summary>
public sealed class AppUpdatePackageVerificationLease : IAsyncDisposable
{
    private FileStream? _lockedStream;
    private readonly IDisposable? _storageBinding;

    internal AppUpdatePackageVerificationLease(
        string filePath, AppUpdatePackageVerificationResult result, FileStream lockedStream,
        IDisposable? storageBinding = null)
    { FilePath = filePath; Result = result; _lockedStream = lockedStream; _storageBinding = storageBinding; }
    public string FilePath { get; }
    public AppUpdatePackageVerificationResult Result { get; }
    public async ValueTask DisposeAsync()
    {
        var stream = Interlocked.Exchange(ref _lockedStream, null);
        if (stream is not null)
            try { await stream.DisposeAsync().ConfigureAwait(false); }
            finally { _storageBinding?.Dispose(); }
    }
}
