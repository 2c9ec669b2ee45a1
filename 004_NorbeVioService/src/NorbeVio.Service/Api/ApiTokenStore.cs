/*
 * Stores the API session record as a file in the Service data directory, using the ACL and
 * data-protector helpers it is given. A one-slot semaphore makes load, save and clear run one at a
 * time. Parse rejects any stored record that lacks an access token or user id.
 */
using System.Text.Json;
using NorbeVio.Service.Configuration;
using NorbeVio.Service.Identity;
using NorbeVio.Service.Security;
using NorbeVio.Shared.Ipc;
using NorbeVio.Shared.Storage;
using Microsoft.Extensions.Options;

namespace NorbeVio.Service.Api;

/// <summary>
/// Keeps the Cyrafen session in the Service data directory, protected at rest like the identity files.
/// </summary>
public sealed class ApiTokenStore : IApiTokenStore
{
    private const string Purpose = "NorbeVio API session v1";
    private const string FileName = "api-session.json";
    private readonly ProtectedPrivateKeyFile _file;
    private readonly string _path;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public ApiTokenStore(
        IOptions<NorbeVioOptions> options,
        IWindowsSensitiveFileAcl sensitiveFileAcl,
        IWindowsDataProtector dataProtector)
    {
        _file = new ProtectedPrivateKeyFile(sensitiveFileAcl, dataProtector);
        _path = Path.Combine(NorbeVioPathDefaults.NormalizeDataDirectory(options.Value.DataDirectory), FileName);
    }

    public async Task<ApiTokenRecord?> LoadAsync(CancellationToken cancellationToken = default)
    {
        // The try begins only after the wait succeeds, so a cancelled wait never reaches Release.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await _file.LoadAsync(_path, Purpose, Parse, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SaveAsync(ApiTokenRecord token, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(token);
        // The record is serialised before taking the gate, so the lock is held only for the file
        // write.
        var plaintext = JsonSerializer.SerializeToUtf8Bytes(token, VpnJsonSerializer.Options);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await _file.WriteAsync(_path, Purpose, plaintext, Parse, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
            // The plaintext bytes are zeroed whether the write succeeded or threw, so the token
            // text does not stay in this buffer.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    public async Task ClearAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            _file.Clear(_path);
        }
        finally
        {
            _gate.Release();
        }
    }

    private static ApiTokenRecord Parse(byte[] bytes)
    {
        using var document = SecurityJson.Read(bytes);
        var token = document.RootElement.Deserialize<ApiTokenRecord>(VpnJsonSerializer.Options);
        // A record missing its access token or user id is rejected as invalid data. The refresh
        // fields may be absent.
        if (token is null || string.IsNullOrWhiteSpace(token.AccessToken) || string.IsNullOrWhiteSpace(token.UserId))
        {
            throw new InvalidDataException("The stored Cyrafen session is incomplete.");
        }

        return token;
    }
}
