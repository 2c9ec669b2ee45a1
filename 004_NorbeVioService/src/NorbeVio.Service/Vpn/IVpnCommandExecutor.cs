/*
 * Runs one VPN command with its execution context and returns the response asynchronously.
 */
using NorbeVio.Shared.Ipc;

namespace NorbeVio.Service.Vpn;

public interface IVpnCommandExecutor
{
    Task<VpnResponse> ExecuteAsync(
        VpnCommand command,
        VpnCommandExecutionContext executionContext,
        CancellationToken cancellationToken);
}
