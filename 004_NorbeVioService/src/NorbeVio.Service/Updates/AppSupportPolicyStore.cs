/*
 * Keeps a cached policy that says whether the running app version is still supported, and turns it
 * into a connect and refresh decision. InitializeAsync loads and checks the record from the data
 * directory. ApplyAsync checks a new observation, refuses any lowering of the stored minimum, and
 * persists the record before publishing it in memory. GetDecision compares the current version and
 * the record's age against that in-memory copy. _stateLock guards the shared _record, and
 * _writeLock lets only one ApplyAsync save at a time.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using NorbeVio.Service.Configuration;
using NorbeVio.Service.Security;
using NorbeVio.Shared.Ipc;
using NorbeVio.Shared.Models;
using NorbeVio.Shared.Storage;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace NorbeVio.Service.Updates;

/// <summary>
/// Snapshot handed to callers. Unknown asks for a refresh but does not block connecting; Stale does
/// both; Unsupported only blocks.
/// </summary>
public sealed record AppSupportPolicyDecision(
    AppVersionSupportState State,
    string? MinimumSupportedVersion,
    DateTimeOffset? LastConfirmedAtUtc)
{
    public bool BlocksConnect =>
        State is AppVersionSupportState.Unsupported or AppVersionSupportState.Stale;

    public bool NeedsRefresh => State is AppVersionSupportState.Unknown or AppVersionSupportState.Stale;
}

/// <summary>
/// DowngradeRejected is true when the incoming minimum would lower the stored one; Decision then
/// reflects the unchanged stored record.
/// </summary>
public sealed record AppSupportPolicyApplyResult(
    AppSupportPolicyDecision Decision,
    bool DowngradeRejected);

public sealed class AppSupportPolicyStore : IAppSupportPolicyStore
{
    /// <summary>
    /// A loaded record with any other schema_version fails ValidateRecord.
    /// </summary>
    private const int CurrentSchemaVersion = 1;
    /// <summary>
    /// The same 16 KiB cap is applied when reading and when writing, so anything SaveAsync writes
    /// passes the load-time size check.
    /// </summary>
    private const int MaximumRecordBytes = 16 * 1024;
    /// <summary>
    /// Allows a confirmation time up to five minutes ahead of the local clock, both in
    /// ValidateRecord and in the staleness test.
    /// </summary>
    private static readonly TimeSpan MaximumFutureClockSkew = TimeSpan.FromMinutes(5);

    private readonly NorbeVioOptions _options;
    private readonly IApplicationVersionProvider _applicationVersionProvider;
    private readonly IWindowsSensitiveFileAcl _sensitiveFileAcl;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<AppSupportPolicyStore> _logger;
    /// <summary>
    /// Guards only the _record reference; it is held just long enough to read or swap it.
    /// </summary>
    private readonly object _stateLock = new();
    /// <summary>
    /// Serializes ApplyAsync so the downgrade check and the save act on the same stored record.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    /// <summary>
    /// Null means no valid policy is known, which GetDecision reports as Unknown.
    /// </summary>
    private AppSupportPolicyRecord? _record;

    public AppSupportPolicyStore(
        IOptions<NorbeVioOptions> options,
        IApplicationVersionProvider applicationVersionProvider,
        IWindowsSensitiveFileAcl sensitiveFileAcl,
        TimeProvider timeProvider,
        ILogger<AppSupportPolicyStore> logger)
    {
        _options = options.Value;
        _applicationVersionProvider = applicationVersionProvider;
        _sensitiveFileAcl = sensitiveFileAcl;
        _timeProvider = timeProvider;
        _logger = logger;
    }

    public async Task InitializeAsync(
        CancellationToken cancellationToken)
    {
        // Resolved outside the try, so a bad configured file name throws InvalidOperationException
        // to the caller instead of being logged and ignored.
        string path = GetPolicyPath();
        using IDisposable storageBinding =
            FixedProductionStorage.BindRuntimeDirectory(
                _options.DataDirectory,
                createIfMissing: false);

        // No cache yet leaves _record null, so decisions stay Unknown until ApplyAsync stores one.
        if (!File.Exists(path))
        {
            return;
        }

        try
        {
            if ((File.GetAttributes(path) &
                 FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidDataException(
                    "The app support policy cache cannot be a reparse point.");
            }

            // ACLs are tightened on the existing file before it is opened for reading.
            await RestrictAsync(path, cancellationToken).ConfigureAwait(false);
            await using FileStream stream = new(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 4096,
                FileOptions.Asynchronous | FileOptions.SequentialScan);

            // An empty file or one over 16 KiB is refused before any JSON is parsed.
            if (stream.Length <= 0 ||
                stream.Length > MaximumRecordBytes)
            {
                throw new InvalidDataException(
                    "The app support policy cache has an invalid size.");
            }

            AppSupportPolicyRecord? loaded =
                await SecurityJson
                    .DeserializeAsync<AppSupportPolicyRecord>(
                        stream,
                        VpnJsonSerializer.Options,
                        cancellationToken)
                    .ConfigureAwait(false);
            AppSupportPolicyRecord record = loaded ??
                throw new InvalidDataException(
                    "The app support policy cache is empty.");
            ValidateRecord(record);

            lock (_stateLock)
            {
                _record = record;
            }

            _logger.LogInformation(
                "Loaded the Service-owned app support policy. MinimumSupportedVersion={MinimumSupportedVersion}; LastConfirmedAtUtc={LastConfirmedAtUtc}.",
                record.MinimumSupportedVersion,
                record.LastConfirmedAtUtc);
        }
        catch (OperationCanceledException)
            when (cancellationToken.IsCancellationRequested)
        {
            throw;
        }
        catch (AmbiguousSecurityJsonException)
        {
            throw;
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or
                JsonException or InvalidDataException)
        {
            _logger.LogWarning(
                exception,
                "Rejected the malformed or unreadable app support policy cache at {PolicyPath}.",
                path);

            lock (_stateLock)
            {
                _record = null;
            }
        }
    }

    public AppSupportPolicyDecision GetDecision()
    {
        // The reference is copied under the lock and all later work uses the copy, so a concurrent
        // ApplyAsync cannot change it partway through.
        AppSupportPolicyRecord? record;
        lock (_stateLock)
        {
            record = _record;
        }

        if (record is null)
        {
            return new AppSupportPolicyDecision(
                AppVersionSupportState.Unknown,
                null,
                null);
        }

        string currentVersion =
            _applicationVersionProvider.GetCurrentVersion();
        if (!SemanticVersion.TryParseObservedClient(
                currentVersion,
                out SemanticVersion current))
        {
            throw new InvalidOperationException(
                "The current application version is unavailable or invalid.");
        }

        string? minimum = record.MinimumSupportedVersion;
        if (minimum is not null)
        {
            // The return value can be ignored because every stored minimum has already parsed,
            // either in ValidateRecord or in NormalizeMinimum.
            SemanticVersion.TryParseCanonicalRelease(
                minimum,
                out SemanticVersion minimumVersion);
            // A version below the minimum is Unsupported whatever the record's age, so this test
            // comes before the staleness check.
            if (current.CompareTo(minimumVersion) < 0)
            {
                return new AppSupportPolicyDecision(
                    AppVersionSupportState.Unsupported,
                    minimum,
                    record.LastConfirmedAtUtc);
            }
        }

        TimeSpan maximumAge = GetMaximumAge();
        TimeSpan age =
            _timeProvider.GetUtcNow() - record.LastConfirmedAtUtc;
        // With a 24-hour maximum, a record confirmed 25 hours ago is Stale, and so is one stamped
        // 10 minutes in the future (age −10 min < −5 min).
        bool stale = age < -MaximumFutureClockSkew ||
                     age > maximumAge;

        return new AppSupportPolicyDecision(
            stale
                ? AppVersionSupportState.Stale
                : AppVersionSupportState.Supported,
            record.MinimumSupportedVersion,
            record.LastConfirmedAtUtc);
    }

    public async Task<AppSupportPolicyApplyResult> ApplyAsync(
        AppSupportPolicyObservation observation,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(observation);

        // Blank means no minimum and comes back as null. Any other value is trimmed, and one that
        // does not parse throws here.
        string? incomingMinimum =
            NormalizeMinimum(observation.MinimumSupportedVersion);
        string currentVersion =
            _applicationVersionProvider.GetCurrentVersion();
        if (!SemanticVersion.TryParseObservedClient(
                currentVersion,
                out SemanticVersion current))
        {
            throw new InvalidOperationException(
                "The current application version is unavailable or invalid.");
        }

        SemanticVersion? minimum =
            incomingMinimum is null
                ? null
                : SemanticVersion.TryParseCanonicalRelease(
                    incomingMinimum,
                    out SemanticVersion parsedMinimum)
                    ? parsedMinimum
                    : null;
        // The observation's own supported flag must agree with a local comparison against the same
        // minimum. A mismatch throws before any lock is taken or anything is written.
        bool expectedSupported = minimum is null || current.CompareTo(minimum.Value) >= 0;
        if (expectedSupported != observation.IsCurrentVersionSupported)
        {
            throw new InvalidDataException(
                "The app support policy observation is contradictory.");
        }

        await _writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            AppSupportPolicyRecord? stored;
            lock (_stateLock)
            {
                stored = _record;
            }

            // Runs inside _writeLock, so no other apply can change the stored minimum between this
            // check and the save.
            if (IsDowngrade(
                    stored?.MinimumSupportedVersion,
                    incomingMinimum))
            {
                _logger.LogWarning(
                    "Rejected an app support policy downgrade. HighestKnownMinimum={HighestKnownMinimum}; ReceivedMinimum={ReceivedMinimum}.",
                    stored?.MinimumSupportedVersion,
                    incomingMinimum);
                // Nothing is written and the timestamp is not refreshed, so a repeated downgrade
                // leaves the record to go stale.
                return new AppSupportPolicyApplyResult(
                    GetDecision(),
                    DowngradeRejected: true);
            }

            // An equal or higher minimum still creates a new record stamped now, which resets the
            // staleness clock.
            AppSupportPolicyRecord record = new(
                CurrentSchemaVersion,
                "windows",
                incomingMinimum,
                _timeProvider.GetUtcNow());

            // Saved before publishing, so if the write fails the in-memory record and the file
            // both keep the previous policy.
            await SaveAsync(
                    record,
                    cancellationToken)
                .ConfigureAwait(false);

            lock (_stateLock)
            {
                _record = record;
            }

            // GetDecision takes only _stateLock, so calling it while holding _writeLock cannot
            // deadlock. It can still throw after the save, for example on a bad maximum-age
            // setting.
            return new AppSupportPolicyApplyResult(
                GetDecision(),
                DowngradeRejected: false);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    private async Task SaveAsync(
        AppSupportPolicyRecord record,
        CancellationToken cancellationToken)
    {
        string directory = _options.DataDirectory;
        using IDisposable storageBinding =
            FixedProductionStorage.BindRuntimeDirectory(
                directory,
                createIfMissing: true);
        if ((File.GetAttributes(directory) &
             FileAttributes.ReparsePoint) != 0)
        {
            throw new IOException(
                "The NorbeVio data directory cannot be a reparse point.");
        }

        string path = GetPolicyPath();
        // A fresh GUID name plus FileMode.CreateNew means the write never opens an existing file.
        string temporaryPath = Path.Combine(
            directory,
            $"app-support-policy-{Guid.NewGuid():N}.tmp");
        byte[] content = Encoding.UTF8.GetBytes(
            JsonSerializer.Serialize(record, VpnJsonSerializer.Options));
        // Checked before any file is created, so an oversized record leaves nothing on disk.
        if (content.Length > MaximumRecordBytes)
        {
            throw new InvalidDataException(
                "The app support policy cache is too large.");
        }

        try
        {
            await using (FileStream stream = new(
                             temporaryPath,
                             FileMode.CreateNew,
                             FileAccess.Write,
                             FileShare.None,
                             bufferSize: 4096,
                             FileOptions.Asynchronous |
                                 FileOptions.WriteThrough))
            {
                await stream.WriteAsync(
                        content,
                        cancellationToken)
                    .ConfigureAwait(false);
                await stream.FlushAsync(
                        cancellationToken)
                    .ConfigureAwait(false);
                // FlushAsync empties the stream's buffer, and Flush(true) also asks the OS to
                // commit the data to disk before the move.
                stream.Flush(flushToDisk: true);
            }

            // The temporary file is restricted before it is moved, so the final name never holds
            // unrestricted content; it is restricted again after the overwrite.
            await RestrictAsync(
                    temporaryPath,
                    cancellationToken)
                .ConfigureAwait(false);
            File.Move(
                temporaryPath,
                path,
                overwrite: true);
            await RestrictAsync(
                    path,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            // Only left behind when a step before the move failed; after a successful move the
            // temporary name no longer exists.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    private void ValidateRecord(
        AppSupportPolicyRecord record)
    {
        // Any failed check throws InvalidDataException, which InitializeAsync turns into a null
        // record. A default timestamp counts as invalid.
        if (record.SchemaVersion != CurrentSchemaVersion ||
            !string.Equals(
                record.Platform,
                "windows",
                StringComparison.Ordinal) ||
            record.LastConfirmedAtUtc == default ||
            record.LastConfirmedAtUtc >
                _timeProvider.GetUtcNow() + MaximumFutureClockSkew ||
            (record.MinimumSupportedVersion is not null &&
             !SemanticVersion.TryParseCanonicalRelease(
                 record.MinimumSupportedVersion,
                 out _)))
        {
            throw new InvalidDataException(
                "The app support policy cache has an invalid shape.");
        }
    }

    private bool IsDowngrade(
        string? currentMinimum,
        string? incomingMinimum)
    {
        // With nothing stored, any incoming value is accepted, including none.
        if (currentMinimum is null)
        {
            return false;
        }

        // Dropping an existing minimum counts as lowering it.
        if (incomingMinimum is null)
        {
            return true;
        }

        SemanticVersion.TryParseCanonicalRelease(
            currentMinimum,
            out SemanticVersion current);
        SemanticVersion.TryParseCanonicalRelease(
            incomingMinimum,
            out SemanticVersion received);

        // For example, stored 2.1.0 and received 2.0.5 is rejected; received 2.1.0 is not, because
        // equal versions are not a downgrade.
        return received.CompareTo(current) < 0;
    }

    private static string? NormalizeMinimum(
        string? minimumSupportedVersion)
    {
        if (string.IsNullOrWhiteSpace(minimumSupportedVersion))
        {
            return null;
        }

        // For example, " 1.2.3 " is stored as "1.2.3", so stored and compared values carry no
        // surrounding spaces.
        string normalized = minimumSupportedVersion.Trim();
        if (!SemanticVersion.TryParseCanonicalRelease(
                normalized,
                out _))
        {
            throw new InvalidDataException(
                "The app support policy minimum version is invalid.");
        }

        return normalized;
    }

    private TimeSpan GetMaximumAge()
    {
        // Checked on every call, not at construction, so a setting outside 1–720 hours surfaces
        // whenever a decision is computed.
        if (_options.AppSupportPolicyMaximumAgeHours is < 1 or > 720)
        {
            throw new InvalidOperationException(
                "NorbeVio:AppSupportPolicyMaximumAgeHours must be between 1 and 720 hours.");
        }

        return TimeSpan.FromHours(
            _options.AppSupportPolicyMaximumAgeHours);
    }

    private string GetPolicyPath()
    {
        string fileName =
            _options.AppSupportPolicyFileName;
        // Rejects blank, rooted, or multi-part names. For "sub\policy.json", GetFileName returns
        // "policy.json", which differs, so it throws.
        if (string.IsNullOrWhiteSpace(fileName) ||
            Path.IsPathRooted(fileName) ||
            !string.Equals(
                Path.GetFileName(fileName),
                fileName,
                StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "NorbeVio:AppSupportPolicyFileName must be a simple file name.");
        }

        return Path.Combine(
            _options.DataDirectory,
            fileName);
    }

    /// <summary>
    /// On-disk shape with snake_case JSON names. Platform is always written as "windows", and
    /// ValidateRecord requires it when loading.
    /// </summary>
    private sealed record AppSupportPolicyRecord(
        [property: JsonPropertyName("schema_version")]
        int SchemaVersion,
        [property: JsonPropertyName("platform")]
        string Platform,
        [property: JsonPropertyName(
            "minimum_supported_version")]
        string? MinimumSupportedVersion,
        [property: JsonPropertyName(
            "last_confirmed_at_utc")]
        DateTimeOffset LastConfirmedAtUtc);

    /// <summary>
    /// Every ACL call passes the same label, and it is applied both to the live cache file and to
    /// temporary files.
    /// </summary>
    private Task RestrictAsync(
    string path,
    CancellationToken cancellationToken) =>
        _sensitiveFileAcl.RestrictAsync(
            path,
            "app support policy cache",
            cancellationToken);
}
