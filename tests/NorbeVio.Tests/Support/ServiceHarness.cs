/*
 * Starts a ControlPlaneStandIn on port 443 and then a Service host built through
 * Program.CreateBuilder, kept apart by a temporary root directory and a random pipe name.
 * StartAsync retries the bind while the port is busy, then StartServiceAsync builds the host and
 * polls the pipe until Status carries a timestamp. Tests talk to the Service through Client or the
 * SendAsync helpers, and may stop and restart the host over the same data directory. DisposeAsync
 * tears everything down.
 */
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using NorbeVio.Service.Pipes;
using NorbeVio.Shared.Ipc;
using NorbeVio.Stubs.ControlPlane;

namespace NorbeVio.Tests.Support;

/// <summary>Tests that run the Service and the control-plane stand-in share port 443 and so run one at a time.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class ServiceCollection
{
    public const string Name = "Service";
}

/// <summary>
/// The control-plane stand-in (started by setup.sh's certificate on https port 443) and a Service host as
/// Program builds it, with its own data directory, pipe name and WireGuard stand-in state.
/// </summary>
public sealed class ServiceHarness : IAsyncDisposable
{
    /// <summary>
    /// Each harness has its own temporary root. DataDirectory and WireGuardStateDirectory are
    /// subfolders of it, so deleting the root removes both.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("norbevio-service-").FullName;
    /// <summary>
    /// The GUID in "N" format gives each harness a pipe name of its own, which StartServiceAsync
    /// passes to the host.
    /// </summary>
    private readonly string _pipeName = "norbevio-test-" + Guid.NewGuid().ToString("N");
    private IHost? _host;

    private ServiceHarness(ControlPlaneStandIn controlPlane)
    {
        ControlPlane = controlPlane;
        // Environment variables are process-wide, so the value set by the most recently created
        // harness is the one the process sees.
        Environment.SetEnvironmentVariable("NORBEVIO_WIREGUARD_STATE_DIR", WireGuardStateDirectory);
    }

    public ControlPlaneStandIn ControlPlane { get; }

    public string DataDirectory => Path.Combine(_root, "data");

    public string WireGuardStateDirectory => Path.Combine(_root, "wireguard");

    public IServiceProvider Services => _host!.Services;

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>
    /// A new client is built on each access; "." names the local machine.
    /// </summary>
    public IVpnPipeClient Client => new NamedPipeVpnClient(".", _pipeName);

    public static async Task<ServiceHarness> StartAsync(bool startService = true)
    {
        // Many hosts start in one test process; file watchers on their settings would use up inotify instances.
        Environment.SetEnvironmentVariable("DOTNET_hostBuilder__reloadConfigOnChange", "false");
        ControlPlaneStandIn controlPlane;
        // IOException is caught for attempts 0 through 119, one second apart, so about two
        // minutes. On attempt 120 the filter fails and the exception propagates.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                controlPlane = await ControlPlaneStandIn.StartAsync(
                    ["https://0.0.0.0:443"],
                    Path.Combine(AppContext.BaseDirectory, "standin-data.json"),
                    X509Certificate2.CreateFromPemFile("/etc/norbevio-standin/localhost.crt", "/etc/norbevio-standin/localhost.key"));
                break;
            }
            catch (IOException) when (attempt < 120)
            {
                // Port 443 is held by another run on this machine; wait for it.
                await Task.Delay(1000);
            }
        }

        var harness = new ServiceHarness(controlPlane);
        if (startService)
        {
            await harness.StartServiceAsync();
        }

        return harness;
    }

    public async Task StartServiceAsync()
    {
        var builder = NorbeVio.Service.Program.CreateBuilder(["--environment", "Development"]);
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["NorbeVio:DataDirectory"] = DataDirectory,
            ["Logging:LogLevel:Default"] = "Warning"
        });
        // This registration overrides the default policy's pipe name, so the host and Client use
        // the same random pipe.
        builder.Services.AddSingleton(VpnIpcTimeoutPolicy.Default with { PipeName = _pipeName });
        _host = builder.Build();
        await _host.StartAsync();
        // Readiness means a Status reply with a non-default LastUpdatedUtc. Exceptions are
        // swallowed for the first 100 attempts, 100 ms apart, which is about ten seconds; after
        // that the next one propagates. A reply whose timestamp is still default only counts as
        // one more attempt.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                var status = await Client.SendAsync(new VpnCommand { Command = VpnCommandType.Status });
                if (status.Status.LastUpdatedUtc != default) return;
            }
            catch (Exception) when (attempt < 100)
            {
            }

            await Task.Delay(100);
        }
    }

    public async Task StopServiceAsync()
    {
        // Clearing _host makes a second call do nothing, and lets StartServiceAsync later build a
        // fresh host over the same data directory.
        if (_host is not null)
        {
            await _host.StopAsync();
            _host.Dispose();
            _host = null;
        }
    }

    public Task<VpnResponse> SendAsync(VpnCommandType command, string? serverId = null, string? email = null, string? password = null, string? candidateId = null) =>
        Client.SendAsync(new VpnCommand
        {
            Command = command,
            ServerId = serverId,
            Email = email,
            Password = password,
            AppUpdateCandidateId = candidateId
        });

    public Task<VpnResponse> LoginAsync(string email = "alice@example.test", string password = "alice-password-1") =>
        SendAsync(VpnCommandType.Login, email: email, password: password);

    /// <summary>
    /// The Service is stopped before the control plane it talks to, and the root is deleted only
    /// after both have stopped.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await StopServiceAsync();
        await ControlPlane.DisposeAsync();
        Directory.Delete(_root, recursive: true);
    }
}
