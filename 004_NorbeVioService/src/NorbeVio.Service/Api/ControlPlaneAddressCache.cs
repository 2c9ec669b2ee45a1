/*
 * Holds one resolved control-plane address snapshot in a single field. Writers replace the whole
 * snapshot and readers read it without a lock. GetUsableRecoveryAddresses hands out the snapshot's
 * IPv4 addresses only while it matches the caller's host and generation and has not expired.
 */
using System.Net;
using System.Net.Sockets;

namespace NorbeVio.Service.Api;

public sealed record ControlPlaneAddressSnapshot
{
    public string Host { get; init; } = string.Empty;
    public IReadOnlyList<IPAddress> Addresses { get; init; } = [];
    public DateTimeOffset ResolvedAtUtc { get; init; }
    public DateTimeOffset ExpiresAtUtc { get; init; }
    public Guid Generation { get; init; }
    public string Provenance { get; init; } = string.Empty;
}

/// <summary>
/// The control-plane addresses the network policy admitted, shared with the recovery transport,
/// which may connect only to them and never resolves DNS itself.
/// </summary>
public sealed class ControlPlaneAddressCache(TimeProvider timeProvider)
{
    /// <summary>
    /// Volatile read and write on this one reference let a reader see either the old or the new
    /// complete snapshot.
    /// </summary>
    private ControlPlaneAddressSnapshot? _snapshot;

    public ControlPlaneAddressSnapshot? GetSnapshot() => Volatile.Read(ref _snapshot);

    public IReadOnlyList<IPAddress> GetUsableRecoveryAddresses(string host, Guid generation)
    {
        var snapshot = GetSnapshot();
        // Any mismatch gives an empty list: no snapshot, another generation, expiry reached (a
        // snapshot expiring at 10:00 is already unusable at 10:00), or another host, compared
        // ignoring case.
        if (snapshot is null
            || snapshot.Generation != generation
            || snapshot.ExpiresAtUtc <= timeProvider.GetUtcNow()
            || !string.Equals(snapshot.Host, host, StringComparison.OrdinalIgnoreCase))
        {
            return [];
        }

        return snapshot.Addresses.Where(address => address.AddressFamily == AddressFamily.InterNetwork).ToArray();
    }

    public void Replace(ControlPlaneAddressSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        Volatile.Write(ref _snapshot, snapshot);
    }

    public void Clear() => Volatile.Write(ref _snapshot, null);
}
