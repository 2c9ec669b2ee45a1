/*
 * Device identity persistence that exposes its identity path and offers load, which may yield
 * null, and save. It has two separate clear operations, one for account switches and one for
 * reprovisioning.
 */
using NorbeVio.Shared.Models;

namespace NorbeVio.Service.Identity;

public interface IClientIdentityStore
{
    string IdentityPath { get; }
    Task<DeviceIdentityRecord?> LoadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(DeviceIdentityRecord identity, CancellationToken cancellationToken = default);
    Task ClearForAccountSwitchAsync(CancellationToken cancellationToken = default);
    Task ClearForReprovisioningAsync(CancellationToken cancellationToken = default);
}
