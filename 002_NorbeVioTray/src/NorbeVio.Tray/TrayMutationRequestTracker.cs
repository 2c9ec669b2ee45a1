using NorbeVio.Shared.Ipc;
using NorbeVio.Shared.Models;

namespace NorbeVio.Tray;

internal sealed record TrayMutationRequest(long Generation, VpnCommand Command);

/// <summary>
/// Tracks the one lifecycle mutation (connect, disconnect, login, logout) the Tray has in flight. A mutation
/// whose reply does not arrive within the observation window becomes outcome-pending: further mutations stay
/// blocked until its reply arrives or Status shows how it ended.
/// </summary>
internal sealed class TrayMutationRequestTracker
{
    private long _generation;
    private TrayMutationRequest? _active;
    private string? _serviceInstanceId;
    private bool _observationExpired;

    public bool BlocksMutations => _active is not null;

    public bool IsOutcomePending => _active is not null && _observationExpired;

    public string? PendingRequestId => IsOutcomePending ? _active!.Command.RequestId : null;

    public TrayMutationRequest Begin(VpnCommand command, string? serviceInstanceId)
    {
        _active = new TrayMutationRequest(
            ++_generation,
            command with { RequestId = Guid.NewGuid().ToString("N") });
        _serviceInstanceId = serviceInstanceId;
        _observationExpired = false;
        return _active;
    }

    public void MarkObservationExpired(long generation)
    {
        if (_active?.Generation == generation)
        {
            _observationExpired = true;
        }
    }

    public bool TryAcceptResponse(long generation, VpnResponse response)
    {
        if (_active?.Generation != generation)
        {
            return false;
        }

        _active = null;
        _observationExpired = false;
        return true;
    }

    /// <summary>
    /// Returns true when Status settles an outcome-pending mutation: its operation is terminal, or the Service
    /// (or a restarted Service instance) reports no operation for its request id.
    /// </summary>
    public bool ObserveStatus(VpnOperationSnapshot? operation, string? serviceInstanceId)
    {
        if (!IsOutcomePending)
        {
            return false;
        }

        var sameInstance = _serviceInstanceId is null ||
            string.Equals(_serviceInstanceId, serviceInstanceId, StringComparison.Ordinal);
        if (sameInstance &&
            operation is { IsTerminal: false } &&
            string.Equals(operation.RequestId, PendingRequestId, StringComparison.Ordinal))
        {
            return false;
        }

        _active = null;
        _observationExpired = false;
        return true;
    }

    public void Cancel()
    {
        _generation++;
        _active = null;
        _observationExpired = false;
    }
}
