/*
 * Startup contract that attempts to recover a surviving tunnel and returns a bool.
 */
namespace NorbeVio.Service.Vpn;

public interface IWindowsWireGuardStartupRecoveryController
{
    Task<bool> RecoverSurvivingTunnelAsync(CancellationToken cancellationToken = default);
}
