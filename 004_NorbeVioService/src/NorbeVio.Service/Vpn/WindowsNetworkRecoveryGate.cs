/*
 * Keeps a flag that callers check before normal traffic; while it is set,
 * ThrowIfNormalTrafficBlocked throws an HttpRequestException that names the blocked activity.
 */
using System.Net.Http;

namespace NorbeVio.Service.Vpn;

public sealed class WindowsNetworkRecoveryGate
{
    /// <summary>
    /// Stored as an int (0 or 1) so Volatile can read and write it, and a change made on one thread
    /// is seen by others.
    /// </summary>
    private int _recoveryControlOnly;

    public bool IsRecoveryControlOnly => Volatile.Read(ref _recoveryControlOnly) != 0;

    public void SetRecoveryControlOnly(bool active) =>
        Volatile.Write(ref _recoveryControlOnly, active ? 1 : 0);

    public void ThrowIfNormalTrafficBlocked(string activity)
    {
        if (!IsRecoveryControlOnly)
        {
            return;
        }

        throw new HttpRequestException(
            activity + " is disabled while bounded control-only recovery is active.");
    }
}
