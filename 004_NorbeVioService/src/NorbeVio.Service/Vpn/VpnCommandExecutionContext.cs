namespace NorbeVio.Service.Vpn;


/// <summary>
/// Caller-level proof and cancellation semantics for VPN commands.
///
/// This context is deliberately passive: it does not perform activation,
/// elevation, process discovery, or command dispatch.
/// </summary>
public sealed record VpnCommandExecutionContext(
    bool IsTrustedElevatedUpdateHandoff,
    VpnMutationOperationContext? MutationOperation = null,
    bool CancellationIsServiceShutdown = false)
{
    public static VpnCommandExecutionContext Untrusted { get; } =
        new(false);

    public static VpnCommandExecutionContext TrustedElevatedUpdateHandoff { get; } =
        new(true);

    public VpnCommandExecutionContext WithMutation(
        VpnMutationOperationContext operation) =>
        this with { MutationOperation = operation };

    public VpnCommandExecutionContext WithServiceCancellation() =>
        this with { CancellationIsServiceShutdown = true };
}
