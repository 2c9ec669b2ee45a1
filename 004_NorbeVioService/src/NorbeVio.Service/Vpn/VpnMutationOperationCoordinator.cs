/*
 * Admits one lifecycle mutation at a time. TryBegin registers a new context as _current or rejects
 * the command with a snapshot of the running one. Complete turns the context into a terminal
 * snapshot, stores it as _last, clears _current and disposes the context. Each successful TryBegin
 * therefore needs a matching Complete, or every later mutation is rejected as in progress. While
 * the work runs, it reports its phase, commit and cancellation reason through the context, whose
 * fields are read and written with Volatile, so CurrentOrLast can be read from other threads.
 */
using NorbeVio.Shared.Ipc;
using NorbeVio.Shared.Models;

namespace NorbeVio.Service.Vpn;

/// <summary>
/// Runs one lifecycle mutation (connect, disconnect, login, logout) at a time, each under its own
/// deadline, and keeps a snapshot of the current or last one so a client that lost the reply can
/// reconcile it by request id.
/// </summary>
public sealed class VpnMutationOperationCoordinator(
    VpnOperationTimeoutPolicy timeoutPolicy,
    TimeProvider timeProvider,
    ILogger<VpnMutationOperationCoordinator> logger)
{
    /// <summary>
    /// Guards both _current and _last.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Non-null exactly between a successful TryBegin and the Complete for that context.
    /// </summary>
    private VpnMutationOperationContext? _current;
    /// <summary>
    /// The terminal snapshot of the most recently completed operation; each Complete overwrites it.
    /// </summary>
    private VpnOperationSnapshot? _last;

    /// <summary>
    /// Only these four commands go through the gate; any other command runs without an operation
    /// context.
    /// </summary>
    public static bool IsMutation(VpnCommandType command) =>
        command is VpnCommandType.Connect or VpnCommandType.Disconnect or VpnCommandType.Login or VpnCommandType.Logout;

    public VpnOperationSnapshot? CurrentOrLast
    {
        get
        {
            lock (_lock)
            {
                // A running operation wins over the last finished one. Its snapshot is
                // non-terminal and carries the current phase as its Outcome.
                return _current?.ToSnapshot() ?? _last;
            }
        }
    }

    public bool TryBegin(
        VpnCommand command,
        CancellationToken serviceCancellationToken,
        out VpnMutationOperationContext operation,
        out VpnMutationRejection? rejection,
        bool cancellationIsServiceShutdown = false)
    {
        ArgumentNullException.ThrowIfNull(command);
        lock (_lock)
        {
            // There is no queue: a second mutation is refused at once, and the rejection includes
            // the running operation's snapshot.
            if (_current is { } running)
            {
                logger.LogWarning(
                    "Rejected {CommandKind} while lifecycle operation {OperationId} ({RunningKind}) is running.",
                    command.Command,
                    running.OperationId,
                    running.CommandKind);
                // On rejection operation is null despite its type, so callers must check the
                // return value before using it.
                operation = null!;
                rejection = new VpnMutationRejection(
                    "Another VPN operation is in progress. Please wait for it to finish.",
                    VpnErrorCodes.OperationInProgress,
                    command.RequestId,
                    running.ToSnapshot());
                return false;
            }

            // Only a GUID in 32-hex-digit "N" form is kept, re-emitted in lowercase. A null id, a
            // dashed or braced GUID, or any other text gets a new id, so the reply's id can differ
            // from the one sent.
            var requestId = Guid.TryParseExact(command.RequestId, "N", out var parsed)
                ? parsed.ToString("N")
                : Guid.NewGuid().ToString("N");
            // The deadline comes from the policy for this command kind and starts counting here,
            // while the lock is held.
            operation = new VpnMutationOperationContext(
                requestId,
                command.Command,
                timeoutPolicy.GetMutationTimeout(command.Command),
                serviceCancellationToken,
                cancellationIsServiceShutdown,
                timeProvider);
            _current = operation;
            rejection = null;
            return true;
        }
    }

    public VpnOperationSnapshot Complete(VpnMutationOperationContext operation, VpnResponse response)
    {
        ArgumentNullException.ThrowIfNull(operation);
        ArgumentNullException.ThrowIfNull(response);
        // The outcome is "succeeded" for a successful response. A failed response is "canceled"
        // when the token was cancelled, which includes a deadline expiry because CancelAfter
        // cancels that token, and "failed" otherwise.
        var snapshot = operation.ToSnapshot() with
        {
            IsTerminal = true,
            Success = response.Success,
            Message = response.Message,
            ErrorCode = response.ErrorCode,
            Outcome = response.Success ? "succeeded" : operation.Token.IsCancellationRequested ? "canceled" : "failed"
        };
        lock (_lock)
        {
            // Completing a context that is no longer current leaves the running one registered,
            // although _last is still overwritten.
            if (ReferenceEquals(_current, operation))
            {
                _current = null;
            }

            _last = snapshot;
        }

        // After this, reading operation.Token throws ObjectDisposedException, because the token
        // source behind it is disposed.
        operation.Dispose();
        return snapshot;
    }
}

public sealed record VpnMutationRejection(string Message, string ErrorCode, string? RequestId, VpnOperationSnapshot? Operation);

/// <summary>One running lifecycle mutation: its ids, its phase and its cancellation.</summary>
public sealed class VpnMutationOperationContext : IDisposable
{
    /// <summary>
    /// Linked to the service token, so it cancels when the service token cancels or when the
    /// timeout set in the constructor elapses.
    /// </summary>
    private readonly CancellationTokenSource _cancellation;
    private readonly CancellationToken _serviceCancellationToken;
    private readonly bool _cancellationIsServiceShutdown;
    /// <summary>
    /// Starts as "accepted" and is reported as Outcome in every non-terminal snapshot until
    /// Complete replaces it.
    /// </summary>
    private string _phase = "accepted";
    private bool _committed;
    private string? _cancellationClassification;

    internal VpnMutationOperationContext(
        string requestId,
        VpnCommandType commandKind,
        TimeSpan timeout,
        CancellationToken serviceCancellationToken,
        bool cancellationIsServiceShutdown,
        TimeProvider timeProvider)
    {
        RequestId = requestId;
        CommandKind = commandKind;
        _serviceCancellationToken = serviceCancellationToken;
        _cancellationIsServiceShutdown = cancellationIsServiceShutdown;
        _cancellation = CancellationTokenSource.CreateLinkedTokenSource(serviceCancellationToken);
        // CancelAfter runs on the system timer, not on timeProvider, which here only stamps
        // StartedAtUtc.
        _cancellation.CancelAfter(timeout);
        StartedAtUtc = timeProvider.GetUtcNow();
    }

    public string OperationId { get; } = Guid.NewGuid().ToString("N");
    public string RequestId { get; }
    public VpnCommandType CommandKind { get; }
    public DateTimeOffset StartedAtUtc { get; }
    public CancellationToken Token => _cancellation.Token;
    public string Phase => Volatile.Read(ref _phase);

    /// <summary>Set once the mutation has changed local state that a cancellation must not undo silently.</summary>
    public bool IsCommitted => Volatile.Read(ref _committed);

    /// <summary>
    /// Why the operation was cancelled: "service_shutdown" when the Service is stopping, "deadline" when its own
    /// time ran out, or a classification set by the work itself (e.g. "process_deadline").
    /// </summary>
    public string CancellationClassification =>
        Volatile.Read(ref _cancellationClassification)
        ?? (_serviceCancellationToken.IsCancellationRequested
            ? _cancellationIsServiceShutdown ? "service_shutdown" : "caller_canceled"
            : "deadline");

    public void Transition(string phase) => Volatile.Write(ref _phase, phase);

    /// <summary>
    /// The phase is written before the flag, and nothing resets the flag once it is true.
    /// </summary>
    public void Commit(string phase)
    {
        Transition(phase);
        Volatile.Write(ref _committed, true);
    }

    /// <summary>
    /// An explicit classification overrides the derived one, and the last write wins. When none is
    /// set, a cancelled service token gives "service_shutdown" or "caller_canceled", depending on
    /// the flag given to TryBegin. Any other case, including no cancellation at all, gives
    /// "deadline".
    /// </summary>
    public void SetCancellationClassification(string classification) =>
        Volatile.Write(ref _cancellationClassification, classification);

    /// <summary>
    /// Outcome carries the live phase here; Complete replaces it with the final outcome and sets
    /// IsTerminal.
    /// </summary>
    internal VpnOperationSnapshot ToSnapshot() => new()
    {
        OperationId = OperationId,
        RequestId = RequestId,
        CommandKind = CommandKind,
        Outcome = Phase,
        IsTerminal = false
    };

    public void Dispose() => _cancellation.Dispose();
}
