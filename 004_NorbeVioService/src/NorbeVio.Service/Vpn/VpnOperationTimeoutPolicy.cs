/*
 * Holds the time limits for VPN operations as an immutable record whose init properties can be
 * overridden per instance, while Default keeps the built-in values. GetMutationTimeout picks the
 * limit for the four mutating commands; the cleanup and status-refresh limits are read directly.
 */
using NorbeVio.Shared.Ipc;

namespace NorbeVio.Service.Vpn;

/// <summary>
/// Time limits for VPN operations, with the ceilings used when no other policy is supplied.
/// </summary>
public sealed record VpnOperationTimeoutPolicy
{
    public static VpnOperationTimeoutPolicy Default { get; } = new();

    public TimeSpan ConnectTimeout { get; init; } = TimeSpan.FromMinutes(2);
    public TimeSpan DisconnectTimeout { get; init; } = TimeSpan.FromMinutes(1);
    public TimeSpan LoginTimeout { get; init; } = TimeSpan.FromSeconds(90);
    public TimeSpan LogoutTimeout { get; init; } = TimeSpan.FromMinutes(1);
    public TimeSpan CleanupTimeout { get; init; } = TimeSpan.FromSeconds(25);
    public TimeSpan StatusRefreshTimeout { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Any command other than Connect, Disconnect, Login or Logout throws
    /// ArgumentOutOfRangeException instead of falling back to some default limit.
    /// </summary>
    public TimeSpan GetMutationTimeout(VpnCommandType command) => command switch
    {
        VpnCommandType.Connect => ConnectTimeout,
        VpnCommandType.Disconnect => DisconnectTimeout,
        VpnCommandType.Login => LoginTimeout,
        VpnCommandType.Logout => LogoutTimeout,
        _ => throw new ArgumentOutOfRangeException(nameof(command), command, "The command is not a VPN mutation.")
    };
}
