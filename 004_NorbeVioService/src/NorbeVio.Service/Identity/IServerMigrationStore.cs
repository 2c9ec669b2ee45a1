/*
 * Persists server migration state. Get-or-create takes the owner, the source device and optional
 * source and destination servers. Saving with a provisioned profile returns a state, and load may
 * yield null.
 */
using NorbeVio.Shared.Models;

namespace NorbeVio.Service.Identity;

public interface IServerMigrationStore
{
    Task<ServerMigrationState?> LoadAsync(CancellationToken cancellationToken = default);
    Task<ServerMigrationState> GetOrCreateAsync(string ownerUserId, string sourceDeviceId, string? sourceServerId, string? destinationServerId, CancellationToken cancellationToken = default);
    Task<ServerMigrationState> SaveProvisionedAsync(ServerMigrationState migration, VpnProfileInfo profile, CancellationToken cancellationToken = default);
    Task ClearAsync(CancellationToken cancellationToken = default);
}
