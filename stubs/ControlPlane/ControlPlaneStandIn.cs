// Stands in for: the Cyrafen control plane (sign-in and sessions, billing state, devices, VPN provisioning,
// server catalogue, heartbeat, connection state) and the NorbeVio update server (manifest and installer download),
// served over HTTPS to the Service's CyrafenApiClient and UpdateClient. Tests start it in-process; Program.cs runs it.
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Serialization;
using NorbeVio.Shared.Models;

namespace NorbeVio.Stubs.ControlPlane;

public sealed class ControlPlaneStandIn : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly StandInState _state;

    private ControlPlaneStandIn(WebApplication app, StandInState state)
    {
        _app = app;
        _state = state;
    }

    /// <summary>Starts the server on the given URLs (e.g. https://0.0.0.0:443) with the accounts, servers and update offer of the data file.</summary>
    public static async Task<ControlPlaneStandIn> StartAsync(
        IEnumerable<string> urls,
        string dataFilePath,
        X509Certificate2 certificate,
        CancellationToken cancellationToken = default)
    {
        var state = StandInState.Load(dataFilePath);
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.UseUrls(urls.ToArray());
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(https => https.ServerCertificate = certificate));
        builder.Services.ConfigureHttpJsonOptions(json => json.SerializerOptions.Converters.Add(new JsonStringEnumConverter()));

        var app = builder.Build();
        app.MapPost("/api/auth/login", (ApiLoginRequest? body) => state.Login(body));
        app.MapPost("/api/auth/refresh", (ApiRefreshSessionRequest? body) => state.Refresh(body?.RefreshToken));
        app.MapPost("/api/auth/session", (HttpRequest request) => state.BootstrapSession(request));
        app.MapPost("/api/auth/session/revoke", (ApiRevokeRefreshSessionRequest? body) => state.RevokeSession(body?.RefreshToken));
        app.MapGet("/api/me", (HttpRequest request) => state.Me(request));
        app.MapGet("/api/devices", (HttpRequest request) => state.ListDevices(request));
        app.MapGet("/api/servers", () => state.ListServers());
        app.MapPost("/api/vpn/provision", (HttpRequest request, ApiProvisionVpnRequest body) => state.Provision(request, body));
        app.MapGet("/api/vpn/profile", (HttpRequest request) => state.Profile(request));
        app.MapPost("/api/devices/heartbeat", (HttpRequest request, ApiDeviceHeartbeatRequest body) => state.Heartbeat(request, body));
        app.MapPost("/api/devices/{deviceId}/connection-state", (HttpRequest request, string deviceId, ApiDeviceConnectionStateRequest body) =>
            state.ConnectionState(request, deviceId, body));
        app.MapPost("/api/vpn/revoke-device", (HttpRequest request, RevokeDeviceRequest body) => state.RevokeDevice(request, body.DeviceId));
        app.MapGet("/updates/manifest", (HttpRequest request, string? platform, string? currentVersion) =>
            state.Manifest(request, platform, currentVersion));
        app.MapGet("/downloads/{fileName}", (string fileName) => state.Installer(fileName));

        await app.StartAsync(cancellationToken).ConfigureAwait(false);
        return new ControlPlaneStandIn(app, state);
    }

    /// <summary>Marks a known account paid (subscriptionActive). Only a test's own in-process call can do this.</summary>
    public void MarkPaid(string email) => _state.MarkPaid(email);

    /// <summary>Expires every access token issued so far; their refresh tokens stay usable.</summary>
    public void ExpireAccessTokens() => _state.ExpireAccessTokens();

    /// <summary>When on, the installer served differs from the bytes whose SHA-256 the manifest names.</summary>
    public void ServeTamperedInstaller(bool tampered) => _state.ServeTamperedInstaller(tampered);

    /// <summary>Changes the offered update; release notes and installer file name stay those of the data file.</summary>
    public void SetUpdateOffer(string version, bool mandatory, string? minimumSupportedVersion) =>
        _state.SetUpdateOffer(version, mandatory, minimumSupportedVersion);

    public IReadOnlyList<StandInDevice> Devices => _state.Devices;

    public IReadOnlyList<StandInSession> RevokedSessions => _state.RevokedSessions;

    public IReadOnlyList<ConnectionStateReport> ConnectionStateReports => _state.ConnectionStateReports;

    public IReadOnlyList<HeartbeatReport> Heartbeats => _state.Heartbeats;

    internal Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync().ConfigureAwait(false);
        await _app.DisposeAsync().ConfigureAwait(false);
    }
}

public sealed record StandInDevice(
    Guid Id,
    string OwnerUserId,
    string Name,
    string PublicKey,
    string ServerId,
    string AssignedAddress,
    DateTimeOffset ProvisionedAt,
    DateTimeOffset? RevokedAt)
{
    public bool Revoked => RevokedAt is not null;
}

public sealed record StandInSession(
    string UserId,
    string AccessToken,
    DateTimeOffset AccessExpiresAt,
    string RefreshToken,
    DateTimeOffset RefreshExpiresAt,
    DateTimeOffset? RevokedAt);

public sealed record ConnectionStateReport(string UserId, Guid DeviceId, ApiDeviceConnectionStateRequest Request, DateTimeOffset ReceivedAt);

public sealed record HeartbeatReport(string UserId, ApiDeviceHeartbeatRequest Request, DateTimeOffset ReceivedAt);

internal sealed record RevokeDeviceRequest(string? DeviceId);
