/*
 * Builds the host that runs the Service as a Windows service. It binds the settings, registers the
 * components as singletons, and adds VpnServiceWorker as the hosted service. Main builds and runs
 * the host, while CreateBuilder returns the configured builder without building it. Several
 * registrations hand one concrete instance out under more than one interface, so those roles share
 * state.
 */
using NorbeVio.Service.Api;
using NorbeVio.Service.Configuration;
using NorbeVio.Service.Identity;
using NorbeVio.Service.Infrastructure;
using NorbeVio.Service.Pipes;
using NorbeVio.Service.Security;
using NorbeVio.Service.Servers;
using NorbeVio.Service.Updates;
using NorbeVio.Service.Vpn;
using NorbeVio.Stubs.WindowsHost;
using Microsoft.Extensions.Options;

namespace NorbeVio.Service;

public static class Program
{
    public static void Main(string[] args) => CreateBuilder(args).Build().Run();

    /// <summary>The Service host: its settings, the real classes and the host stand-ins, and the worker that runs them.</summary>
    public static HostApplicationBuilder CreateBuilder(string[] args)
    {
        var builder = Host.CreateApplicationBuilder(args);
        // Sets the service name used when the process runs under the Windows service manager;
        // outside it this registration does not change how the host runs.
        builder.Services.AddWindowsService(options => options.ServiceName = "NorbeVioService");
        // Allows two minutes for hosted services to stop before the host gives up on them.
        builder.Services.Configure<HostOptions>(options => options.ShutdownTimeout = TimeSpan.FromMinutes(2));
        // PostConfigure runs after the bind, so every reader of options.Value sees a trimmed or
        // defaulted DataDirectory, including the data protector factory below.
        builder.Services.AddOptions<NorbeVioOptions>()
            .Bind(builder.Configuration.GetSection(NorbeVioOptions.SectionName))
            .PostConfigure(options => options.DataDirectory = NorbeVioPathDefaults.NormalizeDataDirectory(options.DataDirectory));

        var services = builder.Services;
        // A shared clock for expiry and status times; registering the instance lets components
        // take TimeProvider directly.
        services.AddSingleton(TimeProvider.System);
        services.AddSingleton<WindowsNetworkRecoveryGate>();
        services.AddSingleton<ControlPlaneAddressCache>();
        services.AddSingleton<CyrafenApiHttpClient>();
        services.AddSingleton<ICyrafenApiClient, CyrafenApiClient>();
        services.AddSingleton<IApiTokenStore, ApiTokenStore>();
        services.AddSingleton<IWindowsSensitiveFileAcl, WindowsSensitiveFileAcl>();
        // On Windows the platform data protector is used; elsewhere a protector is built over a
        // key file path inside the resolved data directory.
        services.AddSingleton<IWindowsDataProtector>(provider => OperatingSystem.IsWindows()
            ? new WindowsDataProtector()
            : new DataProtectorStandIn(Path.Combine(
                provider.GetRequiredService<IOptions<NorbeVioOptions>>().Value.DataDirectory,
                "data-protector-stand-in.key")));
        services.AddSingleton<IWireGuardKeyPairGenerator, WireGuardKeyPairGenerator>();
        services.AddSingleton<IDeviceIdentity, DeviceIdentity>();
        services.AddSingleton<IClientIdentityStore, ClientIdentityStore>();
        services.AddSingleton<IServerMigrationStore, ServerMigrationStore>();
        services.AddSingleton<ISelectedServerStore, SelectedServerStore>();
        services.AddSingleton<IServerUpdater, ServerUpdater>();

        services.AddSingleton<IApplicationVersionProvider, ApplicationVersionProvider>();
        services.AddSingleton<IAuthenticodeSignatureInspector, AuthenticodeInspectorStandIn>();
        services.AddSingleton<IAppUpdateAuthenticityVerifier, AuthenticodeVerifier>();
        services.AddSingleton<IAppUpdatePackageVerifier, AppUpdatePackageVerifier>();
        services.AddSingleton<IAppSupportPolicyStore, AppSupportPolicyStore>();
        services.AddSingleton<IAppUpdateInstallStateStore, AppUpdateInstallStateStore>();
        services.AddSingleton<IAppUpdateInstallManager, AppUpdateInstallManager>();
        // UpdateClient gets two clients. One handles small requests with a 30-second limit. The
        // other handles installers: it does not follow redirects, decompress or keep cookies, and
        // it has no timeout, so only the cancellation token bounds a download.
        services.AddSingleton<IUpdateClient>(provider => ActivatorUtilities.CreateInstance<UpdateClient>(
            provider,
            new HttpClient { Timeout = TimeSpan.FromSeconds(30) },
            new InstallerDownloadHttpClient(new HttpClient(new SocketsHttpHandler
            {
                AllowAutoRedirect = false,
                AutomaticDecompression = System.Net.DecompressionMethods.None,
                UseCookies = false
            }) { Timeout = Timeout.InfiniteTimeSpan })));

        services.AddSingleton<IWindowsNetworkPolicyOwnershipStore, WindowsNetworkPolicyOwnershipStore>();
        services.AddSingleton<IControlPlaneAddressResolver, ControlPlaneAddressResolver>();
        services.AddSingleton<IWindowsFilteringPlatform, FilteringPlatformStandIn>();
        services.AddSingleton<IWindowsIpRouteManager, IpRouteManagerStandIn>();
        services.AddSingleton<IWindowsNetworkPolicyManager, WindowsNetworkPolicyManager>();
        services.AddSingleton<WireGuardTunnelRuntimeState>();
        // The concrete type is registered once and the interface resolves to that registration, so
        // every consumer shares the same instance.
        services.AddSingleton<WireGuardToolLocator>();
        services.AddSingleton<IWireGuardToolLocator>(provider => provider.GetRequiredService<WireGuardToolLocator>());
        services.AddSingleton<IWireGuardCommandRunner, WireGuardCommandRunner>();
        // One controller instance serves both tunnel control and startup recovery.
        services.AddSingleton<WireGuardTunnelController>();
        services.AddSingleton<IWireGuardController>(provider => provider.GetRequiredService<WireGuardTunnelController>());
        services.AddSingleton<IWindowsWireGuardStartupRecoveryController>(provider => provider.GetRequiredService<WireGuardTunnelController>());

        services.AddSingleton(VpnOperationTimeoutPolicy.Default);
        services.AddSingleton<VpnMutationOperationCoordinator>();
        // The coordinator also answers IPC commands and network-change transitions as one object,
        // so its account and tunnel state are shared across these roles.
        services.AddSingleton<VpnCoordinator>();
        services.AddSingleton<IVpnCommandExecutor>(provider => provider.GetRequiredService<VpnCoordinator>());
        services.AddSingleton<IWindowsNetworkChangeTransition>(provider => provider.GetRequiredService<VpnCoordinator>());
        services.AddSingleton(VpnIpcTimeoutPolicy.Default);
        services.AddSingleton<NamedPipeSessionProcessor>();
        services.AddSingleton<IAppUpdateHandoffClientVerifier, HandoffClientVerifierStandIn>();
        // Registers the worker that the host starts and stops.
        services.AddHostedService<VpnServiceWorker>();
        return builder;
    }
}
