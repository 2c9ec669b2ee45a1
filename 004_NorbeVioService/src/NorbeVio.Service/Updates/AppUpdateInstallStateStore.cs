/*
 * Stores a single install-handoff record as JSON in the update download directory, loads it back
 * under size and reparse-point checks, and deletes that record or installers named by hash while
 * pruning older installers. Each public method binds the runtime directory through
 * FixedProductionStorage and holds that binding until the method returns. Saving writes a uniquely
 * named temporary file, flushes it to disk, restricts its ACL through the injected
 * IWindowsSensitiveFileAcl, then renames it over the record. Installer files are recognised only
 * by prefix, 64 hex characters and ".exe", and hashes are normalised to lowercase before
 * AppUpdateStorage turns them into paths.
 */
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using NorbeVio.Service.Configuration;
using NorbeVio.Service.Security;
using NorbeVio.Shared.Ipc;
using NorbeVio.Shared.Storage;
using Microsoft.Extensions.Options;

namespace NorbeVio.Service.Updates;

/// <summary>
/// Serialized form of the handoff; SaveAsync caps its UTF-8 JSON at MaximumRecordBytes, and
/// LoadAsync refuses a file of zero length or over that cap.
/// </summary>
internal sealed record AppUpdateInstallRecord(
    string AuthorizationId,
    string CandidateId,
    string ExpectedVersion,
    string Sha256,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset ExpiresAtUtc,
    AppUpdateInstallRecordState State);

internal sealed class AppUpdateInstallStateStore : IAppUpdateInstallStateStore
{
    /// <summary>
    /// Fixed name inside the update download directory, so at most one handoff record exists at a
    /// time.
    /// </summary>
    private const string RecordFileName = "install-handoff.json";
    /// <summary>
    /// 16 KiB upper bound, checked on the serialized bytes before writing and on the file length
    /// before reading.
    /// </summary>
    private const int MaximumRecordBytes = 16 * 1024;
    private readonly NorbeVioOptions _options;
    private readonly IWindowsSensitiveFileAcl _sensitiveFileAcl;
    private readonly ILogger<AppUpdateInstallStateStore> _logger;

    public AppUpdateInstallStateStore(
        IOptions<NorbeVioOptions> options,
        IWindowsSensitiveFileAcl sensitiveFileAcl,
        ILogger<AppUpdateInstallStateStore> logger)
    {
        _options = options.Value;
        _sensitiveFileAcl = sensitiveFileAcl;
        _logger = logger;
    }

    /// <summary>
    /// Creates the directory if needed, then validates it before any bytes are written; an
    /// oversized record throws before any file is created.
    /// </summary>
    public async Task SaveAsync(AppUpdateInstallRecord record, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(record);
        string directory = AppUpdateStorage.GetDownloadDirectory(_options);
        using var storageBinding = FixedProductionStorage.BindRuntimeDirectory(directory, createIfMissing: true);
        await ValidateDirectoryAsync(directory, cancellationToken).ConfigureAwait(false);
        string recordPath = GetRecordPath(directory);
        // A fresh GUID in "N" format (32 hex digits) gives each save its own temporary name, so
        // concurrent saves do not open the same temporary file.
        string temporaryPath = Path.Combine(directory, $"install-handoff-{Guid.NewGuid():N}.tmp");
        byte[] bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(record, VpnJsonSerializer.Options));
        if (bytes.Length > MaximumRecordBytes)
        {
            throw new InvalidDataException("The app update installation handoff record is too large.");
        }

        try
        {
            // CreateNew fails instead of reusing a file that already has this name, and
            // FileShare.None keeps other handles out while the bytes are written.
            await using (var stream = new FileStream(
                temporaryPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 4096,
                options: FileOptions.WriteThrough | FileOptions.Asynchronous))
            {
                await stream.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
                // FlushAsync empties the managed buffer; Flush(true) then asks the operating
                // system to commit the data to disk before the rename.
                stream.Flush(flushToDisk: true);
            }

            // Restricting before the rename means the content already carries the restricted ACL
            // when it appears under the record name.
            await RestrictAsync(temporaryPath, "app update installation handoff", cancellationToken).ConfigureAwait(false);
            File.Move(temporaryPath, recordPath, overwrite: true);
            // Applies the restriction again to the file under its final name.
            await RestrictAsync(recordPath, "app update installation handoff", cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // After a successful move the temporary name no longer exists and nothing happens;
            // after a failure it removes the partial temporary file.
            TryDeleteFile(temporaryPath, "temporary app update installation handoff");
        }
    }

    /// <summary>
    /// Returns null when the directory or the record is missing, and throws when the record is a
    /// reparse point, has an out-of-range size, or deserializes to null.
    /// </summary>
    public async Task<AppUpdateInstallRecord?> LoadAsync(CancellationToken cancellationToken)
    {
        string directory = AppUpdateStorage.GetDownloadDirectory(_options);
        // createIfMissing is false, so loading never creates the directory; the Exists check below
        // handles its absence.
        using var storageBinding = FixedProductionStorage.BindRuntimeDirectory(directory, createIfMissing: false);
        if (!Directory.Exists(directory))
        {
            return null;
        }

        await ValidateDirectoryAsync(directory, cancellationToken).ConfigureAwait(false);
        string recordPath = GetRecordPath(directory);
        if (!File.Exists(recordPath))
        {
            return null;
        }

        if ((File.GetAttributes(recordPath) & FileAttributes.ReparsePoint) != 0)
        {
            throw new IOException("The app update installation handoff cannot be a reparse point.");
        }

        // The ACL is restricted before the file is opened, so the content is read only after the
        // restriction has been applied.
        await RestrictAsync(recordPath, "app update installation handoff", cancellationToken).ConfigureAwait(false);
        await using var stream = new FileStream(
            recordPath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 4096,
            options: FileOptions.SequentialScan | FileOptions.Asynchronous);
        // Valid lengths are 1 to 16384 bytes; an empty file is rejected here instead of being
        // passed to the deserializer.
        if (stream.Length <= 0 || stream.Length > MaximumRecordBytes)
        {
            throw new InvalidDataException("The app update installation handoff record has an invalid size.");
        }

        // A JSON document that deserializes to null, such as the literal null, becomes an
        // InvalidDataException rather than a null return, which keeps null meaning "no record".
        return await SecurityJson.DeserializeAsync<AppUpdateInstallRecord>(
                stream,
                VpnJsonSerializer.Options,
                cancellationToken)
            .ConfigureAwait(false) ?? throw new InvalidDataException("The app update installation handoff record is invalid.");
    }

    /// <summary>
    /// Removes only the fixed-name record. The body runs synchronously, and the awaited completed
    /// task only lets the method keep its async signature.
    /// </summary>
    public async Task DeleteRecordAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        string directory = AppUpdateStorage.GetDownloadDirectory(_options);
        using var storageBinding = FixedProductionStorage.BindRuntimeDirectory(directory, createIfMissing: false);
        string recordPath = GetRecordPath(directory);
        if (File.Exists(recordPath))
        {
            File.Delete(recordPath);
            _logger.LogInformation("Removed the completed app update installation handoff record.");
        }

        await Task.CompletedTask.ConfigureAwait(false);
    }

    /// <summary>
    /// Normalises the hash before building the path, so a mixed-case hash finds the lowercase file
    /// name; a malformed hash throws before anything is deleted.
    /// </summary>
    public async Task DeleteInstallerAsync(string sha256, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var storageBinding = FixedProductionStorage.BindRuntimeDirectory(
            AppUpdateStorage.GetDownloadDirectory(_options),
            createIfMissing: false);
        string installerPath = AppUpdateStorage.GetDestinationPath(
            _options,
            NormalizeSha256(sha256));
        if (File.Exists(installerPath))
        {
            File.Delete(installerPath);
            _logger.LogInformation("Removed an app update installer from Service-owned storage.");
        }

        await Task.CompletedTask.ConfigureAwait(false);
    }

    /// <summary>
    /// Keeps the retained hash's installer plus the newest maximumOtherPackages other installers
    /// and deletes the rest. Example with files A, B, C, D from newest to oldest, retained C and
    /// maximum 1: C is skipped, A is kept (counter 0 &lt; 1), and B and D are deleted.
    /// </summary>
    public async Task CleanupStaleInstallersAsync(
        string? retainedSha256,
        int maximumOtherPackages,
        CancellationToken cancellationToken)
    {
        if (maximumOtherPackages < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumOtherPackages));
        }

        string directory = AppUpdateStorage.GetDownloadDirectory(_options);
        using var storageBinding = FixedProductionStorage.BindRuntimeDirectory(
            directory,
            createIfMissing: false);
        if (!Directory.Exists(directory))
        {
            return;
        }

        await ValidateDirectoryAsync(directory, cancellationToken).ConfigureAwait(false);
        string? retainedPath = string.IsNullOrWhiteSpace(retainedSha256)
            ? null
            : AppUpdateStorage.GetDestinationPath(_options, NormalizeSha256(retainedSha256!));
        // Files are ordered newest-first by last write time, so the installers kept by the counter
        // below are the most recently written ones.
        var files = Directory.EnumerateFiles(
                directory,
                AppUpdateStorage.InstallerFilePrefix + "*.exe",
                SearchOption.TopDirectoryOnly)
            .Where(IsDeterministicInstallerPath)
            .Select(path => new FileInfo(path))
            .OrderByDescending(file => file.LastWriteTimeUtc)
            .ToArray();
        int retainedOtherFiles = 0;
        int removed = 0;
        foreach (var file in files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (retainedPath is not null &&
                string.Equals(file.FullName, retainedPath, PathComparison))
            {
                continue;
            }

            // The post-increment compares the count before this file, so exactly
            // maximumOtherPackages non-retained files pass; zero deletes every file except the
            // retained one.
            if (retainedOtherFiles++ < maximumOtherPackages)
            {
                continue;
            }

            try
            {
                file.Delete();
                removed++;
            }
            catch (IOException exception)
            {
                _logger.LogInformation(
                    exception,
                    "Deferred cleanup of an app update installer that is still in use.");
            }
            catch (UnauthorizedAccessException exception)
            {
                _logger.LogWarning(
                    exception,
                    "Could not clean a stale app update installer from protected storage.");
            }
        }

        if (removed > 0)
        {
            _logger.LogInformation(
                "App update storage cleanup removed {RemovedPackageCount} stale package(s).",
                removed);
        }
    }

    /// <summary>
    /// Rejects a directory that is a reparse point, then restricts its ACL; every save, load and
    /// cleanup path that reads or writes files calls this first.
    /// </summary>
    private async Task ValidateDirectoryAsync(string directory, CancellationToken cancellationToken)
    {
        if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
        {
            throw new IOException("The Service-owned app update directory cannot be a reparse point.");
        }

        await RestrictAsync(directory, "app update directory", cancellationToken).ConfigureAwait(false);
    }

    private Task RestrictAsync(string path, string fileKind, CancellationToken cancellationToken)
    {
        return _sensitiveFileAcl.RestrictAsync(path, fileKind, cancellationToken);
    }

    private static string GetRecordPath(string directory)
    {
        return Path.Combine(directory, RecordFileName);
    }

    /// <summary>
    /// Re-checks each enumerated name because the wildcard pattern alone accepts any text between
    /// prefix and extension. Example: "NorbeVio-Update-" + 64 hex digits + ".exe" passes, while a
    /// name with 63 digits or a non-hex character fails.
    /// </summary>
    private static bool IsDeterministicInstallerPath(string path)
    {
        string name = Path.GetFileName(path);
        if (!name.StartsWith(AppUpdateStorage.InstallerFilePrefix, StringComparison.OrdinalIgnoreCase) ||
            !name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Prefix and suffix cannot overlap because one ends in "-" and the other starts with ".",
        // so this length is never negative once both checks have passed.
        int hashLength = name.Length - AppUpdateStorage.InstallerFilePrefix.Length - ".exe".Length;
        string hash = name.Substring(AppUpdateStorage.InstallerFilePrefix.Length, hashLength);
        return hash.Length == 64 && hash.All(Uri.IsHexDigit);
    }

    /// <summary>
    /// Trims whitespace, requires exactly 64 hex digits and lowercases them, so " AB…" and "ab…"
    /// produce the same installer file name.
    /// </summary>
    private static string NormalizeSha256(string value)
    {
        string normalized = value?.Trim()
                            ?? throw new InvalidDataException("The app update SHA256 is invalid.");
        if (normalized.Length != 64 || normalized.Any(static character => !Uri.IsHexDigit(character)))
        {
            throw new InvalidDataException("The app update SHA256 is invalid.");
        }

        return normalized.ToLowerInvariant();
    }
    /// <summary>
    /// Best-effort delete that logs I/O and access failures instead of throwing, so cleanup inside
    /// SaveAsync's finally block does not hide the original exception.
    /// </summary>
    private void TryDeleteFile(string path, string fileKind)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(exception, "Could not remove {FileKind}.", fileKind);
        }
    }

    /// <summary>
    /// Paths are compared case-insensitively on Windows and exactly elsewhere, matching how those
    /// file systems usually treat names.
    /// </summary>
    private static StringComparison PathComparison =>
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
}
