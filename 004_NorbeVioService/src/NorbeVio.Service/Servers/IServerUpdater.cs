/*
 * Reads and writes a cached server catalog; loading may yield null.
 */
using NorbeVio.Shared.Models;

namespace NorbeVio.Service.Servers;

public interface IServerUpdater
{
    Task<ServerCatalog?> LoadCachedAsync(CancellationToken cancellationToken = default);
    Task SaveCachedAsync(ServerCatalog catalog, CancellationToken cancellationToken = default);
}
