/*
 * Holds a stored API session and answers whether its tokens can be used at a given moment.
 */
namespace NorbeVio.Service.Api;

/// <summary>
/// The stored Cyrafen session: a short-lived access token and the refresh credential that renews it.
/// </summary>
public sealed record ApiTokenRecord
{
    private static readonly TimeSpan RefreshAhead = TimeSpan.FromMinutes(1);

    public string AccessToken { get; init; } = string.Empty;
    public DateTimeOffset ExpiresAt { get; init; }
    public string? RefreshToken { get; init; }
    public DateTimeOffset? RefreshExpiresAt { get; init; }
    public string UserId { get; init; } = string.Empty;
    public string Email { get; init; } = string.Empty;

    public bool AccessTokenUsable(DateTimeOffset now) =>
        !string.IsNullOrWhiteSpace(AccessToken) && ExpiresAt > now;

    /// <summary>
    /// A null RefreshExpiresAt makes the comparison false, so the refresh credential counts as
    /// unusable.
    /// </summary>
    public bool RefreshCredentialUsable(DateTimeOffset now) =>
        !string.IsNullOrWhiteSpace(RefreshToken) && RefreshExpiresAt > now;

    /// <summary>
    /// Refresh is due when the access token is unusable or expires within one minute. With 90
    /// seconds left there is no refresh; with 45 seconds left there is.
    /// </summary>
    public bool ShouldRefresh(DateTimeOffset now) =>
        !AccessTokenUsable(now) || ExpiresAt - now <= RefreshAhead;
}
