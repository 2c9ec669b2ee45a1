/*
 * Creates, loads and replaces this service's own device identity, a protected JSON record that
 * carries a generated WireGuard key pair and a random GUID device id. All public operations run
 * under one semaphore and read or write through ProtectedPrivateKeyFile, zeroing the serialized
 * plaintext after each write. GetOrCreateAsync returns the saved record for the same owner or
 * generates a new one. GetOrCreateReprovisioningAsync stages a provisional record that names the
 * device it replaces, first reconciling from the client identity file when the saved record does
 * not match; SaveProvisionedAsync later stores the completed record without that marker.
 * Beta1StorageMigration hooks run at fixed points before generation, reconciliation and staging.
 */
using System.Text.Json;
using NorbeVio.Service.Configuration;
using NorbeVio.Service.Security;
using NorbeVio.Shared.Ipc;
using NorbeVio.Shared.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace NorbeVio.Service.Identity;

/// <summary>
/// Creates and persists this service's protected device identity, including the staged
/// identity used while a device is reprovisioned.
/// </summary>
public sealed class DeviceIdentity : IDeviceIdentity
{
    /// <summary>
    /// Differs from the client identity purpose; that one is used here only to read the client file
    /// during reprovisioning.
    /// </summary>
    private const string Purpose = "NorbeVio device identity v1";
    private readonly NorbeVioOptions _options;
    private readonly IWireGuardKeyPairGenerator _wireGuardKeyPairGenerator;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly ProtectedPrivateKeyFile _file;
    /// <summary>
    /// CreatedAt for new and provisional records comes from this provider rather than directly from
    /// the system clock.
    /// </summary>
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<DeviceIdentity> _logger;

    public DeviceIdentity(
        IOptions<NorbeVioOptions> options,
        IWireGuardKeyPairGenerator wireGuardKeyPairGenerator,
        IWindowsSensitiveFileAcl sensitiveFileAcl,
        TimeProvider timeProvider,
        ILogger<DeviceIdentity> logger,
        IWindowsDataProtector? dataProtector = null)
    {
        _options = options.Value;
        _wireGuardKeyPairGenerator = wireGuardKeyPairGenerator;
        _file = new ProtectedPrivateKeyFile(sensitiveFileAcl, dataProtector ?? new WindowsDataProtector());
        _timeProvider = timeProvider;
        _logger = logger;
    }

    public async Task<DeviceIdentityRecord?> LoadAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        { return await LoadCoreAsync(cancellationToken).ConfigureAwait(false); }
        finally { _gate.Release(); }
    }

    public async Task<DeviceIdentityRecord> GetOrCreateAsync(
        string ownerUserId,
        CancellationToken cancellationToken = default)
    {
        // The owner is normalized before waiting on the gate, so a blank owner throws without
        // blocking; the trimmed value is what gets stored and compared.
        var owner = NormalizeOwnerUserId(ownerUserId);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var existing = await LoadCoreAsync(cancellationToken).ConfigureAwait(false);
            if (existing is not null)
            {
                // A record saved for another owner is never reused or overwritten here; comparison
                // ignores case, so " User1 " and "user1" match after trimming.
                RequireOwner(existing, owner);
                return existing;
            }

            // This migration hook runs before any keys are generated, and only on the path that
            // creates a new record.
            Beta1StorageMigration.BeforeDeviceGeneration(ResolveLegacyPath());
            var keys = _wireGuardKeyPairGenerator.Generate();
            // DeviceId uses the 32-digit "N" GUID format without hyphens; SameDeviceId still
            // matches it against the hyphenated form of the same GUID.
            var identity = new DeviceIdentityRecord
            {
                OwnerUserId = owner,
                DeviceId = Guid.NewGuid().ToString("N"),
                CreatedAt = _timeProvider.GetUtcNow(),
                WireGuardPublicKey = keys.PublicKey,
                WireGuardPrivateKey = keys.PrivateKey,
            };
            await WriteCoreAsync(identity, cancellationToken).ConfigureAwait(false);
            _logger.LogInformation("Created a protected device identity.");
            return identity;
        }
        finally { _gate.Release(); }
    }

    public async Task<DeviceIdentityRecord> GetOrCreateReprovisioningAsync(
        string ownerUserId,
        string replacedDeviceId,
        CancellationToken cancellationToken = default)
    {
        var owner = NormalizeOwnerUserId(ownerUserId);
        // The replaced id must parse as a GUID before any file is touched; the client store's
        // default "local-client" id is rejected here.
        if (!Guid.TryParse(replacedDeviceId, out _))
        { throw new InvalidDataException("The device selected for reprovisioning has an invalid identifier."); }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var existing = await LoadCoreAsync(cancellationToken).ConfigureAwait(false);
            if (existing is not null)
            {
                RequireOwner(existing, owner);
                // A retry for the same replaced device returns the record already staged, so
                // repeated calls do not generate fresh keys.
                if (string.Equals(
                        existing.ReprovisionDeviceId,
                        replacedDeviceId,
                        StringComparison.OrdinalIgnoreCase))
                { return existing; }

                // Reached when the saved record is not the device being replaced, or is already
                // staged for some other device; the client identity file then serves as the source
                // for the identity being replaced.
                if (!SameDeviceId(existing.DeviceId, replacedDeviceId) ||
                    !string.IsNullOrWhiteSpace(existing.ReprovisionDeviceId))
                {
                    var durableSource =
                        await _file.LoadAsync(
                            Path.Combine(NorbeVioPathDefaults.NormalizeDataDirectory(_options.DataDirectory), _options.ClientIdentityFileName),
                            ClientIdentityStore.Purpose,
                            ClientIdentityStore.Parse,
                            cancellationToken).ConfigureAwait(false);
                    // The client file must name the replaced device, belong to the same owner,
                    // carry exactly the key pair held in the saved device record, and not be
                    // staged itself; any mismatch throws before anything is written.
                    if (durableSource is null ||
                        !SameDeviceId(durableSource.DeviceId, replacedDeviceId) ||
                        !string.Equals(
                            durableSource.OwnerUserId,
                            owner,
                            StringComparison.OrdinalIgnoreCase) ||
                        durableSource.WireGuardPublicKey != existing.WireGuardPublicKey ||
                        durableSource.WireGuardPrivateKey != existing.WireGuardPrivateKey ||
                        !string.IsNullOrWhiteSpace(durableSource.ReprovisionDeviceId))
                    {
                        throw new InvalidDataException(
                            "Reprovisioning requires its exact saved owner, key pair, and API device identifier.");
                    }

                    Beta1StorageMigration.BeforeReprovisionSourceReconciliation(ResolveLegacyPath());
                    // The device record is overwritten with the client file's contents, and that
                    // record becomes the identity being replaced.
                    await WriteCoreAsync(durableSource, cancellationToken).ConfigureAwait(false);
                    existing = durableSource;
                }
            }
            else
            {
                Beta1StorageMigration.BeforeDeviceGeneration(ResolveLegacyPath());
            }

            // When BeginReprovision returns false, the tunnel configuration and then the client
            // identity file are deleted before a new key pair is generated.
            if (!Beta1StorageMigration.BeginReprovision(ResolveLegacyPath(), owner, replacedDeviceId))
            {
                _file.Clear(Path.Combine(NorbeVioPathDefaults.NormalizeDataDirectory(_options.DataDirectory), "tunnels", "NorbeVio.conf"));
                _file.Clear(Path.Combine(NorbeVioPathDefaults.NormalizeDataDirectory(_options.DataDirectory), _options.ClientIdentityFileName));
            }
            var keys = _wireGuardKeyPairGenerator.Generate();
            // ReprovisionDeviceId marks this record as staged: the equality check above uses it to
            // detect retries, and SaveProvisionedAsync removes it once provisioning completes.
            var provisional = new DeviceIdentityRecord
            {
                OwnerUserId = owner,
                DeviceId = Guid.NewGuid().ToString("N"),
                CreatedAt = _timeProvider.GetUtcNow(),
                WireGuardPublicKey = keys.PublicKey,
                WireGuardPrivateKey = keys.PrivateKey,
                ReprovisionDeviceId = replacedDeviceId,
            };
            // With stageReprovision set, the ciphertext is also passed to
            // StageReprovisionCandidate through the write callback.
            await WriteCoreAsync(
                provisional,
                cancellationToken,
                stageReprovision: true).ConfigureAwait(false);
            Beta1StorageMigration.BeforeIdentityRead(ResolveLegacyPath());
            _logger.LogInformation("Created a protected device reprovisioning identity.");
            return provisional;
        }
        finally { _gate.Release(); }
    }

    public async Task SaveProvisionedAsync(
        DeviceIdentityRecord identity,
        CancellationToken cancellationToken = default)
    {
        // Validated before the gate; the reprovision marker is removed through a "with" copy, so
        // the caller's record is left unchanged.
        if (string.IsNullOrWhiteSpace(identity.OwnerUserId) || string.IsNullOrWhiteSpace(identity.AssignedAddress))
        {
            throw new InvalidDataException(
                "A completed device identity must include an owner and an assigned address.");
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await WriteCoreAsync(
                identity with { ReprovisionDeviceId = null },
                cancellationToken).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    public async Task ClearAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Only the device identity file is removed here; the client identity and tunnel
            // configuration stay in place.
            _file.Clear(ResolveLegacyPath());
            _logger.LogInformation("Cleared protected and legacy device identity for an account switch.");
        }
        finally { _gate.Release(); }
    }

    private Task<DeviceIdentityRecord?> LoadCoreAsync(CancellationToken cancellationToken) =>
        _file.LoadAsync(ResolveLegacyPath(), Purpose, Parse, cancellationToken);

    private async Task WriteCoreAsync(
        DeviceIdentityRecord identity,
        CancellationToken cancellationToken,
        bool stageReprovision = false)
    {
        var legacyPath = ResolveLegacyPath();
        // The JSON holds the private key in plaintext, so the buffer is zeroed in finally even
        // when the write or the staging callback throws.
        var plaintext = JsonSerializer.SerializeToUtf8Bytes(identity, VpnJsonSerializer.Options);
        try
        {
            await _file.WriteAsync(
                legacyPath,
                Purpose,
                plaintext,
                Parse,
                cancellationToken,
                stageReprovision
                    ? ciphertext => Beta1StorageMigration.StageReprovisionCandidate(
                        ResolveLegacyPath(),
                        ciphertext)
                    : null).ConfigureAwait(false);
        }
        finally
        { System.Security.Cryptography.CryptographicOperations.ZeroMemory(plaintext); }
    }

    internal static DeviceIdentityRecord Parse(byte[] bytes)
    {
        using var document = PrivateKeyIdentityValidation.ReadJson(bytes);
        // Unlike the client store's parser, this one requires "created_at" under that exact name
        // and has no aliases or defaults; the remaining fields come from the shared serializer
        // options.
        if (!document.RootElement.TryGetProperty("created_at", out _))
        { throw new InvalidDataException("The stored device identity is missing its creation time."); }
        var identity = JsonSerializer.Deserialize<DeviceIdentityRecord>(
            document.RootElement,
            VpnJsonSerializer.Options);
        return PrivateKeyIdentityValidation.Validate(identity);
    }

    private string ResolveLegacyPath()
    {
        var fileName = _options.DeviceIdentityFileName;
        if (string.IsNullOrWhiteSpace(fileName) || Path.IsPathRooted(fileName) ||
            !string.Equals(Path.GetFileName(fileName), fileName, StringComparison.Ordinal))
        { throw new InvalidOperationException("NorbeVio:DeviceIdentityFileName must be a simple file name."); }
        // A blank data directory falls back to NorbeVioPathDefaults.GetDataDirectory; a configured
        // directory is used as given.
        var dataDirectory = string.IsNullOrWhiteSpace(_options.DataDirectory)
            ? NorbeVioPathDefaults.GetDataDirectory()
            : _options.DataDirectory;
        return Path.Combine(dataDirectory, fileName);
    }

    /// <summary>
    /// Both sides must parse as GUIDs: the hyphenated and "N" forms of one value match, and a
    /// non-GUID id such as "local-client" never matches, not even itself.
    /// </summary>
    private static bool SameDeviceId(string left, string right) =>
        Guid.TryParse(left, out var leftId) && Guid.TryParse(right, out var rightId) && leftId == rightId;

    private static void RequireOwner(DeviceIdentityRecord identity, string owner)
    {
        // A mismatch throws instead of replacing the identity, so the record must be removed
        // first, for example with ClearAsync, before a different owner can get one.
        if (!string.Equals(identity.OwnerUserId, owner, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                "The saved device identity must be explicitly cleared for an account switch.");
        }
    }

    private static string NormalizeOwnerUserId(string? ownerUserId)
    {
        // Whitespace around the id is trimmed; null, empty and whitespace-only ids throw.
        if (!string.IsNullOrWhiteSpace(ownerUserId))
        { return ownerUserId.Trim(); }

        throw new InvalidDataException("An authenticated user id is required for a device identity.");
    }
}
