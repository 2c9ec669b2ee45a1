/*
 * Loads, saves and clears a VPN client identity record, which holds a WireGuard key pair, an owner
 * and an assigned address, as a protected file under the data directory. Encryption and file
 * handling are delegated to ProtectedPrivateKeyFile. Every public operation waits on one
 * single-slot semaphore, so loads, saves and clears on an instance run one at a time. Saves
 * serialize the record to JSON, pass it to the file together with Parse, and zero the plaintext
 * buffer afterwards. Parse reads both camelCase and snake_case field names and rejects a record
 * that sets more than one alias of a field.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json;
using NorbeVio.Service.Configuration;
using NorbeVio.Service.Security;
using NorbeVio.Shared.Ipc;
using NorbeVio.Shared.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace NorbeVio.Service.Identity;

/// <summary>
/// Protected storage for an imported or provisioned VPN client identity: its WireGuard
/// key pair, owner and assigned address.
/// </summary>
public sealed class ClientIdentityStore : IClientIdentityStore
{
    public const string MissingIdentityMessage =
        "No VPN client identity is installed. Import or provision a client profile first.";
    /// <summary>
    /// Purpose string passed to every load and write of the client file; DeviceIdentity reads this
    /// same file with it during reprovisioning, so both classes must keep using this one value.
    /// </summary>
    internal const string Purpose = "NorbeVio client identity v1";
    private readonly NorbeVioOptions _options;
    /// <summary>
    /// Each public operation waits on this before entering its try block, so Release runs only
    /// after a successful wait, including a cancelled one.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly ProtectedPrivateKeyFile _file;
    private readonly ILogger<ClientIdentityStore> _logger;

    public ClientIdentityStore(
        IOptions<NorbeVioOptions> options,
        IWindowsSensitiveFileAcl sensitiveFileAcl,
        ILogger<ClientIdentityStore> logger,
        IWindowsDataProtector? dataProtector = null)
    {
        _logger = logger;
        _options = options.Value;
        // Without an injected protector a WindowsDataProtector is created here, so callers pass
        // one only to substitute it.
        _file = new ProtectedPrivateKeyFile(sensitiveFileAcl, dataProtector ?? new WindowsDataProtector());
    }

    /// <summary>
    /// Recomputed from the configured file name on each access, so it throws the same
    /// InvalidOperationException as ResolveLegacyPath when that name is invalid.
    /// </summary>
    public string IdentityPath => ProtectedPrivateKeyFile.ProtectedPath(ResolveLegacyPath());

    public async Task<DeviceIdentityRecord?> LoadAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await _file.LoadAsync(
                ResolveLegacyPath(),
                Purpose,
                Parse,
                cancellationToken).ConfigureAwait(false);
        }
        finally
        { _gate.Release(); }
    }

    public async Task SaveAsync(DeviceIdentityRecord identity, CancellationToken cancellationToken = default)
    {
        // Checked before taking the gate, so a record without an owner or address fails without
        // touching the file; whitespace-only values count as missing.
        if (string.IsNullOrWhiteSpace(identity.OwnerUserId) || string.IsNullOrWhiteSpace(identity.AssignedAddress))
        {
            throw new InvalidDataException(
                "VPN client identity cannot be saved until it has an owner and an assigned address.");
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var plaintext = JsonSerializer.SerializeToUtf8Bytes(
                identity,
                VpnJsonSerializer.Options);
            try
            {
                await _file.WriteAsync(
                    ResolveLegacyPath(),
                    Purpose,
                    plaintext,
                    Parse,
                    cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                // The serialized JSON contains the private key, so it is zeroed whether or not the
                // write throws.
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(plaintext);
            }

            _logger.LogInformation(
                "Saved protected VPN client identity at {IdentityPath}.",
                IdentityPath);
        }
        finally
        { _gate.Release(); }
    }

    public Task ClearForReprovisioningAsync(CancellationToken cancellationToken = default) =>
        ClearIdentityAndTunnelAsync(accountSwitch: false, cancellationToken);

    public Task ClearForAccountSwitchAsync(CancellationToken cancellationToken = default) =>
        ClearIdentityAndTunnelAsync(accountSwitch: true, cancellationToken);

    private async Task ClearIdentityAndTunnelAsync(bool accountSwitch, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var identityPath = ResolveLegacyPath();
            // When TryClearIdentitySet returns true, the method returns without clearing the
            // tunnel or identity files itself; the flag only selects which partial marker is
            // passed.
            if (Beta1StorageMigration.TryClearIdentitySet(
                    identityPath,
                    accountSwitch
                        ? Beta1StorageMigration.PartialAccountSwitchDeleted
                        : Beta1StorageMigration.PartialReprovisionDeleted))
            {
                return;
            }
            Beta1StorageMigration.BeforeIdentityClear(identityPath);
            // The tunnel configuration at tunnels/NorbeVio.conf under the normalized data
            // directory is removed before the identity file.
            _file.Clear(Path.Combine(NorbeVioPathDefaults.NormalizeDataDirectory(_options.DataDirectory), "tunnels", "NorbeVio.conf"));
            _file.Clear(identityPath);
            _logger.LogInformation(
                "Cleared Cyrafen-owned client identity and tunnel configuration.");
        }
        finally
        { _gate.Release(); }
    }

    private string ResolveLegacyPath()
    {
        var fileName = _options.ClientIdentityFileName;
        // Rejects blank or rooted names and any name with a directory part: for "sub/id.bin",
        // GetFileName returns "id.bin", which differs, so it throws.
        if (string.IsNullOrWhiteSpace(fileName) || Path.IsPathRooted(fileName) ||
            !string.Equals(Path.GetFileName(fileName), fileName, StringComparison.Ordinal))
        { throw new InvalidOperationException("NorbeVio:ClientIdentityFileName must be a simple file name."); }

        return Path.Combine(NorbeVioPathDefaults.NormalizeDataDirectory(_options.DataDirectory), fileName);
    }

    internal static DeviceIdentityRecord Parse(byte[] bytes)
    {
        // The record is built field by field so files with snake_case names or "assigned_vpn_ip"
        // still load; a missing deviceId becomes "local-client", a missing createdAt becomes the
        // Unix epoch, and Validate has the final say.
        using var document = PrivateKeyIdentityValidation.ReadJson(bytes);
        var root = document.RootElement;
        var identity = new DeviceIdentityRecord
        {
            OwnerUserId = ReadOptionalString(root, "ownerUserId", "owner_user_id"),
            DeviceId = ReadOptionalString(root, "deviceId", "device_id") ?? "local-client",
            CreatedAt = ReadOptionalDateTimeOffset(root, "createdAt", "created_at") ?? DateTimeOffset.UnixEpoch,
            WireGuardPrivateKey = ReadRequiredString(root, "privateKey", "wireguard_private_key"),
            WireGuardPublicKey = ReadRequiredString(root, "publicKey", "wireguard_public_key"),
            AssignedAddress = ReadRequiredString(root, "assignedAddress", "assigned_address", "assigned_vpn_ip"),
            ServerId = ReadOptionalString(root, "serverId", "server_id"),
            ReprovisionDeviceId = ReadOptionalString(root, "reprovisionDeviceId", "reprovision_device_id"),
        };
        return PrivateKeyIdentityValidation.Validate(identity);
    }

    private static string ReadRequiredString(JsonElement root, params string[] names)
    {
        // Required values are trimmed; absent, null and whitespace-only values all throw the same
        // error.
        var value = ReadOptionalString(root, names);
        if (!string.IsNullOrWhiteSpace(value))
        { return value.Trim(); }

        throw new InvalidDataException("VPN client identity is missing a required field.");
    }

    private static string? ReadOptionalString(JsonElement root, params string[] names)
    {
        // Counts every alias present, including ones set to null, so a document with both
        // "privateKey" and "wireguard_private_key" is rejected instead of one being preferred.
        if (names.Count(name => root.TryGetProperty(name, out _)) > 1)
        { throw new InvalidDataException("Ambiguous legacy identity aliases."); }
        foreach (var name in names)
        {
            if (root.TryGetProperty(name, out var value))
            {
                // An explicit JSON null counts as absent, while a number, boolean, array or object
                // throws.
                if (value.ValueKind == JsonValueKind.Null)
                { return null; }
                if (value.ValueKind != JsonValueKind.String)
                { throw new InvalidDataException("Invalid identity field."); }
                return value.GetString();
            }
        }

        return null;
    }

    private static DateTimeOffset? ReadOptionalDateTimeOffset(JsonElement root, params string[] names)
    {
        var value = ReadOptionalString(root, names);
        if (value is null)
        { return null; }
        // Parsed with the invariant culture and RoundtripKind; unparseable text throws rather than
        // falling back to the epoch default used for a missing value.
        if (!DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed))
        { throw new InvalidDataException("Invalid identity timestamp."); }
        return parsed;
    }
}
