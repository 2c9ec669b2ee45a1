// Stands in for: the Cyrafen control plane's and update server's stored state and rules (accounts, billing,
// sessions with refresh rotation, devices and per-server addresses, reports, update offer), kept in memory.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using NorbeVio.Shared.Ipc;
using NorbeVio.Shared.Models;

namespace NorbeVio.Stubs.ControlPlane;

internal sealed class StandInState
{
    private static readonly TimeSpan AccessLifetime = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan RefreshLifetime = TimeSpan.FromDays(30);

    private readonly object _lock = new();
    private readonly List<Account> _accounts;
    private readonly List<(ApiServerInfo Info, IPNetwork Pool)> _servers;
    private readonly List<StandInSession> _sessions = [];
    private readonly List<StandInDevice> _devices = [];
    private readonly List<ConnectionStateReport> _connectionStates = [];
    private readonly List<HeartbeatReport> _heartbeats = [];
    private readonly Dictionary<Guid, string> _lastDeviceState = [];
    private readonly string _releaseNotes;
    private readonly string _installerFileName;
    private (string Version, bool Mandatory, string? Minimum) _offer;
    private bool _tamperedInstaller;

    private StandInState(List<Account> accounts, List<(ApiServerInfo, IPNetwork)> servers, UpdateData update)
    {
        _accounts = accounts;
        _servers = servers;
        _offer = (update.Version, update.Mandatory, update.MinimumSupportedVersion);
        _releaseNotes = update.ReleaseNotes ?? string.Empty;
        _installerFileName = update.InstallerFileName;
    }

    public static StandInState Load(string dataFilePath)
    {
        using var document = JsonDocument.Parse(File.ReadAllBytes(dataFilePath));
        var root = document.RootElement;
        var options = VpnJsonSerializer.Options;
        var accounts = root.GetProperty("accounts").Deserialize<List<Account>>(options)!;
        var servers = root.GetProperty("servers").EnumerateArray()
            .Select(server => (server.Deserialize<ApiServerInfo>(options)!, IPNetwork.Parse(server.GetProperty("addressPool").GetString()!)))
            .ToList();
        var update = root.GetProperty("update").Deserialize<UpdateData>(options)!;
        if (accounts.Count == 0 || servers.Count == 0 || !TryParseVersion(update.Version, out _) ||
            !update.InstallerFileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException($"{dataFilePath} needs accounts, servers and an update offer with a version and an .exe file name.");
        }

        return new StandInState(accounts, servers, update);
    }

    // ---- In-process calls (tests only) ----

    public void MarkPaid(string email)
    {
        lock (_lock)
        {
            (FindAccount(email) ?? throw new ArgumentException($"No stand-in account {email}.", nameof(email))).Paid = true;
        }
    }

    public void ExpireAccessTokens()
    {
        lock (_lock)
        {
            var now = DateTimeOffset.UtcNow;
            for (var i = 0; i < _sessions.Count; i++)
            {
                _sessions[i] = _sessions[i] with { AccessExpiresAt = now };
            }
        }
    }

    public void ServeTamperedInstaller(bool tampered)
    {
        lock (_lock) { _tamperedInstaller = tampered; }
    }

    public void SetUpdateOffer(string version, bool mandatory, string? minimumSupportedVersion)
    {
        if (!TryParseVersion(version, out _) || (minimumSupportedVersion is not null && !TryParseVersion(minimumSupportedVersion, out _)))
        {
            throw new ArgumentException("The offered versions must be versions such as 1.1.0.");
        }

        lock (_lock) { _offer = (version, mandatory, minimumSupportedVersion); }
    }

    public IReadOnlyList<StandInDevice> Devices { get { lock (_lock) { return _devices.ToList(); } } }

    public IReadOnlyList<StandInSession> RevokedSessions { get { lock (_lock) { return _sessions.Where(s => s.RevokedAt is not null).ToList(); } } }

    public IReadOnlyList<ConnectionStateReport> ConnectionStateReports { get { lock (_lock) { return _connectionStates.ToList(); } } }

    public IReadOnlyList<HeartbeatReport> Heartbeats { get { lock (_lock) { return _heartbeats.ToList(); } } }

    // ---- Sessions ----

    public IResult Login(ApiLoginRequest? body)
    {
        if (string.IsNullOrWhiteSpace(body?.Email) || string.IsNullOrEmpty(body.Password))
        {
            return Problem(400, "validation_failed", "Email and password are required.");
        }

        lock (_lock)
        {
            var account = FindAccount(body.Email);
            return account is null || !string.Equals(account.Password, body.Password, StringComparison.Ordinal)
                ? Problem(401, "invalid_credentials", "The email or password is incorrect.")
                : Results.Ok(IssueSession(account, replacing: null));
        }
    }

    public IResult Refresh(string? refreshToken)
    {
        if (string.IsNullOrWhiteSpace(refreshToken))
        {
            return Problem(400, "validation_failed", "A refresh token is required.");
        }

        lock (_lock)
        {
            var index = _sessions.FindIndex(s => s.RefreshToken == refreshToken);
            if (index < 0 || _sessions[index].RevokedAt is not null || _sessions[index].RefreshExpiresAt <= DateTimeOffset.UtcNow)
            {
                return Problem(401, "invalid_refresh_token", "The session has expired or was revoked.");
            }

            // Rotation: the session's access and refresh tokens are both replaced.
            return Results.Ok(IssueSession(FindAccountById(_sessions[index].UserId)!, replacing: index));
        }
    }

    public IResult BootstrapSession(HttpRequest request) =>
        AsAccount(request, account => Results.Ok(IssueSession(account, replacing: null)));

    public IResult RevokeSession(string? refreshToken)
    {
        if (string.IsNullOrWhiteSpace(refreshToken))
        {
            return Problem(400, "validation_failed", "A refresh token is required.");
        }

        lock (_lock)
        {
            var index = _sessions.FindIndex(s => s.RefreshToken == refreshToken && s.RevokedAt is null);
            if (index >= 0)
            {
                _sessions[index] = _sessions[index] with { RevokedAt = DateTimeOffset.UtcNow };
            }
        }

        return Results.NoContent();
    }

    public IResult Me(HttpRequest request) => AsAccount(request, account => Results.Ok(Summary(account)));

    // ---- Catalogue, devices and provisioning ----

    public IResult ListServers() => Results.Ok(_servers.Select(s => s.Info).ToList());

    public IResult ListDevices(HttpRequest request) => AsAccount(request, account =>
        Results.Ok(_devices.Where(d => d.OwnerUserId == account.Id)
            .Select(d => new ApiDeviceInfo { Id = d.Id.ToString("D"), PublicKey = d.PublicKey, RevokedAt = d.RevokedAt })
            .ToList()));

    public IResult Provision(HttpRequest request, ApiProvisionVpnRequest body) => AsAccount(request, account =>
    {
        if (!account.Paid)
        {
            return Problem(403, VpnErrorCodes.SubscriptionInactive, "An active subscription is required to provision a VPN profile.");
        }

        if (string.IsNullOrWhiteSpace(body.DeviceName) || !IsWireGuardKey(body.PublicKey))
        {
            return Problem(400, "validation_failed", "A device name and a WireGuard public key are required.");
        }

        var holder = _devices.FindIndex(d => d.PublicKey == body.PublicKey);
        if (holder >= 0 && _devices[holder].Revoked)
        {
            return Problem(409, VpnErrorCodes.DevicePublicKeyRevoked, "This public key belongs to a revoked device.");
        }

        if (holder >= 0 && _devices[holder].OwnerUserId != account.Id)
        {
            return Problem(409, VpnErrorCodes.DevicePublicKeyConflict, "This public key is registered to another device.");
        }

        var target = holder;
        if (!string.IsNullOrWhiteSpace(body.ReprovisionDeviceId))
        {
            target = Guid.TryParse(body.ReprovisionDeviceId, out var replacedId)
                ? _devices.FindIndex(d => d.Id == replacedId && d.OwnerUserId == account.Id && !d.Revoked)
                : -1;
            if (target < 0)
            {
                return Problem(404, "device_not_found", "The device to reprovision was not found.");
            }

            if (holder >= 0 && holder != target)
            {
                return Problem(409, VpnErrorCodes.DevicePublicKeyConflict, "This public key is registered to another device.");
            }
        }

        var existing = target >= 0 ? _devices[target] : null;
        var serverId = string.IsNullOrWhiteSpace(body.ServerId) ? existing?.ServerId ?? _servers[0].Info.Id : body.ServerId;
        var server = _servers.FirstOrDefault(s => s.Info.Id == serverId);
        if (server.Info is null)
        {
            return Problem(404, "server_not_found", $"Server {serverId} was not found.");
        }

        if (holder >= 0 && existing!.ServerId != serverId && !body.MigrateServer && string.IsNullOrWhiteSpace(body.ReprovisionDeviceId))
        {
            return Problem(409, VpnErrorCodes.DevicePublicKeyServerConflict, "This device is provisioned on another server.");
        }

        var address = existing?.ServerId == serverId ? existing.AssignedAddress : AllocateAddress(server);
        if (address is null)
        {
            return Problem(409, "server_full", $"Server {serverId} has no free addresses.");
        }

        var device = new StandInDevice(
            existing?.Id ?? Guid.NewGuid(), account.Id, body.DeviceName.Trim(), body.PublicKey, serverId, address,
            DateTimeOffset.UtcNow, null);
        if (existing is null)
        {
            _devices.Add(device);
        }
        else
        {
            _devices[target] = device;
        }

        return Results.Ok(ToProfile(device));
    });

    public IResult Profile(HttpRequest request) => AsAccount(request, account =>
    {
        var device = _devices.Where(d => d.OwnerUserId == account.Id && !d.Revoked).MaxBy(d => d.ProvisionedAt);
        return device is null
            ? Problem(404, "vpn_profile_not_found", "No VPN profile is provisioned for this account.")
            : Results.Ok(ToProfile(device));
    });

    public IResult Heartbeat(HttpRequest request, ApiDeviceHeartbeatRequest body) => AsDeviceOwner(request, body.DeviceId, (account, device) =>
    {
        var now = DateTimeOffset.UtcNow;
        _heartbeats.Add(new HeartbeatReport(account.Id, body, now));
        _lastDeviceState[device.Id] = body.TunnelConnected ? "connected" : "disconnected";
        return Results.Ok(new ApiDeviceHeartbeatResponse
        {
            AcceptedAt = now,
            RecommendedHeartbeatSeconds = 60,
            ClientVersionOutdated = TryParseVersion(body.ClientVersion, out var client) && TryParseVersion(_offer.Version, out var offered)
                && Compare(client, offered) < 0,
            DeviceRevoked = device.Revoked,
            AssignedServerAcceptingConnections = !device.Revoked && _servers.Any(s => s.Info.Id == device.ServerId)
        });
    });

    public IResult ConnectionState(HttpRequest request, string deviceId, ApiDeviceConnectionStateRequest body)
    {
        if (body.State is not ("connected" or "disconnected"))
        {
            return Problem(400, "validation_failed", "State must be connected or disconnected.");
        }

        return AsDeviceOwner(request, deviceId, (account, device) =>
        {
            var now = DateTimeOffset.UtcNow;
            _connectionStates.Add(new ConnectionStateReport(account.Id, device.Id, body, now));
            var changed = !_lastDeviceState.TryGetValue(device.Id, out var previous) || previous != body.State;
            _lastDeviceState[device.Id] = body.State;
            return Results.Ok(new ApiDeviceConnectionStateResponse
            {
                DeviceId = device.Id.ToString("D"),
                State = body.State,
                Reason = body.Reason ?? string.Empty,
                AcceptedAt = now,
                StateChanged = changed
            });
        });
    }

    public IResult RevokeDevice(HttpRequest request, string? deviceId) => AsDeviceOwner(request, deviceId, (_, device) =>
    {
        if (!device.Revoked)
        {
            _devices[_devices.IndexOf(device)] = device with { RevokedAt = DateTimeOffset.UtcNow };
        }

        return Results.NoContent();
    });

    // ---- App update ----

    public IResult Manifest(HttpRequest request, string? platform, string? currentVersion)
    {
        if (platform != "windows")
        {
            return Problem(404, "platform_not_supported", "Updates are offered for platform=windows only.");
        }

        if (!TryParseVersion(currentVersion, out var current))
        {
            return Problem(400, "validation_failed", "currentVersion must be a version such as 1.0.0.");
        }

        (string Version, bool Mandatory, string? Minimum) offer;
        lock (_lock) { offer = _offer; }
        TryParseVersion(offer.Version, out var latest);
        var newer = Compare(latest, current) > 0;
        bool? supported = null;
        if (offer.Minimum is not null)
        {
            TryParseVersion(offer.Minimum, out var minimum);
            supported = Compare(current, minimum) >= 0;
        }

        return Results.Ok(new AppUpdateManifest
        {
            Version = offer.Version,
            InstallerUrl = $"{request.Scheme}://{request.Host}/downloads/{_installerFileName}",
            Sha256 = Convert.ToHexStringLower(SHA256.HashData(InstallerBytes(offer.Version))),
            Mandatory = supported == false || (newer && offer.Mandatory),
            ReleaseNotes = _releaseNotes,
            MinimumSupportedVersion = offer.Minimum,
            IsCurrentVersionSupported = supported
        });
    }

    public IResult Installer(string fileName)
    {
        string version;
        bool tampered;
        lock (_lock) { (version, tampered) = (_offer.Version, _tamperedInstaller); }
        if (!string.Equals(fileName, _installerFileName, StringComparison.Ordinal))
        {
            return Problem(404, "not_found", "No such installer.");
        }

        var bytes = InstallerBytes(version);
        if (tampered)
        {
            bytes[^1] ^= 0xFF;
        }

        return Results.Bytes(bytes, "application/octet-stream");
    }

    // Stand-in installer bytes: not a program, derived from the offered version so each offer has its own hash.
    private static byte[] InstallerBytes(string version)
    {
        var text = Encoding.ASCII.GetBytes($"MZ NorbeVio stand-in installer {version}; not a program.\n");
        var bytes = new byte[64 * 1024];
        for (var i = 0; i < bytes.Length; i++)
        {
            bytes[i] = text[i % text.Length];
        }

        return bytes;
    }

    // ---- Helpers (callers hold _lock) ----

    private ApiAuthResponse IssueSession(Account account, int? replacing)
    {
        var now = DateTimeOffset.UtcNow;
        var session = new StandInSession(account.Id, NewToken(), now + AccessLifetime, NewToken(), now + RefreshLifetime, null);
        if (replacing is int index)
        {
            _sessions[index] = session;
        }
        else
        {
            _sessions.Add(session);
        }

        return new ApiAuthResponse
        {
            AccessToken = session.AccessToken,
            ExpiresAt = session.AccessExpiresAt,
            RefreshToken = session.RefreshToken,
            RefreshExpiresAt = session.RefreshExpiresAt,
            User = Summary(account)
        };
    }

    // Runs the action under the lock for the account whose unexpired, unrevoked access token the request bears; 401 otherwise.
    private IResult AsAccount(HttpRequest request, Func<Account, IResult> action)
    {
        lock (_lock)
        {
            var account = Authenticate(request);
            return account is null ? Unauthorized() : action(account);
        }
    }

    private IResult AsDeviceOwner(HttpRequest request, string? deviceId, Func<Account, StandInDevice, IResult> action) =>
        AsAccount(request, account =>
        {
            var device = Guid.TryParse(deviceId, out var id) ? _devices.FirstOrDefault(d => d.Id == id && d.OwnerUserId == account.Id) : null;
            return device is null ? Problem(404, "device_not_found", "The device was not found.") : action(account, device);
        });

    private Account? Authenticate(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.Ordinal))
        {
            return null;
        }

        var token = header["Bearer ".Length..].Trim();
        var session = _sessions.FirstOrDefault(s => s.AccessToken == token);
        return session is null || session.RevokedAt is not null || session.AccessExpiresAt <= DateTimeOffset.UtcNow
            ? null
            : FindAccountById(session.UserId);
    }

    private string? AllocateAddress((ApiServerInfo Info, IPNetwork Pool) server)
    {
        var used = _devices.Where(d => d.ServerId == server.Info.Id && !d.Revoked).Select(d => d.AssignedAddress).ToHashSet();
        var first = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(server.Pool.BaseAddress.GetAddressBytes());
        var size = 1L << (32 - server.Pool.PrefixLength);
        for (var host = 2L; host < size - 1; host++)
        {
            var bytes = new byte[4];
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(bytes, (uint)(first + host));
            var address = $"{new IPAddress(bytes)}/32";
            if (!used.Contains(address))
            {
                return address;
            }
        }

        return null;
    }

    private VpnProfileInfo ToProfile(StandInDevice device)
    {
        var server = _servers.First(s => s.Info.Id == device.ServerId).Info;
        return new VpnProfileInfo
        {
            DeviceId = device.Id.ToString("D"),
            DeviceName = device.Name,
            ServerId = server.Id,
            ServerName = server.Name,
            AssignedAddress = device.AssignedAddress,
            Dns = server.Dns,
            PeerPublicKey = server.PublicKey,
            Endpoint = $"{server.EndpointHost}:{server.EndpointPort}",
            AllowedIps = server.AllowedIps
        };
    }

    private Account? FindAccount(string email) =>
        _accounts.FirstOrDefault(a => string.Equals(a.Email, email.Trim(), StringComparison.OrdinalIgnoreCase));

    private Account? FindAccountById(string id) => _accounts.FirstOrDefault(a => a.Id == id);

    private static ApiUserSummary Summary(Account account) => new()
    {
        Id = account.Id,
        Email = account.Email,
        EmailVerified = true,
        SubscriptionActive = account.Paid,
        SubscriptionProvider = account.Paid ? "stand-in" : null,
        SubscriptionStatus = account.Paid ? "active" : "inactive",
        Role = "User",
        CreatedAt = account.CreatedAt
    };

    private static bool IsWireGuardKey(string? key)
    {
        var bytes = new byte[33];
        return key is not null && Convert.TryFromBase64String(key, bytes, out var length) && length == 32;
    }

    private static string NewToken() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static IResult Unauthorized() => Problem(401, "invalid_token", "The access token is missing, expired or revoked.");

    private static IResult Problem(int status, string code, string detail) =>
        Results.Problem(detail, statusCode: status, extensions: new Dictionary<string, object?> { ["code"] = code });

    // Versions such as 1.0.0, 1.0.0.0 or 1.1.0-beta.1 (+build ignored): numeric parts, then a release sorts after its pre-releases.
    private static bool TryParseVersion(string? text, out (long[] Parts, string? PreRelease) version)
    {
        version = default;
        var core = text?.Trim().Split('+')[0] ?? string.Empty;
        var dash = core.IndexOf('-');
        var numbers = (dash < 0 ? core : core[..dash]).Split('.');
        var parts = new long[numbers.Length];
        if (numbers.Length is < 2 or > 4 || numbers.Where((n, i) => !long.TryParse(n, out parts[i]) || parts[i] < 0).Any())
        {
            return false;
        }

        version = (parts, dash < 0 ? null : core[(dash + 1)..]);
        return true;
    }

    private static int Compare((long[] Parts, string? PreRelease) left, (long[] Parts, string? PreRelease) right)
    {
        for (var i = 0; i < Math.Max(left.Parts.Length, right.Parts.Length); i++)
        {
            var order = (i < left.Parts.Length ? left.Parts[i] : 0).CompareTo(i < right.Parts.Length ? right.Parts[i] : 0);
            if (order != 0)
            {
                return order;
            }
        }

        return (left.PreRelease, right.PreRelease) switch
        {
            (null, null) => 0,
            (null, _) => 1,
            (_, null) => -1,
            _ => string.CompareOrdinal(left.PreRelease, right.PreRelease)
        };
    }

    private sealed class Account
    {
        public string Id { get; init; } = string.Empty;
        public string Email { get; init; } = string.Empty;
        public string Password { get; init; } = string.Empty;
        public DateTimeOffset CreatedAt { get; init; }
        [System.Text.Json.Serialization.JsonIgnore] // never read from the data file: only MarkPaid sets it
        public bool Paid { get; set; }
    }

    private sealed record UpdateData(string Version, bool Mandatory, string? MinimumSupportedVersion, string? ReleaseNotes, string InstallerFileName);
}
