/*
 * Holds the pipe name, the concurrent-session limit and the per-connection deadlines. Defaults
 * allow 5 seconds to read a request or write a response and 2 minutes for non-mutating commands.
 */
namespace NorbeVio.Service.Pipes;

/// <summary>Bounded per-connection IPC deadlines.</summary>
public sealed record VpnIpcTimeoutPolicy
{
    public static VpnIpcTimeoutPolicy Default { get; } = new();

    public string PipeName { get; init; } = VpnPipeName.ServiceName;

    internal bool UseWindowsPipeAcl { get; init; } = true;

    public TimeSpan RequestReadTimeout { get; init; } = TimeSpan.FromSeconds(5);
    public TimeSpan ResponseWriteTimeout { get; init; } = TimeSpan.FromSeconds(5);
    public TimeSpan NonMutationCommandTimeout { get; init; } = TimeSpan.FromMinutes(2);
    public int MaximumConcurrentSessions { get; init; } = VpnPipeName.MaximumServerInstances;
}
