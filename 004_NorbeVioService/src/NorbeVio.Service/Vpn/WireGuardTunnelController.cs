/*
 * Drives the WireGuard tunnel and the network policy together. ConnectAsync first prepares and
 * installs the safety policy, then writes the config and installs the tunnel service. It then
 * completes and verifies the policy, and only then remembers the plan in _activePlan. If
 * connecting fails, the tunnel and the policy are removed. Cancellation and process timeouts are
 * rethrown; other failures return false. The recovery methods reuse _activePlan, which Disconnect
 * clears. At startup, RecoverSurvivingTunnelAsync keeps uninstalling a leftover tunnel until
 * polling shows it stably stopped, and only then removes the stale policy. The tunnel name and
 * config contents always come from the shared WireGuardTunnelRuntimeState.
 */
using System.Text;
using NorbeVio.Service.Configuration;
using NorbeVio.Service.Security;
using NorbeVio.Shared.Models;
using Microsoft.Extensions.Options;

namespace NorbeVio.Service.Vpn;

/// <summary>
/// Brings the WireGuard tunnel up and down inside the fail-closed network policy: the policy blocks
/// everything but the endpoint first, the tunnel service is installed from a config under the data
/// directory, then the policy admits the tunnel and its routes and is verified.
/// </summary>
public sealed class WireGuardTunnelController : IWireGuardController, IWindowsWireGuardRecoveryController,
    IWindowsWireGuardStartupRecoveryController, IWireGuardStatusProvider
{
    private readonly WireGuardTunnelRuntimeState _runtimeState;
    private readonly IWindowsNetworkPolicyManager _policyManager;
    private readonly IWireGuardCommandRunner _runner;
    private readonly WireGuardToolLocator _locator;
    private readonly IWireGuardStatusProvider _statusProvider;
    private readonly IWindowsSensitiveFileAcl _fileAcl;
    private readonly WindowsWireGuardStartupRecoveryPolicy _startupRecoveryPolicy;
    private readonly ILogger<WireGuardTunnelController> _logger;
    /// <summary>
    /// The "tunnels" folder under the normalized data directory; each tunnel's config file is kept
    /// here.
    /// </summary>
    private readonly string _tunnelDirectory;
    /// <summary>
    /// Set only after a verified connect or a reconnect, or by entering recovery; cleared by
    /// DisconnectAsync. ReconnectFromRecoveryAsync cannot run without it.
    /// </summary>
    private WindowsNetworkPolicyPlan? _activePlan;

    public WireGuardTunnelController(
        WireGuardTunnelRuntimeState runtimeState,
        IWindowsNetworkPolicyManager policyManager,
        IWireGuardCommandRunner runner,
        WireGuardToolLocator locator,
        IWindowsSensitiveFileAcl fileAcl,
        IOptions<NorbeVioOptions> options,
        ILogger<WireGuardTunnelController> logger,
        WindowsWireGuardStartupRecoveryPolicy? startupRecoveryPolicy = null)
    {
        _runtimeState = runtimeState;
        _policyManager = policyManager;
        _runner = runner;
        _locator = locator;
        // Built here rather than injected, sharing the same runner, locator and runtime state as
        // this controller.
        _statusProvider = new WireGuardStatusProvider(runner, locator, runtimeState);
        _fileAcl = fileAcl;
        _logger = logger;
        _startupRecoveryPolicy = startupRecoveryPolicy ?? WindowsWireGuardStartupRecoveryPolicy.Default;
        // The policy is checked once here, before any startup recovery relies on its limits.
        _startupRecoveryPolicy.Validate();
        _tunnelDirectory = Path.Combine(NorbeVioPathDefaults.NormalizeDataDirectory(options.Value.DataDirectory), "tunnels");
    }

    public WindowsNetworkSecurityState NetworkSecurityState => _policyManager.SecurityState;

    /// <summary>
    /// Read fresh from the runtime state on each use, so ConfigPath and the uninstall command
    /// follow the current name. With the default name, the config is tunnels/NorbeVio.conf.
    /// </summary>
    private string TunnelName => _runtimeState.Snapshot.TunnelName;

    private string ConfigPath => Path.Combine(_tunnelDirectory, TunnelName + ".conf");

    public Task<VpnConnectionState> GetConnectionStateAsync(CancellationToken cancellationToken = default) =>
        _statusProvider.GetConnectionStateAsync(cancellationToken);

    public async Task<bool> ConnectAsync(CancellationToken cancellationToken = default)
    {
        // The snapshot is read once, so the config, the tunnel service and the policy all use the
        // same identity and server even if the runtime state changes during the connect.
        var snapshot = _runtimeState.Snapshot;
        var wireGuardPath = _locator.GetWireGuardExecutablePath();
        // This call sits outside the try, so a failure here propagates without a teardown.
        var plan = await _policyManager.PrepareAsync(snapshot, wireGuardPath, cancellationToken).ConfigureAwait(false);
        try
        {
            plan = await _policyManager.InstallSafetyAsync(plan, cancellationToken).ConfigureAwait(false);
            await InstallTunnelAsync(snapshot, wireGuardPath, cancellationToken).ConfigureAwait(false);
            plan = await _policyManager.CompleteTunnelAsync(plan, snapshot.TunnelName, cancellationToken).ConfigureAwait(false);
            await _policyManager.VerifyAsync(plan, cancellationToken).ConfigureAwait(false);
            // The plan is kept only once verification has passed.
            _activePlan = plan;
            _logger.LogInformation("Tunnel {TunnelName} is up and verified.", snapshot.TunnelName);
            return true;
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Tunnel {TunnelName} could not be brought up. Tearing it down.", snapshot.TunnelName);
            // Teardown runs with CancellationToken.None, so it still runs when the caught
            // exception is itself a cancellation.
            await TryTeardownAsync().ConfigureAwait(false);
            // Cancellation and process timeouts are rethrown so the caller can classify them.
            // Every other failure, including a missing identity or server, becomes false after the
            // teardown.
            if (exception is OperationCanceledException or ExternalProcessTimeoutException)
            {
                throw;
            }

            return false;
        }
    }

    public async Task<bool> DisconnectAsync(CancellationToken cancellationToken = default)
    {
        // The uninstall result is returned, but the policy is removed either way. If RemoveAsync
        // throws, _activePlan keeps its old value.
        var uninstalled = await UninstallTunnelAsync(cancellationToken).ConfigureAwait(false);
        await _policyManager.RemoveAsync(cancellationToken).ConfigureAwait(false);
        _activePlan = null;
        return uninstalled;
    }

    public async Task<bool> EnterRecoveryControlOnlyAsync(CancellationToken cancellationToken = default)
    {
        // The recovery plan is stored so that a later ReconnectFromRecoveryAsync has a plan to
        // start from.
        _activePlan = await _policyManager.EnterRecoveryControlOnlyAsync(cancellationToken).ConfigureAwait(false);
        return true;
    }

    public async Task<bool> ReconnectFromRecoveryAsync(CancellationToken cancellationToken = default)
    {
        // Throws after a disconnect, or when no connect or recovery has stored a plan.
        var plan = _activePlan ?? throw new InvalidOperationException("No network policy is active to reconnect from.");
        var snapshot = _runtimeState.Snapshot;
        plan = await _policyManager.PrepareReconnectAsync(plan, cancellationToken).ConfigureAwait(false);
        await UninstallTunnelAsync(cancellationToken).ConfigureAwait(false);
        // Uses the executable path recorded in the plan rather than asking the locator again. The
        // uninstall result on the line above is ignored.
        await InstallTunnelAsync(snapshot, plan.WireGuardExecutablePath, cancellationToken).ConfigureAwait(false);
        plan = await _policyManager.CompleteTunnelAsync(plan, snapshot.TunnelName, cancellationToken).ConfigureAwait(false);
        await _policyManager.VerifyAsync(plan, cancellationToken).ConfigureAwait(false);
        _activePlan = plan;
        return true;
    }

    public Task<bool> ExitRecoveryToDisconnectedAsync(CancellationToken cancellationToken = default) =>
        DisconnectAsync(cancellationToken);

    /// <summary>
    /// At Service start, tears down a tunnel that outlived the previous Service run, as
    /// <see cref="WindowsWireGuardStartupRecoveryPolicy"/> bounds it, then removes any network policy it left.
    /// </summary>
    public async Task<bool> RecoverSurvivingTunnelAsync(CancellationToken cancellationToken = default)
    {
        var policy = _startupRecoveryPolicy;
        using var total = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // One deadline bounds every attempt, poll and delay. Reaching it throws an
        // OperationCanceledException out of this method instead of returning false.
        total.CancelAfter(policy.TotalTimeout);
        var stopped = false;
        for (var attempt = 1; attempt <= policy.MaximumTeardownAttempts && !stopped; attempt++)
        {
            // A tunnel that already reads as Disconnected is confirmed by polling before anything
            // is uninstalled, and the loop ends if the reading is stable.
            if (await GetConnectionStateAsync(total.Token).ConfigureAwait(false) == VpnConnectionState.Disconnected)
            {
                stopped = await IsStablyDisconnectedAsync(policy, total.Token).ConfigureAwait(false);
                if (stopped) break;
            }

            _logger.LogWarning("A tunnel survived the previous Service run. Teardown attempt {Attempt}.", attempt);
            // Reached when the tunnel was not disconnected, or did not stay disconnected. A failed
            // uninstall is only logged, and the stability check decides the outcome.
            await UninstallTunnelAsync(total.Token).ConfigureAwait(false);
            stopped = await IsStablyDisconnectedAsync(policy, total.Token).ConfigureAwait(false);
            if (!stopped)
            {
                await Task.Delay(policy.RetryInterval, total.Token).ConfigureAwait(false);
            }
        }

        if (!stopped)
        {
            _logger.LogError("The surviving tunnel did not stop. Network policy stays fail-closed.");
            return false;
        }

        // Stale policy is removed only after the tunnel has stably stopped; when it has not, the
        // policy is left in place.
        await _policyManager.RecoverStaleAsync(total.Token).ConfigureAwait(false);
        return true;
    }

    private async Task<bool> IsStablyDisconnectedAsync(WindowsWireGuardStartupRecoveryPolicy policy, CancellationToken cancellationToken)
    {
        var consecutive = 0;
        for (var poll = 0; poll < policy.StatePollAttemptsPerTeardown; poll++)
        {
            // Any reading other than Disconnected resets the count. For example, with 2 required
            // and 4 polls, the readings Disconnected, Connected, Disconnected, Disconnected count
            // 1, 0, 1, 2 and succeed on the fourth poll.
            consecutive = await GetConnectionStateAsync(cancellationToken).ConfigureAwait(false) == VpnConnectionState.Disconnected
                ? consecutive + 1
                : 0;
            if (consecutive >= policy.RequiredConsecutiveDisconnectedStates)
            {
                return true;
            }

            // The delay also follows the final poll, before false is returned.
            await Task.Delay(policy.StatePollInterval, cancellationToken).ConfigureAwait(false);
        }

        return false;
    }

    private async Task InstallTunnelAsync(WireGuardTunnelContextSnapshot snapshot, string wireGuardPath, CancellationToken cancellationToken)
    {
        // The config must exist before the install command, which reads it from ConfigPath.
        await WriteConfigAsync(snapshot, cancellationToken).ConfigureAwait(false);
        var result = await _runner.RunAsync(wireGuardPath, ["/installtunnelservice", ConfigPath], cancellationToken).ConfigureAwait(false);
        if (!result.Succeeded)
        {
            // A non-zero exit code becomes an IOException carrying the tool's trimmed standard
            // error.
            throw new IOException($"The WireGuard tunnel service could not be installed: {result.StandardError.Trim()}");
        }
    }

    private async Task<bool> UninstallTunnelAsync(CancellationToken cancellationToken)
    {
        var result = await _runner
            .RunAsync(_locator.GetWireGuardExecutablePath(), ["/uninstalltunnelservice", TunnelName], cancellationToken)
            .ConfigureAwait(false);
        // The config is deleted whether or not the uninstall succeeded. File.Delete does not throw
        // when the file is already gone.
        using (FixedProductionStorage.BindRuntimeDirectory(_tunnelDirectory, createIfMissing: true))
        {
            File.Delete(ConfigPath);
        }

        if (!result.Succeeded)
        {
            _logger.LogWarning("Uninstalling tunnel {TunnelName} reported: {Error}", TunnelName, result.StandardError.Trim());
        }

        // False only reports a non-zero exit code from the uninstall command.
        return result.Succeeded;
    }

    private async Task TryTeardownAsync()
    {
        try
        {
            // Errors are logged and swallowed, so ConnectAsync still goes on to rethrow or return
            // false for the original failure.
            await DisconnectAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "The failed tunnel could not be torn down. Network policy stays fail-closed.");
        }
    }

    /// <summary>Writes the tunnel's wg-quick style config: the device's key and address, and the server as the peer.</summary>
    private async Task WriteConfigAsync(WireGuardTunnelContextSnapshot snapshot, CancellationToken cancellationToken)
    {
        // Both checks run before any file is touched. Inside ConnectAsync the safety policy is
        // already installed by then, so a missing identity or server leads to a teardown.
        var identity = snapshot.Identity ?? throw new InvalidOperationException("A provisioned device identity is required to connect.");
        var server = snapshot.SelectedServer ?? throw new InvalidOperationException("A server must be selected to connect.");
        // Lines end in a bare line feed, and the DNS line is left out when the server's DNS is
        // blank.
        var config = new StringBuilder()
            .Append("[Interface]\n")
            .Append("PrivateKey = ").Append(identity.WireGuardPrivateKey).Append('\n')
            .Append("Address = ").Append(identity.AssignedAddress).Append('\n')
            .Append(string.IsNullOrWhiteSpace(server.Dns) ? string.Empty : "DNS = " + server.Dns + "\n")
            .Append("\n[Peer]\n")
            .Append("PublicKey = ").Append(server.PublicKey).Append('\n')
            .Append("AllowedIPs = ").Append(server.AllowedIps).Append('\n')
            .Append("Endpoint = ").Append(server.Endpoint).Append('\n')
            .ToString();
        using (FixedProductionStorage.BindRuntimeDirectory(_tunnelDirectory, createIfMissing: true))
        {
            // The old file is removed first because FileMode.CreateNew fails if the file exists.
            File.Delete(ConfigPath);
            await using (var stream = new FileStream(ConfigPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                // The ACL is narrowed while the file is still empty; the private key is written
                // only afterwards.
                await _fileAcl.RestrictAsync(ConfigPath, "NorbeVio tunnel configuration", cancellationToken).ConfigureAwait(false);
                await stream.WriteAsync(Encoding.UTF8.GetBytes(config), cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
