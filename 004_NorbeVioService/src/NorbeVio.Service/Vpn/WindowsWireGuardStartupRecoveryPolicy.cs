/*
 * Holds startup recovery limits: a total timeout, a number of teardown attempts, state polls for
 * each attempt, and how many consecutive disconnected readings are needed, along with the poll and
 * retry intervals.
 */
namespace NorbeVio.Service.Vpn;

public sealed record WindowsWireGuardStartupRecoveryPolicy
{
    public static WindowsWireGuardStartupRecoveryPolicy Default { get; } = new();
    public TimeSpan TotalTimeout { get; init; } = TimeSpan.FromSeconds(45);
    public int MaximumTeardownAttempts { get; init; } = 3;
    public int StatePollAttemptsPerTeardown { get; init; } = 40;
    public int RequiredConsecutiveDisconnectedStates { get; init; } = 2;
    public TimeSpan StatePollInterval { get; init; } = TimeSpan.FromMilliseconds(250);
    public TimeSpan RetryInterval { get; init; } = TimeSpan.FromSeconds(1);

    /// <summary>
    /// The record never calls this itself, so init values are checked only when a caller invokes
    /// it; any zero or negative setting throws.
    /// </summary>
    internal void Validate()
    {
        if (TotalTimeout <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(TotalTimeout));
        if (MaximumTeardownAttempts <= 0) throw new ArgumentOutOfRangeException(nameof(MaximumTeardownAttempts));
        if (StatePollAttemptsPerTeardown <= 0) throw new ArgumentOutOfRangeException(nameof(StatePollAttemptsPerTeardown));
        // A run of consecutive disconnected states longer than the polls in one teardown could
        // never be seen; the defaults of 2 and 40 pass.
        if (RequiredConsecutiveDisconnectedStates <= 0 || RequiredConsecutiveDisconnectedStates > StatePollAttemptsPerTeardown)
        {
            throw new ArgumentOutOfRangeException(nameof(RequiredConsecutiveDisconnectedStates));
        }

        if (StatePollInterval <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(StatePollInterval));
        if (RetryInterval <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(RetryInterval));
    }
}
