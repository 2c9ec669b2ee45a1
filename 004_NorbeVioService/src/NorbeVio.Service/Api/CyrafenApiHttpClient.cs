/*
 * Sends control-plane HTTP requests through two separate clients. The normal client can be swapped
 * out. The recovery client connects only to cached, generation-bound addresses and never resolves
 * names through DNS. The public constructor validates the configured origin and derives every
 * timeout from clamped options. When an origin is set, both send paths check each request URI
 * against it. SendAsync reads the normal client under a lock it shares with
 * AdvanceNormalTransportGeneration and Dispose, so no request starts on a client that has already
 * been swapped out or disposed. SendRecoveryAsync works only while the recovery gate reports
 * recovery-control-only mode.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using Microsoft.Extensions.Options;

namespace NorbeVio.Service.Api;

public sealed class CyrafenApiHttpClient : IDisposable
{
    /// <summary>
    /// Replaced by AdvanceNormalTransportGeneration; outside construction it is read and written
    /// only under _normalTransportLock.
    /// </summary>
    private HttpClient? _httpClient;
    /// <summary>
    /// Null when the client is built through the internal constructors; SendRecoveryAsync then
    /// falls back to the normal client.
    /// </summary>
    private readonly HttpClient? _recoveryHttpClient;
    /// <summary>
    /// Builds a fresh normal client for each transport generation. It is null when an HttpClient
    /// was injected, and advancing then only cancels pending requests.
    /// </summary>
    private readonly Func<HttpClient>? _normalClientFactory;
    private readonly bool _disposeHttpClient;
    private readonly object _normalTransportLock = new();
    /// <summary>
    /// Null in the internal constructors, which turns off the request-origin checks.
    /// </summary>
    private readonly Uri? _origin;
    private readonly Vpn.WindowsNetworkRecoveryGate _recoveryGate;
    /// <summary>
    /// Incremented inside the lock but read through Interlocked.Read, so the 64-bit value is never
    /// torn.
    /// </summary>
    private long _normalTransportGeneration;
    private bool _disposed;

    public CyrafenApiHttpClient(
        ControlPlaneAddressCache addressCache,
        IOptions<Configuration.NorbeVioOptions> options,
        Vpn.WindowsNetworkRecoveryGate recoveryGate,
        ILogger<CyrafenApiHttpClient> logger)
    {
        _recoveryGate = recoveryGate;
        var value = options.Value;
        var origin = ControlPlaneOrigin.Validate(value);
        _origin = origin;
        // Out-of-range settings are pulled back into range: 0 seconds becomes 1 and 90 becomes 60.
        var connectTimeout = TimeSpan.FromSeconds(Math.Clamp(value.ControlPlaneConnectTimeoutSeconds, 1, 60));
        // Takes the shorter of the refresh and overlap minutes, clamped to 1..30. For example,
        // refresh 10 and overlap 5 give 5 minutes, so a pooled connection never outlives either
        // period.
        var pooledLifetime = TimeSpan.FromMinutes(Math.Clamp(Math.Min(value.ControlPlaneAddressRefreshMinutes, value.ControlPlaneAddressOverlapMinutes), 1, 30));

        var requestTimeout = TimeSpan.FromSeconds(Math.Clamp(value.ControlPlaneRequestTimeoutSeconds, 1, 120));
        // Each call creates a new handler as well as a new client, so disposing an old client
        // leaves its replacement untouched.
        _normalClientFactory = () => new HttpClient(CreateHandler(connectTimeout, pooledLifetime))
        {
            Timeout = requestTimeout
        };

        // Keeps the same timeouts but replaces name resolution with ConnectCallback, so the host
        // in the URI is only compared and never looked up.
        var recoveryHandler = CreateHandler(connectTimeout, pooledLifetime);
        recoveryHandler.ConnectCallback = async (context, cancellationToken) =>
        {
            var endpoint = context.DnsEndPoint;
            // Rejects any connection whose host differs from the validated origin, comparing the
            // IDN forms case-insensitively.
            if (!string.Equals(endpoint.Host, origin.IdnHost, StringComparison.OrdinalIgnoreCase))
            {
                throw new HttpRequestException("The Cyrafen API transport rejected a cross-origin connection attempt.");
            }
            // Addresses are bound to the current snapshot's generation. With no snapshot the list
            // is empty and the connection fails rather than falling back to DNS.
            var snapshot = addressCache.GetSnapshot();
            var addresses = snapshot is null
                ? Array.Empty<IPAddress>()
                : addressCache.GetUsableRecoveryAddresses(origin.IdnHost, snapshot.Generation);
            if (addresses.Count == 0)
            {
                throw new HttpRequestException("Recovery requires an unexpired generation-bound IPv4 control-plane address; DNS fallback is forbidden.");
            }

            Exception? lastError = null;
            // Addresses are tried in the order returned. For example, with A and B, a
            // SocketException on A disposes that socket and records the error, then B is tried; a
            // successful connect to B returns a stream that owns its socket.
            foreach (var address in addresses)
            {
                var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp)
                {
                    NoDelay = true
                };
                try
                {
                    await socket.ConnectAsync(address, endpoint.Port, cancellationToken).ConfigureAwait(false);
                    return new NetworkStream(socket, ownsSocket: true);
                }
                catch (Exception caughtError) when (
                    caughtError is SocketException or IOException or OperationCanceledException)
                {
                    socket.Dispose();
                    lastError = caughtError;
                    // A cancellation is rethrown at once if the callback's token has fired, so the
                    // remaining addresses are not attempted; any other cancellation is treated
                    // like a connect failure.
                    if (caughtError is OperationCanceledException && cancellationToken.IsCancellationRequested)
                    {
                        throw;
                    }
                }
            }

            logger.LogWarning("All cached Cyrafen recovery addresses failed for {Host}.", endpoint.Host);
            // Only the error from the last address tried is kept as the inner exception.
            throw new HttpRequestException("Unable to connect to the Cyrafen recovery control plane.", lastError);
        };

        _httpClient = _normalClientFactory();
        _recoveryHttpClient = new HttpClient(recoveryHandler)
        {
            Timeout = requestTimeout
        };
        // Both clients were created here, so Dispose releases them.
        _disposeHttpClient = true;
    }

    public CyrafenApiHttpClient(
        ControlPlaneAddressCache addressCache,
        IOptions<Configuration.NorbeVioOptions> options,
        ILogger<CyrafenApiHttpClient> logger)
        : this(addressCache, options, new Vpn.WindowsNetworkRecoveryGate(), logger)
    {
    }

    /// <summary>
    /// Wraps a supplied client with no origin check, no recovery client and no factory. The caller
    /// keeps ownership of the client unless disposeHttpClient is true.
    /// </summary>
    internal CyrafenApiHttpClient(HttpClient httpClient, bool disposeHttpClient = false)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _disposeHttpClient = disposeHttpClient;
        _recoveryGate = new Vpn.WindowsNetworkRecoveryGate();
    }

    /// <summary>
    /// Normal clients come from the handler factory, so each generation advance creates a fresh
    /// client. This constructor sets no origin check and no recovery client.
    /// </summary>
    internal CyrafenApiHttpClient(Func<HttpMessageHandler> normalHandlerFactory, TimeSpan requestTimeout)
    {
        ArgumentNullException.ThrowIfNull(normalHandlerFactory);
        _normalClientFactory = () => new HttpClient(normalHandlerFactory())
        {
            Timeout = requestTimeout
        };
        _httpClient = _normalClientFactory();
        _disposeHttpClient = true;
        _recoveryGate = new Vpn.WindowsNetworkRecoveryGate();
    }

    public Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (_origin is not null)
        {
            var requestUri = request.RequestUri;
            if (requestUri is null || !requestUri.IsAbsoluteUri ||
                requestUri.Scheme != Uri.UriSchemeHttps || requestUri.Port != 443 ||
                !string.Equals(requestUri.IdnHost, _origin.IdnHost, StringComparison.OrdinalIgnoreCase) ||
                !string.IsNullOrEmpty(requestUri.UserInfo) || !string.IsNullOrEmpty(requestUri.Fragment))
            {
                throw new HttpRequestException(
                    "The Cyrafen API transport accepts only the configured HTTPS control-plane origin.");
            }
        }

        // The gate is consulted before the lock is taken, so this check never waits behind a
        // transport swap.
        _recoveryGate.ThrowIfNormalTrafficBlocked("Normal Cyrafen API traffic");
        // Starting the send under the lock reads the disposed flag and the current client
        // together. The returned task may still complete after a later swap.
        lock (_normalTransportLock)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // The task completes once the headers arrive; the caller then reads the body and
            // disposes the response.
            return _httpClient!.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        }
    }

    public Task<HttpResponseMessage> SendRecoveryAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        ValidateRequest(request);
        if (!_recoveryGate.IsRecoveryControlOnly)
        {
            throw new HttpRequestException("The recovery transport is available only in RecoveryControlOnly.");
        }

        // Connection: close keeps recovery connections out of the pool. Each request therefore
        // goes through ConnectCallback and picks up the currently cached addresses.
        request.Headers.ConnectionClose = true;
        return (_recoveryHttpClient ?? _httpClient!)
            .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
    }

    internal void SetRecoveryControlOnly(bool active)
    {
        _recoveryGate.SetRecoveryControlOnly(active);
    }

    internal long NormalTransportGeneration => Interlocked.Read(ref _normalTransportGeneration);

    /// <summary>
    /// Returns the new generation number. Without a factory the single client is kept and its
    /// pending requests are cancelled. Otherwise a new client replaces the old one, and the old one
    /// is disposed after the lock is released.
    /// </summary>
    internal long AdvanceNormalTransportGeneration()
    {

        HttpClient? oldClient = null;
        long generation;
        lock (_normalTransportLock)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_normalClientFactory is null)
            {

                _httpClient!.CancelPendingRequests();
            }
            else
            {

                var newClient = _normalClientFactory();
                oldClient = _httpClient;
                _httpClient = newClient;
            }


            // Incremented inside the lock so that the generation number and the swapped client
            // change together.
            generation = Interlocked.Increment(ref _normalTransportGeneration);
        }
        oldClient?.Dispose();
        return generation;
    }

    /// <summary>
    /// A second call returns at once. Clients are disposed outside the lock, and only when this
    /// instance created them or was told to own them.
    /// </summary>
    public void Dispose()
    {
        HttpClient? normalClient = null;
        HttpClient? recoveryClient = null;
        lock (_normalTransportLock)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            if (_disposeHttpClient)
            {
                normalClient = _httpClient;
                recoveryClient = _recoveryHttpClient;
            }
        }

        normalClient?.Dispose();
        recoveryClient?.Dispose();
    }

    private void ValidateRequest(HttpRequestMessage request)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (_origin is null)
        {
            return;
        }

        var requestUri = request.RequestUri;
        if (requestUri is null || !requestUri.IsAbsoluteUri ||
            requestUri.Scheme != Uri.UriSchemeHttps || requestUri.Port != 443 ||
            !string.Equals(requestUri.IdnHost, _origin.IdnHost, StringComparison.OrdinalIgnoreCase) ||
            !string.IsNullOrEmpty(requestUri.UserInfo) || !string.IsNullOrEmpty(requestUri.Fragment))
        {
            throw new HttpRequestException(
                "The Cyrafen API transport accepts only the configured HTTPS control-plane origin.");
        }
    }

    /// <summary>
    /// With redirects off, a 3xx response reaches the caller instead of being followed to a URI the
    /// origin check never saw. Cookies, credentials and decompression are turned off as well.
    /// </summary>
    private static SocketsHttpHandler CreateHandler(TimeSpan connectTimeout, TimeSpan pooledLifetime)
    {
        return new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.None,
            ConnectTimeout = connectTimeout,
            PooledConnectionLifetime = pooledLifetime,
            PooledConnectionIdleTimeout = TimeSpan.FromMinutes(2),
            Credentials = null,
            PreAuthenticate = false,
            UseCookies = false
        };
    }
}
