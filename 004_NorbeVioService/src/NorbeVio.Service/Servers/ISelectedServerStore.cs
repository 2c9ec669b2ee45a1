/*
 * Loads and saves the selected server id; null can be saved and can be loaded back.
 */
namespace NorbeVio.Service.Servers;

public interface ISelectedServerStore
{
    Task<string?> LoadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(string? serverId, CancellationToken cancellationToken = default);
}
