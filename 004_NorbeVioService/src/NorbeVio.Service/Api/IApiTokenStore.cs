/*
 * Token persistence contract with load, which may yield null, save and clear; each call takes an
 * optional cancellation token.
 */
namespace NorbeVio.Service.Api;

public interface IApiTokenStore
{
    Task<ApiTokenRecord?> LoadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(ApiTokenRecord token, CancellationToken cancellationToken = default);
    Task ClearAsync(CancellationToken cancellationToken = default);
}
