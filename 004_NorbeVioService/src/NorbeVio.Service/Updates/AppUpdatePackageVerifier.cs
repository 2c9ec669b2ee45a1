/*
 * Confirms that a downloaded installer is the one a candidate describes and, when it is, hands
 * back a lease that keeps it open. The check requires the given path to equal the deterministic
 * location for the candidate's hash, rejects a missing directory or file and reparse points,
 * hashes the content from a stream opened with read-only sharing, and then calls the authenticity
 * verifier. On success the lease takes ownership of that stream and of the storage binding; on any
 * failure both are disposed here before the exception is rethrown. VerifyAsync takes a lease and
 * disposes it at once, returning only the result.
 */
using System.Security.Cryptography;
using NorbeVio.Service.Configuration;
using Microsoft.Extensions.Options;

namespace NorbeVio.Service.Updates;

public sealed class AppUpdatePackageVerifier : IAppUpdatePackageVerifier
{
    private readonly IAppUpdateAuthenticityVerifier _authenticityVerifier;
    private readonly NorbeVioOptions _options;
    private readonly ILogger<AppUpdatePackageVerifier> _logger;

    public AppUpdatePackageVerifier(
        IAppUpdateAuthenticityVerifier authenticityVerifier,
        IOptions<NorbeVioOptions> options,
        ILogger<AppUpdatePackageVerifier> logger)
    {
        _authenticityVerifier = authenticityVerifier;
        _options = options.Value;
        _logger = logger;
    }

    /// <summary>
    /// Use this when only the verdict is needed; the file stays open only for the length of this
    /// call.
    /// </summary>
    public async Task<AppUpdatePackageVerificationResult> VerifyAsync(
        AppUpdateCandidate candidate,
        string filePath,
        CancellationToken cancellationToken = default)
    {
        await using var lease = await AcquireVerifiedLeaseAsync(
                candidate,
                filePath,
                cancellationToken)
            .ConfigureAwait(false);
        return lease.Result;
    }

    public async Task<AppUpdatePackageVerificationLease> AcquireVerifiedLeaseAsync(
        AppUpdateCandidate candidate,
        string filePath,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        cancellationToken.ThrowIfCancellationRequested();
        // Normalising first means an uppercase candidate hash maps to the same lowercase file name
        // that AppUpdateStorage produces.
        string expectedSha256 = NormalizeSha256(candidate.Sha256);
        string destinationPath = AppUpdateStorage.GetDestinationPath(_options, expectedSha256);
        // A relative path is rejected before GetFullPath, which would otherwise resolve it against
        // the current directory.
        if (!Path.IsPathFullyQualified(filePath))
        {
            throw new InvalidDataException("The app update installer path must be absolute.");
        }

        string canonicalPath = Path.GetFullPath(filePath);
        if (!string.Equals(canonicalPath, destinationPath, PathComparison))
        {
            throw new InvalidDataException("The app update installer path is outside its deterministic Service-owned location.");
        }

        string directory = AppUpdateStorage.GetDownloadDirectory(_options);
        // This is not a using declaration because a successful return transfers the binding to the
        // lease; the catch block disposes it on failure.
        var storageBinding = FixedProductionStorage.BindRuntimeDirectory(
            directory,
            createIfMissing: false);
        FileStream? installerStream = null;
        try
        {
            if (!Directory.Exists(directory) ||
                (File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
            {
                throw new IOException("The Service-owned app update directory is missing or is a reparse point.");
            }

            if (!File.Exists(canonicalPath))
            {
                throw new FileNotFoundException("The app update installer is missing.", canonicalPath);
            }

            if ((File.GetAttributes(canonicalPath) & FileAttributes.ReparsePoint) != 0)
            {
                throw new IOException("The app update installer cannot be a reparse point.");
            }

            // FileShare.Read refuses other handles that ask for write access while this stream is
            // open, so the content that was hashed cannot be rewritten through them during the
            // lease.
            installerStream = new FileStream(
                canonicalPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 81920,
                options: FileOptions.SequentialScan | FileOptions.Asynchronous);
            // Valid sizes run from 1 byte up to the configured AppUpdateMaximumInstallerBytes,
            // checked before the whole file is read for hashing.
            if (installerStream.Length <= 0 ||
                installerStream.Length > _options.AppUpdateMaximumInstallerBytes)
            {
                throw new InvalidDataException("The app update installer size is outside the configured policy.");
            }

            byte[] digest = await SHA256.HashDataAsync(
                    installerStream,
                    cancellationToken)
                .ConfigureAwait(false);
            // Convert.ToHexString yields uppercase digits while the expected value is lowercase,
            // so the comparison ignores case.
            string actualSha256 = Convert.ToHexString(digest);
            if (!string.Equals(actualSha256, expectedSha256, StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogWarning("Rejected app update package because final SHA256 revalidation failed.");
                throw new InvalidDataException("The app update installer failed final SHA256 revalidation.");
            }

            var authenticity = await _authenticityVerifier
                .VerifyAsync(canonicalPath, candidate.Version, cancellationToken)
                .ConfigureAwait(false);
            // Checked again after authenticity verification so a cancelled call does not return a
            // lease.
            cancellationToken.ThrowIfCancellationRequested();
            return new AppUpdatePackageVerificationLease(
                canonicalPath,
                new AppUpdatePackageVerificationResult(authenticity.State),
                installerStream,
                storageBinding);
        }
        catch
        {
            try
            {
                if (installerStream is not null)
                {
                    await installerStream.DisposeAsync().ConfigureAwait(false);
                }
            }
            finally
            {
                storageBinding.Dispose();
            }

            throw;
        }
    }

    private static string NormalizeSha256(string value)
    {
        string normalized = value?.Trim()
                            ?? throw new InvalidDataException("The app update candidate SHA256 is invalid.");
        if (normalized.Length != 64 || normalized.Any(static character => !Uri.IsHexDigit(character)))
        {
            throw new InvalidDataException("The app update candidate SHA256 is invalid.");
        }

        return normalized.ToLowerInvariant();
    }

    private static StringComparison PathComparison =>
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
}
