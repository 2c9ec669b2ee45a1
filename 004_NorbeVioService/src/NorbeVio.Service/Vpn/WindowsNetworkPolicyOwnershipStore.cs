/*
 * Keeps one ownership record for the Windows network policy as a JSON file in the data directory,
 * with load, save and delete each binding the runtime directory for the length of their file work.
 * The constructor fixes the file path once. Loading treats a missing file as no record, wraps
 * parse failures in InvalidDataException and rejects records with missing required fields. Saving
 * writes to a uniquely named temporary file, restricts its access, flushes it to disk and moves it
 * over the target.
 */
using System.Text.Json;
using NorbeVio.Service.Configuration;
using NorbeVio.Shared.Ipc;
using NorbeVio.Shared.Storage;
using Microsoft.Extensions.Options;

namespace NorbeVio.Service.Vpn;

public sealed class WindowsNetworkPolicyOwnershipStore : IWindowsNetworkPolicyOwnershipStore
{
    private readonly Security.IWindowsSensitiveFileAcl _sensitiveFileAcl;
    private readonly ILogger<WindowsNetworkPolicyOwnershipStore> _logger;

    public WindowsNetworkPolicyOwnershipStore(
        IOptions<NorbeVioOptions> options,
        Security.IWindowsSensitiveFileAcl sensitiveFileAcl,
        ILogger<WindowsNetworkPolicyOwnershipStore> logger)
    {
        _sensitiveFileAcl = sensitiveFileAcl;
        _logger = logger;
        var fileName = options.Value.NetworkPolicyFileName?.Trim();
        // A bare name passes because it equals its own Path.GetFileName; "sub\policy.json" yields
        // "policy.json", so it is rejected, keeping the record directly inside DataDirectory.
        if (string.IsNullOrWhiteSpace(fileName) || !string.Equals(fileName, Path.GetFileName(fileName), StringComparison.Ordinal))
        {
            throw new InvalidOperationException("NorbeVio:NetworkPolicyFileName must be one file name.");
        }

        StatePath = Path.Combine(options.Value.DataDirectory, fileName);
    }

    public string StatePath { get; }

    public async Task<WindowsNetworkPolicyOwnership?> LoadAsync(CancellationToken cancellationToken = default)
    {
        using var storageBinding = FixedProductionStorage.BindRuntimeDirectory(Path.GetDirectoryName(StatePath), false);
        // An absent file means no ownership is recorded, so null is returned rather than an error.
        if (!File.Exists(StatePath)) return null;
        WindowsNetworkPolicyOwnership? ownership;
        try
        {
            await using var stream = new FileStream(StatePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            ownership = await SecurityJson.DeserializeAsync<WindowsNetworkPolicyOwnership>(stream, VpnJsonSerializer.Options, cancellationToken).ConfigureAwait(false);
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("The Cyrafen Windows network-policy ownership record is malformed.", exception);
        }
        // Rejects records from another schema version or with an empty generation, a blank state
        // or control host, missing lists, or null route or filter entries, so callers can walk
        // those lists without null checks.
        if (ownership is null || ownership.SchemaVersion != WindowsNetworkPolicyOwnership.CurrentSchemaVersion || ownership.Generation == Guid.Empty ||
            string.IsNullOrWhiteSpace(ownership.State) || string.IsNullOrWhiteSpace(ownership.ControlHost) ||
            ownership.ControlAddresses is null || ownership.Routes is null || ownership.Filters is null ||
            ownership.Routes.Any(route => route is null) || ownership.Filters.Any(filter => filter is null))
        {
            throw new InvalidDataException("The Cyrafen Windows network-policy ownership record is invalid or unsupported.");
        }

        return ownership;
    }

    public async Task SaveAsync(WindowsNetworkPolicyOwnership ownership, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(ownership);
        using var storageBinding = FixedProductionStorage.BindRuntimeDirectory(Path.GetDirectoryName(StatePath), createIfMissing: true);
        // The "N" format is 32 hex digits without hyphens, so each save gets its own temporary
        // file beside the target.
        var temporaryPath = $"{StatePath}.{Guid.NewGuid():N}.tmp";
        try
        {
            await using (var stream = OperatingSystem.IsWindows()
                ? WindowsFixedStorage.CreateSecureFile(temporaryPath)
                : new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                // Access is restricted before any JSON is written into the file.
                await _sensitiveFileAcl.RestrictAsync(
                    temporaryPath, "Windows network-policy ownership record", cancellationToken).ConfigureAwait(false);
                await JsonSerializer.SerializeAsync(stream, ownership, VpnJsonSerializer.Options, cancellationToken).ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
                // FlushAsync empties the .NET buffers, and Flush(true) also asks the OS to write
                // to disk before the move makes the record current.
                stream.Flush(flushToDisk: true);
            }

            // The old record is replaced only by a fully written file; if an earlier step throws,
            // the previous record stays in place.
            File.Move(temporaryPath, StatePath, overwrite: true);
        }
        finally
        {
            try
            {
                // After a successful move the temporary path is gone and this delete does nothing;
                // it matters only when a step failed. Its failures are only logged, so they don't
                // replace an exception already in flight.
                File.Delete(temporaryPath);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning(
                    exception,
                    "Unable to remove temporary network-policy ownership state {Path}.",
                    temporaryPath);
            }
        }
    }

    public Task DeleteAsync(CancellationToken cancellationToken = default)
    {
        // The work is synchronous, so cancellation is checked only once, before starting.
        cancellationToken.ThrowIfCancellationRequested();
        using (FixedProductionStorage.BindRuntimeDirectory(Path.GetDirectoryName(StatePath), createIfMissing: false))
        {
            // File.Delete does not treat an absent file as an error.
            File.Delete(StatePath);
        }
        return Task.CompletedTask;
    }
}
