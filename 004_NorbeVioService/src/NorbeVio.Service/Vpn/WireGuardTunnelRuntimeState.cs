using NorbeVio.Shared.Models;

namespace NorbeVio.Service.Vpn;

/// <summary>What a tunnel is built from: the device identity, the selected server and the tunnel's name.</summary>
public sealed record WireGuardTunnelContextSnapshot(
    string TunnelName,
    DeviceIdentityRecord? Identity,
    ServerEndpoint? SelectedServer);

/// <summary>
/// The identity and server the coordinator chose, read by the WireGuard controller when it builds
/// the tunnel.
/// </summary>
public sealed class WireGuardTunnelRuntimeState
{
    public const string DefaultTunnelName = "NorbeVio";

    private WireGuardTunnelContextSnapshot _snapshot = new(DefaultTunnelName, null, null);

    public WireGuardTunnelContextSnapshot Snapshot => Volatile.Read(ref _snapshot);

    public void SetIdentity(DeviceIdentityRecord? identity) =>
        Update(snapshot => snapshot with { Identity = identity });

    public void SetSelectedServer(ServerEndpoint? server) =>
        Update(snapshot => snapshot with { SelectedServer = server });

    private void Update(Func<WireGuardTunnelContextSnapshot, WireGuardTunnelContextSnapshot> change)
    {
        WireGuardTunnelContextSnapshot current, updated;
        do
        {
            current = Snapshot;
            updated = change(current);
        }
        while (!ReferenceEquals(Interlocked.CompareExchange(ref _snapshot, updated, current), current));
    }
}
