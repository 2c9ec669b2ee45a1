/*
 * Persists one pending server migration in server-migration.json through JsonStateFile.
 * GetOrCreateAsync writes the record before the control plane is asked, and SaveProvisionedAsync
 * rewrites it with the profile the control plane returned. ClearAsync deletes the file. Each call
 * loads or writes the file afresh, so nothing is cached in memory between calls.
 */
using NorbeVio.Service.Configuration;
using NorbeVio.Shared.Models;
using Microsoft.Extensions.Options;

namespace NorbeVio.Service.Identity;

/// <summary>
/// A provisioned device moving to another server: recorded before the control plane is asked, so a
/// restart finishes the move instead of provisioning twice.
/// </summary>
public sealed record ServerMigrationState
{
    public string OwnerUserId { get; init; } = string.Empty;
    public string SourceDeviceId { get; init; } = string.Empty;
    public string? SourceServerId { get; init; }
    public string? DestinationServerId { get; init; }
    public bool IsAuthoritativelyProvisioned { get; init; }
    public VpnProfileInfo? Profile { get; init; }
}

public sealed class ServerMigrationStore(IOptions<NorbeVioOptions> options) : IServerMigrationStore
{
    private readonly JsonStateFile<ServerMigrationState> _file = new(options, "server-migration.json");

    public Task<ServerMigrationState?> LoadAsync(CancellationToken cancellationToken = default) =>
        _file.LoadAsync(cancellationToken);

    public async Task<ServerMigrationState> GetOrCreateAsync(
        string ownerUserId,
        string sourceDeviceId,
        string? sourceServerId,
        string? destinationServerId,
        CancellationToken cancellationToken = default)
    {
        var existing = await _file.LoadAsync(cancellationToken).ConfigureAwait(false);
        // A stored record is reused when owner and destination match ignoring case; two null
        // destinations also match. Its source fields and any provisioned profile then come from
        // the first attempt. Any other stored record is overwritten by a fresh one.
        if (existing is not null
            && string.Equals(existing.OwnerUserId, ownerUserId, StringComparison.OrdinalIgnoreCase)
            && string.Equals(existing.DestinationServerId, destinationServerId, StringComparison.OrdinalIgnoreCase))
        {
            return existing;
        }

        var migration = new ServerMigrationState
        {
            OwnerUserId = ownerUserId,
            SourceDeviceId = sourceDeviceId,
            SourceServerId = sourceServerId,
            DestinationServerId = destinationServerId
        };
        await _file.SaveAsync(migration, cancellationToken).ConfigureAwait(false);
        return migration;
    }

    public async Task<ServerMigrationState> SaveProvisionedAsync(
        ServerMigrationState migration,
        VpnProfileInfo profile,
        CancellationToken cancellationToken = default)
    {
        // The with-expression keeps every other field and only sets the flag and the profile.
        var provisioned = migration with { IsAuthoritativelyProvisioned = true, Profile = profile };
        await _file.SaveAsync(provisioned, cancellationToken).ConfigureAwait(false);
        return provisioned;
    }

    /// <summary>
    /// Deletes synchronously and ignores the token; deleting a file that is already gone does not
    /// throw.
    /// </summary>
    public Task ClearAsync(CancellationToken cancellationToken = default)
    {
        _file.Delete();
        return Task.CompletedTask;
    }
}
