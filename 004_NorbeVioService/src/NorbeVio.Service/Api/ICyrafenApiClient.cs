/*
 * Control-plane API contract covering login, account and device queries, server listing, VPN
 * provisioning and profile fetch, heartbeats, connection-state reports and device revocation. Two
 * of its members have default bodies.
 */
using NorbeVio.Shared.Models;

namespace NorbeVio.Service.Api;

public interface ICyrafenApiClient
{
    Task<ApiAuthResponse> LoginAsync(string email, string password, CancellationToken cancellationToken = default);
    Task<ApiUserSummary> GetMeAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ApiDeviceInfo>> GetDevicesAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ServerEndpoint>> GetServersAsync(CancellationToken cancellationToken = default);
    Task<VpnProfileInfo> ProvisionVpnAsync(string deviceName, string publicKey, string? serverId, string? reprovisionDeviceId, bool migrateServer, CancellationToken cancellationToken = default);
    Task<VpnProfileInfo> GetVpnProfileAsync(CancellationToken cancellationToken = default);
    Task<ApiDeviceHeartbeatResponse> SendHeartbeatAsync(ApiDeviceHeartbeatRequest heartbeat, CancellationToken cancellationToken = default);
    Task<ApiDeviceConnectionStateResponse> SendConnectionStateAsync(string deviceId, ApiDeviceConnectionStateRequest connectionState, CancellationToken cancellationToken = default);
    Task RevokeDeviceAsync(string deviceId, CancellationToken cancellationToken = default);

    /// <summary>
    /// The default is a no-op that completes at once, so implementations without session revocation
    /// need not override it.
    /// </summary>
    Task RevokeSessionAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

    /// <summary>
    /// By default a recovery heartbeat goes through the normal heartbeat call; an implementation
    /// must override this member for the two to differ.
    /// </summary>
    Task<ApiDeviceHeartbeatResponse> SendHeartbeatForRecoveryAsync(
        ApiDeviceHeartbeatRequest heartbeat,
        CancellationToken cancellationToken = default)
        => SendHeartbeatAsync(heartbeat, cancellationToken);
}
