/*
 * Device identity contract. Load may yield null. The get-or-create calls return a record either
 * for an owner user alone or for an owner plus the device being replaced. Provisioned identities
 * are saved through their own call and can be cleared.
 */
using NorbeVio.Shared.Models;

namespace NorbeVio.Service.Identity;

public interface IDeviceIdentity
{
    Task<DeviceIdentityRecord?> LoadAsync(CancellationToken cancellationToken = default);
    Task<DeviceIdentityRecord> GetOrCreateAsync(string ownerUserId, CancellationToken cancellationToken = default);
    Task<DeviceIdentityRecord> GetOrCreateReprovisioningAsync(string ownerUserId, string replacedDeviceId, CancellationToken cancellationToken = default);
    Task SaveProvisionedAsync(DeviceIdentityRecord identity, CancellationToken cancellationToken = default);
    Task ClearAsync(CancellationToken cancellationToken = default);
}
