/*
 * Runs one installer authorization at a time through its life, with every public method serialized
 * on `_gate`. `AuthorizeAsync` verifies the installer and saves a fresh record.
 * `PrepareLaunchAsync` reverifies the file, keeps the verification lease and stretches the expiry
 * to the run lifetime. `ConfirmStartedAsync` marks the record `Started`, and `ReleaseAsync` or
 * `ReportInstallerExitedAsync` ends it. The in-memory record, candidate, path and lease take a new
 * value only after the state store save succeeds. At startup `ReconcileStartupAsync` reloads the
 * saved record, drops it if it is unreadable or expired, and prunes stale installers.
 */
using System.Security.Cryptography;
using NorbeVio.Shared.Configuration;
using NorbeVio.Shared.Ipc;
using NorbeVio.Shared.Models;
using NorbeVio.Service.Configuration;
using Microsoft.Extensions.Options;

namespace NorbeVio.Service.Updates;

/// <summary>
/// `Authorized` covers the record both before and after `PrepareLaunchAsync`; only the expiry and
/// the held lease differ. After `ConfirmStartedAsync` sets `Started`, only
/// `ReportInstallerExitedAsync` still accepts the record.
/// </summary>
internal enum AppUpdateInstallRecordState
{
    Authorized,
    Started
}

/// <summary>
/// `ReleaseAsync` only logs this value: both reasons end the authorization the same way and keep
/// the installer file.
/// </summary>
public enum AppUpdateInstallReleaseReason
{
    UacCanceled,
    LaunchFailed
}

public enum AppUpdateTrustReason
{
    NotChecked,
    Trusted,
    NotSigned,
    InvalidAuthenticode,
    PublisherMismatch,
    ChainMismatch,
    MissingCodeSigningEku,
    IdentityPolicyMismatch,
    TimestampInvalid,
    MalformedEvidence,
    VersionMismatch
}

/// <summary>
/// The implementation needs calls in the order `AuthorizeAsync`, `PrepareLaunchAsync`,
/// `ConfirmStartedAsync`, then `ReportInstallerExitedAsync`. `ReleaseAsync` is accepted only before
/// `ConfirmStartedAsync`.
/// </summary>
public interface IAppUpdateInstallManager
{
    bool HasActiveAuthorization { get; }
    Task<AppUpdateInstallAuthorizationResult> AuthorizeAsync(
        AppUpdateCandidate candidate,
        string candidateId,
        string installerFilePath,
        CancellationToken cancellationToken);
    Task<AppUpdateInstallAuthorizationResult> PrepareLaunchAsync(string? authorizationId, CancellationToken cancellationToken);
    Task<AppUpdateInstallOperationResult> ConfirmStartedAsync(string authorizationId, CancellationToken cancellationToken);
    Task<AppUpdateInstallOperationResult> ReleaseAsync(
        string? authorizationId,
        AppUpdateInstallReleaseReason reason,
        CancellationToken cancellationToken);
    Task<AppUpdateInstallOperationResult> ReportInstallerExitedAsync(
        string? authorizationId, int? installerExitCode, CancellationToken cancellationToken);
    Task<AppUpdateInstallationInfo?> ReconcileStartupAsync(CancellationToken cancellationToken);
    Task ReleaseForServiceShutdownAsync();
}

/// <summary>
/// Holds the single saved record and the installer packages, addressed by SHA-256. The manager
/// catches only the I/O, access and data exceptions it names at each call, so any other exception
/// reaches its caller.
/// </summary>
internal interface IAppUpdateInstallStateStore
{
    Task SaveAsync(AppUpdateInstallRecord record, CancellationToken cancellationToken);
    Task<AppUpdateInstallRecord?> LoadAsync(CancellationToken cancellationToken);
    Task DeleteRecordAsync(CancellationToken cancellationToken);
    Task DeleteInstallerAsync(string sha256, CancellationToken cancellationToken);
    Task CleanupStaleInstallersAsync(string? retainedSha256, int maximumOtherPackages, CancellationToken cancellationToken);
}

/// <summary>
/// Holds the one install authorization the Service hands out: a persisted record that the elevated
/// helper claims to launch the reverified installer (keeping it locked), and that the installer's exit
/// report, a release, or its expiry ends. The record outlives a Service restart made by the installer.
/// </summary>
internal sealed class AppUpdateInstallManager : IAppUpdateInstallManager
{
    /// <summary>
    /// A record authorized at time t expires at t + 10 minutes unless `PrepareLaunchAsync` replaces
    /// the expiry first.
    /// </summary>
    private static readonly TimeSpan AuthorizationLifetime = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Counted from the moment `PrepareLaunchAsync` runs. It lets a Service restarted during the
    /// run still match the helper's exit report for up to two hours.
    /// </summary>
    private static readonly TimeSpan InstallerRunLifetime = TimeSpan.FromHours(2);
    /// <summary>
    /// Passed to `CleanupStaleInstallersAsync` as the number of other packages kept besides the one
    /// whose hash is retained.
    /// </summary>
    private const int RetainedOtherInstallers = 1;

    private readonly IAppUpdatePackageVerifier _packageVerifier;
    private readonly IAppUpdateInstallStateStore _stateStore;
    private readonly IApplicationVersionProvider _versionProvider;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<AppUpdateInstallManager> _logger;
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Volatile because `HasActiveAuthorization` reads it without taking `_gate`; every write
    /// happens under the gate.
    /// </summary>
    private volatile AppUpdateInstallRecord? _record;
    /// <summary>
    /// Set with `_record` only by `AuthorizeAsync` and cleared by `EndAuthorizationAsync`.
    /// `ReconcileStartupAsync` restores `_record` alone, so a record loaded at startup can never
    /// pass `PrepareLaunchAsync`.
    /// </summary>
    private AppUpdateCandidate? _candidate;
    private string? _installerFilePath;
    /// <summary>
    /// Non-null only between a successful `PrepareLaunchAsync` and the end of the authorization or
    /// Service shutdown; it keeps the verified installer held for the helper.
    /// </summary>
    private AppUpdatePackageVerificationLease? _launchLease;

    public AppUpdateInstallManager(
        IAppUpdatePackageVerifier packageVerifier,
        IAppUpdateInstallStateStore stateStore,
        IApplicationVersionProvider versionProvider,
        TimeProvider timeProvider,
        ILogger<AppUpdateInstallManager> logger)
    {
        _packageVerifier = packageVerifier;
        _stateStore = stateStore;
        _versionProvider = versionProvider;
        _timeProvider = timeProvider;
        _logger = logger;
    }

    /// <summary>
    /// Reads without the gate, so the answer can be stale by the time the caller acts. An expired
    /// record still in memory counts as inactive.
    /// </summary>
    public bool HasActiveAuthorization => _record is { } record && !IsExpired(record);

    public async Task<AppUpdateInstallAuthorizationResult> AuthorizeAsync(
        AppUpdateCandidate candidate,
        string candidateId,
        string installerFilePath,
        CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            string installedVersion = _versionProvider.GetCurrentVersion();
            // An expired record is ended here rather than blocking new authorizations; its
            // installer file is kept.
            if (_record is { } active)
            {
                if (!IsExpired(active))
                {
                    return Failure(AppUpdateInstallAuthorizationFailure.AlreadyInProgress, installedVersion);
                }

                await EndAuthorizationAsync(deleteInstaller: false, cancellationToken).ConfigureAwait(false);
            }

            // `IsInstalled` also returns true when either version fails to parse, so an unparsable
            // candidate version is refused as no longer newer.
            if (IsInstalled(candidate.Version))
            {
                return Failure(AppUpdateInstallAuthorizationFailure.CandidateNoLongerNewer, installedVersion);
            }

            // `VerifyAsync` returns a lease only for an accepted package, so a null lease covers
            // both rejection and I/O failure.
            var verification = await VerifyAsync(candidate, installerFilePath, cancellationToken).ConfigureAwait(false);
            if (verification is not { Lease: { } lease })
            {
                return Failure(AppUpdateInstallAuthorizationFailure.VerificationFailed, installedVersion, verification.State);
            }

            // This lease is disposed when the block exits; it covers only verification through the
            // save, and `PrepareLaunchAsync` acquires its own.
            await using (lease.ConfigureAwait(false))
            {
                var now = _timeProvider.GetUtcNow();
                // The id is 16 random bytes written as 32 lowercase hex characters; `Match`
                // compares it ignoring case.
                var record = new AppUpdateInstallRecord(
                    Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant(),
                    candidateId,
                    candidate.Version,
                    candidate.Sha256.ToLowerInvariant(),
                    now,
                    now + AuthorizationLifetime,
                    AppUpdateInstallRecordState.Authorized);
                // Saving before assigning the fields means a failed write leaves no in-memory
                // authorization that the store lacks.
                if (!await TrySaveAsync(record, cancellationToken).ConfigureAwait(false))
                {
                    return Failure(AppUpdateInstallAuthorizationFailure.AuthorizationStorageFailed, installedVersion);
                }

                _record = record;
                _candidate = candidate;
                // Later reverification uses the lease's path rather than the caller's argument.
                _installerFilePath = lease.FilePath;
                _logger.LogInformation("Authorized the installation of app update {Version}.", candidate.Version);
                return new AppUpdateInstallAuthorizationResult(
                    AppUpdateInstallAuthorizationFailure.None,
                    ToInstallation(record, AppUpdateInstallationState.Authorized),
                    lease.Result.AuthenticityState,
                    installedVersion);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<AppUpdateInstallAuthorizationResult> PrepareLaunchAsync(
        string? authorizationId,
        CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            string installedVersion = _versionProvider.GetCurrentVersion();
            // Rejects an unknown, expired or `Started` record, a second preparation while a lease
            // is held, and a record restored at startup, which has no candidate or path.
            if (Match(authorizationId) is not { State: AppUpdateInstallRecordState.Authorized } record ||
                _launchLease is not null ||
                _candidate is null ||
                _installerFilePath is null)
            {
                return Failure(AppUpdateInstallAuthorizationFailure.InvalidAuthorization, installedVersion);
            }

            var verification = await VerifyAsync(_candidate, _installerFilePath, cancellationToken).ConfigureAwait(false);
            if (verification is not { Lease: { } lease })
            {
                _logger.LogWarning("The authorized app update installer changed before launch; the authorization ended.");
                // The changed installer is deleted by the hash stored in the record, and all
                // fields are cleared.
                await EndAuthorizationAsync(deleteInstaller: true, cancellationToken).ConfigureAwait(false);
                return Failure(AppUpdateInstallAuthorizationFailure.VerificationFailed, installedVersion, verification.State);
            }

            // For example, preparing 4 minutes after authorization sets the expiry to that moment
            // + 2 hours, replacing the remaining 6 minutes.
            var launching = record with { ExpiresAtUtc = _timeProvider.GetUtcNow() + InstallerRunLifetime };
            // This save ignores the caller's cancellation. On failure the new lease is disposed
            // and memory keeps the old record and expiry with no lease, so preparation can be
            // tried again.
            if (!await TrySaveAsync(launching, CancellationToken.None).ConfigureAwait(false))
            {
                await lease.DisposeAsync().ConfigureAwait(false);
                return Failure(AppUpdateInstallAuthorizationFailure.AuthorizationStorageFailed, installedVersion);
            }

            _record = launching;
            // The lease stays open after return; only `EndAuthorizationAsync` or
            // `ReleaseForServiceShutdownAsync` disposes it.
            _launchLease = lease;
            return new AppUpdateInstallAuthorizationResult(
                AppUpdateInstallAuthorizationFailure.None,
                ToInstallation(launching, AppUpdateInstallationState.Launching) with { InstallerFilePath = lease.FilePath },
                lease.Result.AuthenticityState,
                installedVersion);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<AppUpdateInstallOperationResult> ConfirmStartedAsync(
        string authorizationId,
        CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Requires a prepared launch (a held lease). The expiry saved by `PrepareLaunchAsync`
            // carries over unchanged into the `Started` record.
            if (Match(authorizationId) is not { State: AppUpdateInstallRecordState.Authorized } record || _launchLease is null)
            {
                return new AppUpdateInstallOperationResult(false, VpnErrorCodes.AppUpdateInstallAuthorizationInvalid, null);
            }

            var started = record with { State = AppUpdateInstallRecordState.Started };
            if (!await TrySaveAsync(started, cancellationToken).ConfigureAwait(false))
            {
                return new AppUpdateInstallOperationResult(false, VpnErrorCodes.AppUpdateInstallAuthorizationFailed, null);
            }

            _record = started;
            return new AppUpdateInstallOperationResult(true, null, ToInstallation(started, AppUpdateInstallationState.Starting));
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<AppUpdateInstallOperationResult> ReleaseAsync(
        string? authorizationId,
        AppUpdateInstallReleaseReason reason,
        CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A `Started` record no longer matches here, so once the installer has started only
            // its exit report ends the authorization.
            if (Match(authorizationId) is not { State: AppUpdateInstallRecordState.Authorized })
            {
                return new AppUpdateInstallOperationResult(false, VpnErrorCodes.AppUpdateInstallAuthorizationInvalid, null);
            }

            _logger.LogInformation("Released the app update install authorization. Reason={Reason}.", reason);
            await EndAuthorizationAsync(deleteInstaller: false, cancellationToken).ConfigureAwait(false);
            return new AppUpdateInstallOperationResult(true, null, null);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<AppUpdateInstallOperationResult> ReportInstallerExitedAsync(
        string? authorizationId,
        int? installerExitCode,
        CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Any state matches, including a record restored at startup, as long as the id matches
            // and the record hasn't expired.
            if (Match(authorizationId) is not { } record)
            {
                return new AppUpdateInstallOperationResult(false, VpnErrorCodes.AppUpdateInstallAuthorizationInvalid, null);
            }

            // A null exit code counts as failure. Only 0 succeeds and deletes the installer; a
            // failed run keeps the file.
            bool succeeded = installerExitCode == 0;
            _logger.LogInformation(
                "The app update installer for {Version} exited with {ExitCode}.",
                record.ExpectedVersion,
                installerExitCode);
            await EndAuthorizationAsync(deleteInstaller: succeeded, cancellationToken).ConfigureAwait(false);
            return new AppUpdateInstallOperationResult(
                true,
                null,
                ToInstallation(record, succeeded ? AppUpdateInstallationState.Succeeded : AppUpdateInstallationState.Failed));
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<AppUpdateInstallationInfo?> ReconcileStartupAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Runs before the record is loaded, and its own failures are only logged, so
            // reconciliation always proceeds.
            PromoteHandoffHelper();
            AppUpdateInstallRecord? record = null;
            try
            {
                record = await _stateStore.LoadAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or System.Text.Json.JsonException)
            {
                _logger.LogWarning(exception, "Discarded an unreadable app update installation handoff record.");
                await TryDeleteRecordAsync(cancellationToken).ConfigureAwait(false);
            }

            if (record is not null && IsExpired(record))
            {
                _logger.LogInformation("Discarded an expired app update install authorization.");
                await TryDeleteRecordAsync(cancellationToken).ConfigureAwait(false);
                record = null;
            }

            try
            {
                // The surviving record's hash is retained, or null when no record survived.
                await _stateStore.CleanupStaleInstallersAsync(record?.Sha256, RetainedOtherInstallers, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning(exception, "Could not clean stale app update installers.");
            }

            // A record that outlived the restart belongs to an installer run: the installed version tells how it
            // went, and the helper's exit report is still answered until the record expires.
            _record = record;
            // `Succeeded` when the installed version is at least the expected one (or either fails
            // to parse), otherwise `Starting`. Both states leave the expiry null in the returned
            // info.
            return record is null
                ? null
                : ToInstallation(record, IsInstalled(record.ExpectedVersion)
                    ? AppUpdateInstallationState.Succeeded
                    : AppUpdateInstallationState.Starting);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task ReleaseForServiceShutdownAsync()
    {
        // Takes no cancellation token, so it waits for any operation in progress to finish.
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // The record stays: the Service the installer restarts answers the helper's exit report.
            await ReleaseLaunchLeaseAsync().ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// A rejected lease is disposed here, so a caller owns only a lease that comes back non-null.
    /// I/O, access and data errors are reported as `UntrustedPublicKey`.
    /// </summary>
    private async Task<(AppUpdatePackageVerificationLease? Lease, AppUpdateAuthenticityState State)> VerifyAsync(
        AppUpdateCandidate candidate,
        string installerFilePath,
        CancellationToken cancellationToken)
    {
        try
        {
            var lease = await _packageVerifier
                .AcquireVerifiedLeaseAsync(candidate, installerFilePath, cancellationToken)
                .ConfigureAwait(false);
            if (lease.Result.IsAccepted)
            {
                return (lease, lease.Result.AuthenticityState);
            }

            await lease.DisposeAsync().ConfigureAwait(false);
            return (null, lease.Result.AuthenticityState);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            _logger.LogWarning(exception, "The app update installer failed reverification.");
            return (null, AppUpdateAuthenticityState.UntrustedPublicKey);
        }
    }

    private async Task EndAuthorizationAsync(bool deleteInstaller, CancellationToken cancellationToken)
    {
        // Captured before clearing because the installer is deleted by this record's hash. Memory
        // is cleared before the store delete, so the authorization ends even if that delete fails.
        var record = _record;
        await ReleaseLaunchLeaseAsync().ConfigureAwait(false);
        _record = null;
        _candidate = null;
        _installerFilePath = null;
        await TryDeleteRecordAsync(cancellationToken).ConfigureAwait(false);
        if (deleteInstaller && record is not null)
        {
            try
            {
                await _stateStore.DeleteInstallerAsync(record.Sha256, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning(exception, "Could not remove the app update installer.");
            }
        }
    }

    private async Task ReleaseLaunchLeaseAsync()
    {
        // The field is cleared before disposal, so a repeated call finds nothing to dispose.
        var lease = _launchLease;
        _launchLease = null;
        if (lease is not null)
        {
            await lease.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Exceptions other than I/O, access and data errors propagate to the public method, which
    /// still releases the gate in its `finally`.
    /// </summary>
    private async Task<bool> TrySaveAsync(AppUpdateInstallRecord record, CancellationToken cancellationToken)
    {
        try
        {
            await _stateStore.SaveAsync(record, cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            _logger.LogError(exception, "Could not persist the app update install authorization.");
            return false;
        }
    }

    private async Task TryDeleteRecordAsync(CancellationToken cancellationToken)
    {
        try
        {
            await _stateStore.DeleteRecordAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(exception, "Could not remove the app update installation handoff record.");
        }
    }

    /// <summary>Moves a helper the installer staged beside the running one into place, unless the installer's own transaction is pending.</summary>
    private void PromoteHandoffHelper()
    {
        // Nothing is moved while `HasPendingInstallerTransaction` reports true.
        if (AppUpdateHandoffPromotion.HasPendingInstallerTransaction())
        {
            return;
        }

        string applicationRoot;
        try
        {
            applicationRoot = AppUpdateHandoffPromotion.GetApplicationRoot(AppContext.BaseDirectory);
        }
        catch (InvalidOperationException)
        {
            return; // Not the installed layout: there is no helper to promote.
        }

        try
        {
            if (AppUpdateHandoffPromotion.HasStagedPayload(applicationRoot))
            {
                // The staged helper is promoted with the currently installed version passed along.
                AppUpdateHandoffPromotion.Promote(applicationRoot, _versionProvider.GetCurrentVersion());
                _logger.LogInformation("Promoted the staged app update handoff helper.");
            }

            // Runs whether or not a payload was staged.
            AppUpdateHandoffPromotion.TryCleanupPrevious(applicationRoot, _logger);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // Called only from `ReconcileStartupAsync`, so a deferred promotion is next tried at a
            // later startup.
            _logger.LogWarning(exception, "Deferred promotion of the staged app update handoff helper.");
        }
    }

    /// <summary>
    /// Yields null for a missing, expired or differently named record. A null id never equals a
    /// stored non-null id.
    /// </summary>
    private AppUpdateInstallRecord? Match(string? authorizationId) =>
        _record is { } record &&
        !IsExpired(record) &&
        string.Equals(record.AuthorizationId, authorizationId, StringComparison.OrdinalIgnoreCase)
            ? record
            : null;

    /// <summary>
    /// Expected "2.1.0" against current "2.0.5" gives false (not installed); current "2.1.0" or
    /// "2.2.0" gives true.
    /// </summary>
    private bool IsInstalled(string version) =>
        !SemanticVersion.TryParse(version, out var expected) ||
        !SemanticVersion.TryParseObservedClient(_versionProvider.GetCurrentVersion(), out var current) ||
        current.CompareTo(expected) >= 0;

    /// <summary>
    /// The exact expiry instant already counts as expired.
    /// </summary>
    private bool IsExpired(AppUpdateInstallRecord record) => record.ExpiresAtUtc <= _timeProvider.GetUtcNow();

    /// <summary>
    /// Only the `Authorized` and `Launching` states expose the expiry; `Starting`, `Succeeded` and
    /// `Failed` get null.
    /// </summary>
    private static AppUpdateInstallationInfo ToInstallation(AppUpdateInstallRecord record, AppUpdateInstallationState state) => new()
    {
        State = state,
        AuthorizationId = record.AuthorizationId,
        CandidateId = record.CandidateId,
        ExpectedVersion = record.ExpectedVersion,
        ExpiresAtUtc = state is AppUpdateInstallationState.Authorized or AppUpdateInstallationState.Launching
            ? record.ExpiresAtUtc
            : null
    };

    /// <summary>
    /// Failures carry no installation, and the authenticity state defaults to `NotChecked` unless
    /// verification supplied one.
    /// </summary>
    private static AppUpdateInstallAuthorizationResult Failure(
        AppUpdateInstallAuthorizationFailure failure,
        string installedVersion,
        AppUpdateAuthenticityState authenticityState = AppUpdateAuthenticityState.NotChecked) =>
        new(failure, null, authenticityState, installedVersion);
}
