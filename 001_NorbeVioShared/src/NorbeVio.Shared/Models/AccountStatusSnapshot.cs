/*
 * Models the signed-in account as the Service reports it: one state, an optional user id and
 * email, the subscription flag and a message. LoggedOut() builds the default for when there is no
 * account.
 */
namespace NorbeVio.Shared.Models;

public enum AccountConnectionState
{
    LoggedOut,
    Active,
    RenewalWarning,
    MissingDevice,
    SubscriptionInactive,
    ProvisioningFailed,
    VerificationFailed,
    Connected
}

public sealed record AccountStatusSnapshot
{
    public AccountConnectionState State { get; init; }

    public string? UserId { get; init; }

    public string? Email { get; init; }

    public bool SubscriptionActive { get; init; }

    public string Message { get; init; } = string.Empty;

    public static AccountStatusSnapshot LoggedOut() => new()
    {
        State = AccountConnectionState.LoggedOut,
        Message = "Logged out."
    };
}
