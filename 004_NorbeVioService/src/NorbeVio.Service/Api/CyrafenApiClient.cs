/*
 * Wraps calls to a remote HTTP API, turning each public method into a route, an optional JSON body
 * and a choice of authenticated or anonymous sending. Authenticated calls first load the stored
 * token record and, depending on its state, use it, refresh it or exchange a legacy access-only
 * token for a refresh session. The result goes to SendDirectAsync, which builds the request, picks
 * the normal or recovery transport, turns failures into CyrafenApiException and deserializes the
 * reply. Refresh and bootstrap share _refreshLock, re-read the store under it and save the new
 * record. Authoritative rejections clear the store, while transient failures leave it untouched.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using NorbeVio.Service.Configuration;
using NorbeVio.Shared.Ipc;
using NorbeVio.Shared.Models;
using NorbeVio.Shared.Storage;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace NorbeVio.Service.Api;

public sealed class CyrafenApiClient : ICyrafenApiClient
{
    /// <summary>
    /// Supplies both the normal SendAsync path and the SendRecoveryAsync path; recoveryTransport
    /// flags choose between them.
    /// </summary>
    private readonly CyrafenApiHttpClient _httpClient;
    private readonly IApiTokenStore _tokenStore;
    private readonly ILogger<CyrafenApiClient> _logger;
    private readonly NorbeVioOptions _options;
    /// <summary>
    /// Count 1 and maximum 1, so at most one task at a time can reload, rotate and save the token
    /// record. The lock is held across the network call to the refresh or session endpoint.
    /// </summary>
    private readonly SemaphoreSlim _refreshLock = new(1, 1);

    public CyrafenApiClient(
        CyrafenApiHttpClient httpClient,
        IApiTokenStore tokenStore,
        IOptions<NorbeVioOptions> options,
        ILogger<CyrafenApiClient> logger)
    {
        _httpClient = httpClient;
        _tokenStore = tokenStore;
        _logger = logger;
        _options = options.Value;
    }

    /// <summary>
    /// Wraps a plain HttpClient in a CyrafenApiHttpClient, passing false as its second argument,
    /// then delegates to the public constructor.
    /// </summary>
    internal CyrafenApiClient(
        HttpClient httpClient,
        IApiTokenStore tokenStore,
        IOptions<NorbeVioOptions> options,
        ILogger<CyrafenApiClient> logger)
        : this(new CyrafenApiHttpClient(httpClient, false), tokenStore, options, logger)
    {
    }

    public Task<ApiAuthResponse> LoginAsync(string email, string password, CancellationToken cancellationToken = default)
    {
        // Sent with authenticated false, so no bearer is attached and a 401 is thrown to the
        // caller without a refresh attempt.
        return SendAsync<ApiAuthResponse>(HttpMethod.Post, "api/auth/login", new ApiLoginRequest
        {
            Email = email,
            Password = password
        }, authenticated: false, cancellationToken);
    }

    public async Task RevokeSessionAsync(CancellationToken cancellationToken = default)
    {
        // Goes straight to the store and SendDirectAsync without a bearer token; the refresh token
        // in the body identifies the session to revoke.
        var token = await _tokenStore.LoadAsync(cancellationToken).ConfigureAwait(false);
        if (token is null || string.IsNullOrWhiteSpace(token.RefreshToken))
        {
            // Nothing is sent when no record or no refresh token is stored, so revoking an absent
            // session is a silent no-op.
            return;
        }

        // Only the server-side session is revoked here; the local store is not cleared by this
        // method.
        await SendDirectAsync<object?>(HttpMethod.Post, "api/auth/session/revoke",
            new ApiRevokeRefreshSessionRequest { RefreshToken = token.RefreshToken },
            cancellationToken: cancellationToken, allowNoContent: true).ConfigureAwait(false);
    }

    public Task<ApiUserSummary> GetMeAsync(CancellationToken cancellationToken = default)
    {
        return SendAsync<ApiUserSummary>(HttpMethod.Get, "api/me", cancellationToken: cancellationToken);
    }

    public Task<IReadOnlyList<ApiDeviceInfo>> GetDevicesAsync(CancellationToken cancellationToken = default)
    {
        return SendAsync<IReadOnlyList<ApiDeviceInfo>>(HttpMethod.Get, "api/devices", cancellationToken: cancellationToken);
    }

    public async Task<IReadOnlyList<ServerEndpoint>> GetServersAsync(CancellationToken cancellationToken = default)
    {
        // The server list is fetched anonymously and each entry is mapped through
        // ToServerEndpoint.
        var servers = await SendAsync<IReadOnlyList<ApiServerInfo>>(HttpMethod.Get, "api/servers", authenticated: false, cancellationToken: cancellationToken)
            .ConfigureAwait(false);
        return servers.Select(ToServerEndpoint).ToList();
    }

    public Task<VpnProfileInfo> ProvisionVpnAsync(
        string deviceName,
        string publicKey,
        string? serverId,
        string? reprovisionDeviceId,
        bool migrateServer,
        CancellationToken cancellationToken = default)
    {
        return SendAsync<VpnProfileInfo>(HttpMethod.Post, "api/vpn/provision", new ApiProvisionVpnRequest
        {
            DeviceName = deviceName,
            PublicKey = publicKey,
            ServerId = serverId,
            ReprovisionDeviceId = reprovisionDeviceId,
            MigrateServer = migrateServer
        }, cancellationToken: cancellationToken);
    }

    public Task<VpnProfileInfo> GetVpnProfileAsync(CancellationToken cancellationToken = default)
    {
        return SendAsync<VpnProfileInfo>(HttpMethod.Get, "api/vpn/profile", cancellationToken: cancellationToken);
    }

    public Task<ApiDeviceHeartbeatResponse> SendHeartbeatAsync(ApiDeviceHeartbeatRequest heartbeat, CancellationToken cancellationToken = default)
    {
        return SendAsync<ApiDeviceHeartbeatResponse>(
            HttpMethod.Post,
            "api/devices/heartbeat",
            heartbeat,
            cancellationToken: cancellationToken);
    }

    public Task<ApiDeviceHeartbeatResponse> SendHeartbeatForRecoveryAsync(
        ApiDeviceHeartbeatRequest heartbeat,
        CancellationToken cancellationToken = default)
    {
        // Same route as SendHeartbeatAsync, but recoveryTransport is passed down so the token
        // preparation, any refresh and the final send all use the recovery path.
        return SendAsync<ApiDeviceHeartbeatResponse>(
            HttpMethod.Post,
            "api/devices/heartbeat",
            heartbeat,
            cancellationToken: cancellationToken,
            recoveryTransport: true);
    }

    public Task<ApiDeviceConnectionStateResponse> SendConnectionStateAsync(
        string deviceId,
        ApiDeviceConnectionStateRequest connectionState,
        CancellationToken cancellationToken = default)
    {
        // The id must parse as a Guid; otherwise the call fails locally before any request or
        // token load.
        if (!Guid.TryParse(deviceId, out var parsedDeviceId))
        {
            throw new InvalidDataException("The local Cyrafen device identity is invalid.");
        }

        // Formatting with D rewrites any accepted input form into lowercase hyphenated text, e.g.
        // "{0F8FAD5B-D9CB-469F-A165-70867728950E}" becomes
        // "api/devices/0f8fad5b-d9cb-469f-a165-70867728950e/connection-state".
        var normalizedRoute = string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"api/devices/{parsedDeviceId:D}/connection-state");
        return SendAsync<ApiDeviceConnectionStateResponse>(
            HttpMethod.Post,
            normalizedRoute,
            connectionState,
            cancellationToken: cancellationToken);
    }

    public async Task RevokeDeviceAsync(string deviceId, CancellationToken cancellationToken = default)
    {
        // The anonymous object is serialized with VpnJsonSerializer.Options, and allowNoContent
        // lets a 204 reply complete without a body.
        await SendAsync<object?>(HttpMethod.Post, "api/vpn/revoke-device", new
        {
            deviceId
        }, cancellationToken: cancellationToken, allowNoContent: true).ConfigureAwait(false);
    }

    /// <summary>
    /// Anonymous calls go straight to SendDirectAsync. Authenticated calls get a prepared token and
    /// retry at most once after a 401.
    /// </summary>
    private async Task<T> SendAsync<T>(
        HttpMethod method,
        string relativePath,
        object? body = null,
        bool authenticated = true,
        CancellationToken cancellationToken = default,
        bool allowNoContent = false,
        bool recoveryTransport = false)
    {
        if (!authenticated)
        {
            return await SendDirectAsync<T>(
                    method,
                    relativePath,
                    body,
                    cancellationToken: cancellationToken,
                    allowNoContent: allowNoContent,
                    recoveryTransport: recoveryTransport)
                .ConfigureAwait(false);
        }

        // May return the stored record unchanged, a proactively refreshed one or a bootstrapped
        // one. It throws logged_out or session_expired when no usable session exists.
        var token = await PrepareAuthenticatedSessionAsync(recoveryTransport, cancellationToken).ConfigureAwait(false);

        try
        {
            return await SendDirectAsync<T>(method, relativePath, body, token.AccessToken, cancellationToken, allowNoContent, recoveryTransport)
                .ConfigureAwait(false);
        }
        catch (CyrafenApiException exception) when (exception.StatusCode == HttpStatusCode.Unauthorized)
        {
            // Try one single-flight refresh after an authoritative server 401.
            // The observed access token prevents a stale caller from forcing a
            // second refresh after another task already rotated the family.
            var refreshed = await RefreshAfterUnauthorizedAsync(token, recoveryTransport, cancellationToken).ConfigureAwait(false);
            // The retry is not wrapped again, so a second 401 reaches the caller without another
            // refresh and without clearing the store.
            return await SendDirectAsync<T>(method, relativePath, body, refreshed.AccessToken, cancellationToken, allowNoContent, recoveryTransport)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Decides the session state outside the lock. A usable refresh credential leads to a possible
    /// refresh, any other refresh data means an expired session, and no refresh data with a usable
    /// access token leads to a legacy bootstrap.
    /// </summary>
    private async Task<ApiTokenRecord> PrepareAuthenticatedSessionAsync(bool recoveryTransport, CancellationToken cancellationToken)
    {
        var token = await _tokenStore.LoadAsync(cancellationToken).ConfigureAwait(false)
            ?? throw LoggedOut();
        var now = DateTimeOffset.UtcNow;

        if (token.RefreshCredentialUsable(now))
        {
            // A non-forced refresh happens only when ShouldRefresh reports true. Otherwise the
            // loaded record is used as is.
            return token.ShouldRefresh(now)
                ? await RefreshUnderLockAsync(token, force: false, recoveryTransport, cancellationToken).ConfigureAwait(false)
                : token;
        }

        // A present-but-invalid refresh field is not "empty". Do not let it
        // proceed with the old access token.
        if (!string.IsNullOrWhiteSpace(token.RefreshToken) ||
            token.RefreshExpiresAt.HasValue)
        {
            await ClearAuthoritativelyExpiredSessionAsync(cancellationToken).ConfigureAwait(false);
            throw SessionExpired();
        }

        // With no refresh data at all, an unusable access token leaves nothing to recover, so the
        // store is cleared and the caller is told to log in.
        if (!token.AccessTokenUsable(now))
        {
            await ClearAuthoritativelyExpiredSessionAsync(cancellationToken).ConfigureAwait(false);
            throw LoggedOut();
        }

        // Only a complete legacy access-only session is immediately usable and
        // is brokered asynchronously. A stored refresh field that is partial,
        // invalid, or expired above is an authoritative logout state.
        return await BootstrapLegacySessionUnderLockAsync(token, recoveryTransport, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Forced because the server has already rejected the observed access token, even if its local
    /// expiry still looks valid.
    /// </summary>
    private Task<ApiTokenRecord> RefreshAfterUnauthorizedAsync(ApiTokenRecord observedToken, bool recoveryTransport, CancellationToken cancellationToken)
    {
        return RefreshUnderLockAsync(observedToken, force: true, recoveryTransport, cancellationToken);
    }

    private async Task<ApiTokenRecord> RefreshUnderLockAsync(ApiTokenRecord observedToken, bool force, bool recoveryTransport, CancellationToken cancellationToken)
    {
        // Awaiting before the try means a cancelled wait throws without reaching finally, so
        // Release only runs after a successful acquire.
        await _refreshLock.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            var current = await _tokenStore.LoadAsync(cancellationToken).ConfigureAwait(false)
                ?? throw LoggedOut();
            var now = DateTimeOffset.UtcNow;

            // A different, still usable access token means another task rotated the session while
            // this one waited. It is returned without spending the refresh token again.
            if (!string.Equals(current.AccessToken, observedToken.AccessToken, StringComparison.Ordinal) &&
                current.AccessTokenUsable(now))
            {
                return current;
            }

            // The re-read record decides, since the refresh credential may have expired or been
            // cleared while waiting.
            if (!current.RefreshCredentialUsable(now))
            {
                await ClearAuthoritativelyExpiredSessionAsync(cancellationToken).ConfigureAwait(false);
                throw SessionExpired();
            }

            // A proactive refresh stops here if a concurrent refresh already made ShouldRefresh
            // false.
            if (!force && !current.ShouldRefresh(now))
            {
                return current;
            }

            ApiAuthResponse refreshed;
            try
            {
                refreshed = await SendDirectAsync<ApiAuthResponse>(HttpMethod.Post, "api/auth/refresh",
                        new ApiRefreshSessionRequest { RefreshToken = current.RefreshToken },
                        cancellationToken: cancellationToken, recoveryTransport: recoveryTransport)
                    .ConfigureAwait(false);
            }
            catch (CyrafenApiException exception) when (IsAuthoritativeRefreshRejection(exception))
            {
                _logger.LogInformation(
                    "The Cyrafen API authoritatively rejected refresh. StatusCode={StatusCode}; ErrorCode={ErrorCode}.",
                    (int)exception.StatusCode,
                    exception.ErrorCode);
                await ClearAuthoritativelyExpiredSessionAsync(cancellationToken).ConfigureAwait(false);
                throw SessionExpired();
            }
            catch (Exception exception) when (IsTransientRefreshFailure(exception, cancellationToken))
            {
                _logger.LogWarning(
                    exception,
                    "A transient Cyrafen API failure prevented session refresh; protected credentials were preserved.");
                throw;
            }

            var updated = ToTokenRecord(refreshed);
            // Validation runs before saving, so an incomplete reply never overwrites stored
            // credentials. Its InvalidDataException is thrown outside the inner try and reaches
            // the caller directly.
            ValidateRefreshedSession(updated, now);
            await _tokenStore.SaveAsync(updated, cancellationToken).ConfigureAwait(false);
            _logger.LogInformation("Refreshed the protected Cyrafen API session for user {UserId}.", updated.UserId);
            return updated;
        }
        finally
        {
            // Released in finally so a thrown session error or transient failure does not leave
            // later callers waiting forever.
            _refreshLock.Release();
        }
    }

    /// <summary>
    /// Exchanges a legacy access-only record for a full refresh session under the same lock as
    /// refresh. It repeats the state checks on the re-read record because another task may have
    /// changed it.
    /// </summary>
    private async Task<ApiTokenRecord> BootstrapLegacySessionUnderLockAsync(ApiTokenRecord observedToken, bool recoveryTransport, CancellationToken cancellationToken)
    {
        await _refreshLock.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            var current = await _tokenStore.LoadAsync(cancellationToken).ConfigureAwait(false)
                ?? throw LoggedOut();
            var now = DateTimeOffset.UtcNow;

            // Another task already bootstrapped or logged in while this one waited.
            if (current.RefreshCredentialUsable(now))
            {
                return current;
            }

            if (!string.IsNullOrWhiteSpace(current.RefreshToken) || current.RefreshExpiresAt.HasValue)
            {
                await ClearAuthoritativelyExpiredSessionAsync(cancellationToken).ConfigureAwait(false);
                throw SessionExpired();
            }

            if (!current.AccessTokenUsable(now))
            {
                await ClearAuthoritativelyExpiredSessionAsync(cancellationToken).ConfigureAwait(false);
                throw LoggedOut();
            }

            if (!string.Equals(current.AccessToken, observedToken.AccessToken, StringComparison.Ordinal) &&
                current.RefreshCredentialUsable(now))
            {
                return current;
            }

            try
            {
                // The stored access token is the only credential here. It is sent as the bearer
                // with no body to obtain a refresh session.
                var bootstrapped = await SendDirectAsync<ApiAuthResponse>(
                        HttpMethod.Post,
                        "api/auth/session",
                        null,
                        current.AccessToken,
                        cancellationToken: cancellationToken,
                        recoveryTransport: recoveryTransport)
                    .ConfigureAwait(false);
                var updated = ToTokenRecord(bootstrapped);
                // This validation sits inside the try, so an incomplete bootstrap reply is treated
                // as transient through InvalidDataException and the legacy token is kept.
                ValidateRefreshedSession(updated, now);
                await _tokenStore.SaveAsync(updated, cancellationToken).ConfigureAwait(false);
                _logger.LogInformation(
                    "Bootstrapped a protected refresh session for legacy user {UserId}.",
                    updated.UserId);
                return updated;
            }
            catch (CyrafenApiException exception) when (exception.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                await ClearAuthoritativelyExpiredSessionAsync(cancellationToken).ConfigureAwait(false);
                throw SessionExpired();
            }
            catch (Exception exception) when (IsTransientBootstrapFailure(exception, cancellationToken))
            {
                _logger.LogWarning(
                    exception,
                    "Legacy refresh-session bootstrap is temporarily unavailable; the valid access token was preserved.");
                return current;
            }
        }
        finally
        {
            _refreshLock.Release();
        }
    }

    private async Task<T> SendDirectAsync<T>(
        HttpMethod method,
        string relativePath,
        object? body,
        string? bearerToken = null,
        CancellationToken cancellationToken = default,
        bool allowNoContent = false,
        bool recoveryTransport = false)
    {
        // The request and, below, the response are disposed when the method returns.
        using var request = new HttpRequestMessage(method, BuildUri(relativePath));
        if (body is not null)
        {
            request.Content = new StringContent(
                System.Text.Json.JsonSerializer.Serialize(body, VpnJsonSerializer.Options),
                Encoding.UTF8,
                "application/json");
        }

        if (!string.IsNullOrWhiteSpace(bearerToken))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
        }

        // recoveryTransport only selects the transport; the request itself is built the same way.
        using var response = recoveryTransport
            ? await _httpClient.SendRecoveryAsync(request, cancellationToken).ConfigureAwait(false)
            : await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            // Every non-2xx status becomes a CyrafenApiException carrying the status, so callers
            // filter on StatusCode rather than on the response.
            throw await CreateApiExceptionAsync(response, cancellationToken).ConfigureAwait(false);
        }

        // 204 No Content has no body. Return default instead of trying to
        // parse an empty stream as JSON. Used by mutation endpoints like
        // /api/auth/session/revoke and /api/vpn/revoke-device that confirm
        // success by status alone.
        if (response.StatusCode == HttpStatusCode.NoContent && allowNoContent)
        {
            // Both conditions are required. A 204 on a call without allowNoContent goes on to
            // deserialization.
            return default!;
        }

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        var value = await SecurityJson.DeserializeAsync<T>(stream, VpnJsonSerializer.Options, cancellationToken)
            .ConfigureAwait(false);

        // A null result becomes InvalidDataException, which the refresh and bootstrap paths treat
        // as transient.
        if (value is null)
        {
            throw new InvalidDataException($"The Cyrafen API response for {relativePath} was empty or invalid.");
        }

        return value;
    }

    /// <summary>
    /// Copies the token fields and the user's id and email from the auth reply into the stored
    /// record shape, reading through auth.User.
    /// </summary>
    internal static ApiTokenRecord ToTokenRecord(ApiAuthResponse auth)
    {
        return new ApiTokenRecord
        {
            AccessToken = auth.AccessToken,
            ExpiresAt = auth.ExpiresAt,
            RefreshToken = auth.RefreshToken,
            RefreshExpiresAt = auth.RefreshExpiresAt,
            UserId = auth.User.Id,
            Email = auth.User.Email
        };
    }

    private static void ValidateRefreshedSession(ApiTokenRecord token, DateTimeOffset now)
    {
        // Both the access token and the refresh credential must be usable at the time captured
        // before the request, or the session is rejected.
        if (!token.AccessTokenUsable(now) || !token.RefreshCredentialUsable(now))
        {
            throw new InvalidDataException("The Cyrafen API returned an incomplete authentication session.");
        }
    }

    private async Task ClearAuthoritativelyExpiredSessionAsync(CancellationToken cancellationToken)
    {
        await _tokenStore.ClearAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// 400, 401 and 403 from the refresh endpoint count as a definite refusal, which clears the
    /// store.
    /// </summary>
    private static bool IsAuthoritativeRefreshRejection(CyrafenApiException exception)
    {
        return exception.StatusCode is HttpStatusCode.BadRequest
            or HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden;
    }

    /// <summary>
    /// Transient means network or IO errors, invalid data, timeouts not caused by the caller's
    /// token, any 5xx and 429. For example, 503 is transient, but 404 and caller cancellation are
    /// not, so those propagate unlogged.
    /// </summary>
    private static bool IsTransientRefreshFailure(Exception exception, CancellationToken cancellationToken)
    {
        return exception is HttpRequestException or IOException or InvalidDataException
               || (exception is TaskCanceledException && !cancellationToken.IsCancellationRequested)
               || exception is CyrafenApiException apiException
                   && ((int)apiException.StatusCode >= 500 || apiException.StatusCode == HttpStatusCode.TooManyRequests);
    }

    private static bool IsTransientBootstrapFailure(Exception exception, CancellationToken cancellationToken)
    {
        // AmbiguousSecurityJsonException is excluded first, so it is never absorbed even though
        // the inner check would otherwise accept it.
        return exception is not AmbiguousSecurityJsonException
            && (IsTransientRefreshFailure(exception, cancellationToken)
                || exception is CyrafenApiException { StatusCode: HttpStatusCode.NotFound });
    }

    /// <summary>
    /// Both helpers use 401 and differ only in message and code, so callers can tell "no session"
    /// (logged_out) from "session rejected or expired" (session_expired).
    /// </summary>
    private static CyrafenApiException LoggedOut() =>
        new(HttpStatusCode.Unauthorized, "Please log in to NorbeVio.", "logged_out");

    private static CyrafenApiException SessionExpired() =>
        new(HttpStatusCode.Unauthorized, "Your Cyrafen session has expired. Please log in again.", "session_expired");

    private Uri BuildUri(string relativePath)
    {
        // The origin is re-read and validated from options on every request rather than cached.
        var baseUri = ControlPlaneOrigin.Validate(_options);
        return new Uri(baseUri, relativePath.TrimStart('/'));
    }

    /// <summary>
    /// Builds the exception from a problem-details body when one parses, preferring Detail over
    /// Title for the message and reading an optional "code" extension.
    /// </summary>
    private async Task<CyrafenApiException> CreateApiExceptionAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        var content = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        string? message = null;
        string? code = null;

        if (!string.IsNullOrWhiteSpace(content))
        {
            try
            {
                var problem = SecurityJson.Deserialize<ApiProblemDetails>(content, VpnJsonSerializer.Options);
                message = problem?.Detail ?? problem?.Title;

                if (problem?.Extensions.TryGetValue("code", out var extensionCode) == true)
                {
                    code = extensionCode?.ToString();
                }
            }
            catch (System.Text.Json.JsonException exception)
            {
                // An unparseable body only logs at debug and falls through to the generic message.
                _logger.LogDebug(exception, "Unable to parse Cyrafen API problem response.");
            }
        }

        // An empty or unusable body gives a message from status and reason phrase, e.g. "Cyrafen
        // API returned 502 (Bad Gateway)."
        return new CyrafenApiException(response.StatusCode, string.IsNullOrWhiteSpace(message)
            ? $"Cyrafen API returned {(int)response.StatusCode} ({response.ReasonPhrase})."
            : message, code);
    }

    private static ServerEndpoint ToServerEndpoint(ApiServerInfo server)
    {
        return new ServerEndpoint
        {
            Id = server.Id,
            Name = server.Name,
            Country = server.Country,
            DisplayName = server.DisplayName,
            CountryCode = server.CountryCode,
            ShowCountryFlag = server.ShowCountryFlag,
            FlagAssetPath = server.FlagAssetPath,
            City = server.City,
            Endpoint = $"{server.EndpointHost}:{server.EndpointPort}",
            PublicKey = server.PublicKey,
            AllowedIps = server.AllowedIps,
            Dns = server.Dns,
            Status = "online"
        };
    }
}
