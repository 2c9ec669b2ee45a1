/*
 * Request and response shapes for email-and-password sign-in and for refreshing or revoking a
 * session by refresh token. The response carries the access token with its expiry and the user
 * summary.
 */
namespace NorbeVio.Shared.Models;

public sealed record ApiLoginRequest
{
    public string Email { get; init; } = string.Empty;
    public string Password { get; init; } = string.Empty;
}

public sealed record ApiRefreshSessionRequest
{
    public string? RefreshToken { get; init; }
}

public sealed record ApiRevokeRefreshSessionRequest
{
    public string? RefreshToken { get; init; }
}

public sealed record ApiAuthResponse
{
    public string AccessToken { get; init; } = string.Empty;
    public DateTimeOffset ExpiresAt { get; init; }
    public string? RefreshToken { get; init; }
    public DateTimeOffset? RefreshExpiresAt { get; init; }
    public ApiUserSummary User { get; init; } = new();
}
