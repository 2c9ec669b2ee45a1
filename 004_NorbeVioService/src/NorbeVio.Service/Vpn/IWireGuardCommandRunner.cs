/*
 * Runs an executable with an argument list and returns the command result.
 */
namespace NorbeVio.Service.Vpn;

public interface IWireGuardCommandRunner
{
    Task<WireGuardCommandResult> RunAsync(string fileName, IReadOnlyList<string> arguments, CancellationToken cancellationToken = default);
}
