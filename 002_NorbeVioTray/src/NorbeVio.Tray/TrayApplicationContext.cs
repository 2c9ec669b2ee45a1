/*
 * Runs the Windows Forms application context for the VPN tray: it owns the main window and taskbar
 * overlay, polls the service for status on a UI timer, and turns window events into VpnCommand
 * requests sent through _client. Most replies pass through ApplyResponse into ApplyStatus, which
 * refreshes the cached state, the overlay and the window text chosen by GetCurrentDisplayMessage.
 * Connect, disconnect, login and logout take a tracked mutation path with a 15-second observation
 * window. App updates move through check, download, service authorization and an installer
 * handoff. Events signaled from outside the process are latched by thread-pool waits and acted on
 * by a second UI timer, and ExitThreadCore tears everything down.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using NorbeVio.Shared.Ipc;
using NorbeVio.Shared.Models;

namespace NorbeVio.Tray;

internal sealed class TrayApplicationContext : ApplicationContext
{
    /// <summary>
    /// How long update-related feedback stays in the window's message area. Each handler that sets
    /// feedback stamps _updateFeedbackExpiresAtUtc to now plus this, and GetCurrentDisplayMessage
    /// clears the feedback flags once that moment passes.
    /// </summary>
    private static readonly TimeSpan UpdateFeedbackDuration = TimeSpan.FromSeconds(10);

    private readonly IVpnPipeClient _client;
    private readonly TrayQuitWorkflow _quitWorkflow;
    private readonly TrayLogger _logger;
    private readonly TraySettingsStore _settingsStore;
    private readonly WindowsStartupRegistration _startupRegistration;
    private readonly IAppUpdateInstallerLauncher _appUpdateInstallerLauncher;
    /// <summary>
    /// Non-null only when the process was started with postUpdateLaunch. It receives every
    /// installation record seen in replies, and after each status poll and each applied reply it is
    /// asked whether verification has timed out.
    /// </summary>
    private readonly TrayPostUpdateVerificationWindow? _postUpdateVerificationWindow;
    /// <summary>
    /// Each of these three events is waited on by a thread-pool registration whose callback only
    /// sets the matching _pending*Signal flag. _signalTimer consumes the flags on the UI thread, so
    /// no form or logger work happens on the pool thread.
    /// </summary>
    private readonly EventWaitHandle _showWindowEvent;
    private readonly EventWaitHandle _updateShutdownEvent;
    private readonly EventWaitHandle _uninstallShutdownEvent;
    private readonly RegisteredWaitHandle _showWindowWaitHandle;
    private readonly RegisteredWaitHandle _updateShutdownWaitHandle;
    private readonly RegisteredWaitHandle _uninstallShutdownWaitHandle;
    private readonly Image _brandLogo;
    private readonly Image _horizontalLogo;
    private readonly Image _connectArtwork;
    private readonly Icon _windowIcon;
    private readonly System.Windows.Forms.Timer _statusTimer;
    private readonly System.Windows.Forms.Timer _signalTimer;

    /// <summary>
    /// Recreated by EnsureMainWindow whenever a new MainForm is built, because its constructor
    /// takes that form instance.
    /// </summary>
    private WindowsTaskbarOverlay? _taskbarOverlay;
    private MainForm? _mainForm;
    private TraySettings _settings;
    private string _activeLanguage;
    private string? _selectedServerId;
    private ServerEndpoint? _selectedServer;
    /// <summary>
    /// Server list and selection last reported by the service. ApplyServerSelection replaces them
    /// from each reply, and ApplyStatus re-resolves _selectedServer against this list.
    /// </summary>
    private IReadOnlyList<ServerEndpoint> _knownServers = Array.Empty<ServerEndpoint>();
    /// <summary>
    /// Cached snapshot that the handlers use to choose commands and that is pushed to the window.
    /// ApplyServiceUnavailable rewrites it to an Error copy when the service cannot be reached.
    /// </summary>
    private VpnStatusSnapshot _lastStatus = VpnStatusSnapshot.CreateDefault();
    private readonly TrayUpdatePresentationPolicy _updatePresentationPolicy = new();
    private AppUpdateInfo _lastAppUpdate = AppUpdateInfo.Unknown();
    /// <summary>
    /// The update card flags come from TrayUpdatePresentationPolicy decisions. The exception is
    /// ObserveAppUpdate, which forces both false when a declined decision concerns an UpToDate
    /// result.
    /// </summary>
    private bool _showUpdateCard;
    private bool _isUpdateDeferred;
    /// <summary>
    /// Read by GetCurrentDisplayMessage. _keepUpdateFeedbackVisible shows either the update message
    /// or the error for _updateFeedbackErrorCode, _showUpdateDeferredFeedback shows the deferred
    /// text, and _installationFeedbackState outranks both. All of them are reset together once
    /// _updateFeedbackExpiresAtUtc has passed.
    /// </summary>
    private bool _keepUpdateFeedbackVisible;
    private bool _showUpdateDeferredFeedback;
    private string? _updateFeedbackErrorCode;
    private AppUpdateInstallationState? _installationFeedbackState;
    private DateTimeOffset? _updateFeedbackExpiresAtUtc;
    /// <summary>
    /// Set only after a successful installer launch and cleared by DisposeActiveInstallerProcess.
    /// _activeInstallAuthorizationId also serves as a once-only guard for the exit handler.
    /// </summary>
    private IAppUpdateInstallerProcess? _activeInstallerProcess;
    private string? _activeInstallAuthorizationId;
    /// <summary>
    /// Authorization id of the last Succeeded or Failed installation outcome shown, so repeated
    /// replies carrying the same outcome do not restart the feedback timer.
    /// </summary>
    private string? _lastObservedInstallationOutcomeId;
    private string? _lastLoggedWarningCode;
    /// <summary>
    /// 0/1 flags written with Interlocked.Exchange by the wait callbacks and read-and-reset the
    /// same way by _signalTimer. A signal raised several times between two ticks is therefore
    /// handled once.
    /// </summary>
    private int _pendingShowWindowSignal;
    private int _pendingUpdateShutdownSignal;
    private int _pendingUninstallShutdownSignal;
    /// <summary>
    /// _isBusy serializes user commands, since ExecuteCommandAsync returns null while it is set.
    /// _isStatusRefreshInFlight is separate, so status polling keeps running while a command is
    /// awaited.
    /// </summary>
    private bool _isBusy;
    private bool _isStatusRefreshInFlight;
    private bool _hasCompletedInitialRefresh;
    /// <summary>
    /// Set first in ExitThreadCore. The window-closed handler, the installer exit callback and late
    /// mutation replies check it so they do nothing during teardown.
    /// </summary>
    private bool _isExiting;
    /// <summary>
    /// Set when a send or a status refresh throws, and cleared by the next ApplyResponse. While it
    /// is true the window shows only the service-unavailable message.
    /// </summary>
    private bool _serviceUnavailable;
    /// <summary>
    /// The last command and reply shown to the user. GetCurrentDisplayMessage prefers them over the
    /// plain status text unless the command was an update check or download.
    /// </summary>
    private VpnCommandType? _lastPresentationCommand;
    private VpnResponse? _lastPresentationResponse;
    /// <summary>
    /// Tracks lifecycle mutations by generation, so only the current request's reply or matching
    /// status operation is accepted. _pendingMutationCommand remembers which command is
    /// outcome-pending, for the overlay and for synthesized replies.
    /// </summary>
    private readonly TrayMutationRequestTracker _mutationRequests = new();
    private VpnCommandType? _pendingMutationCommand;
    /// <summary>
    /// Longest time a lifecycle mutation holds the UI busy; after that the reply is still awaited
    /// in the background.
    /// </summary>
    private static readonly TimeSpan MutationObservationWindow = TimeSpan.FromSeconds(15);

    public TrayApplicationContext(
        IVpnPipeClient client,
        EventWaitHandle showWindowEvent,
        EventWaitHandle updateShutdownEvent,
        EventWaitHandle uninstallShutdownEvent,
        TrayLogger logger,
        TraySettingsStore settingsStore,
        WindowsStartupRegistration startupRegistration,
        IAppUpdateInstallerLauncher appUpdateInstallerLauncher,
        bool postUpdateLaunch)
    {
        _client = client;
        _quitWorkflow = new TrayQuitWorkflow(client);
        _showWindowEvent = showWindowEvent;
        _updateShutdownEvent = updateShutdownEvent;
        _uninstallShutdownEvent = uninstallShutdownEvent;
        _logger = logger;
        _settingsStore = settingsStore;
        _startupRegistration = startupRegistration;
        _appUpdateInstallerLauncher = appUpdateInstallerLauncher;
        // The verification window is timestamped here, so its timeout counts from tray start.
        _postUpdateVerificationWindow = postUpdateLaunch
            ? new TrayPostUpdateVerificationWindow(DateTimeOffset.UtcNow)
            : null;
        // Settings are loaded and reconciled with the state reported by _startupRegistration
        // before the language, images and window are set up.
        _settings = _settingsStore.Load();
        ReconcileStartupRegistrationState();
        // The language is resolved from settings and applied process-wide before any form exists.
        // EnsureMainWindow passes the same value to MainForm.
        _activeLanguage = TrayLanguage.ResolveForCurrentProcess(_settings.Language);
        TrayLanguage.Apply(_activeLanguage);
        _brandLogo = BrandingAssets.LoadLogoImage();
        _horizontalLogo = BrandingAssets.LoadHorizontalLogoImage();
        _connectArtwork = BrandingAssets.LoadConnectArtworkImage();
        // The window icon is built from the brand logo and freed with
        // TrayIconFactory.DestroyOwnedIcon on exit rather than with Dispose.
        _windowIcon = TrayIconFactory.CreateAppIcon(_brandLogo);
        EnsureMainWindow();

        // The first status poll comes after 750 ms; once the first tick has finished its refresh,
        // the interval becomes 1000 ms.
        _statusTimer = new System.Windows.Forms.Timer
        {
            Interval = 750
        };
        // The timer keeps ticking while this async handler awaits, and RefreshStatusAsync's
        // in-flight flag skips overlapping polls. The one-time "tray-startup" update check runs
        // after the first refresh attempt whether or not that attempt succeeded, because
        // RefreshStatusAsync catches its own failures.
        _statusTimer.Tick += async (_, _) =>
        {
            await RefreshStatusAsync();
            if (!_hasCompletedInitialRefresh)
            {
                _hasCompletedInitialRefresh = true;
                _statusTimer.Interval = 1000;
                await CheckForAppUpdateInBackgroundAsync("tray-startup");
            }
        };
        _statusTimer.Start();

        // Each registration is persistent (executeOnlyOnce false) and has no timeout. The static
        // callback gets the context through the state argument and only latches a flag, leaving
        // all the work to _signalTimer on the UI thread.
        _showWindowWaitHandle = ThreadPool.RegisterWaitForSingleObject(_showWindowEvent, static (state, _) =>
        {
            var context = (TrayApplicationContext)state!;
            Interlocked.Exchange(ref context._pendingShowWindowSignal, 1);
        }, this, Timeout.Infinite, executeOnlyOnce: false);
        _updateShutdownWaitHandle = ThreadPool.RegisterWaitForSingleObject(_updateShutdownEvent, static (state, _) =>
        {
            var context = (TrayApplicationContext)state!;
            Interlocked.Exchange(ref context._pendingUpdateShutdownSignal, 1);
        }, this, Timeout.Infinite, executeOnlyOnce: false);
        _uninstallShutdownWaitHandle = ThreadPool.RegisterWaitForSingleObject(_uninstallShutdownEvent, static (state, _) =>
        {
            var context = (TrayApplicationContext)state!;
            Interlocked.Exchange(ref context._pendingUninstallShutdownSignal, 1);
        }, this, Timeout.Infinite, executeOnlyOnce: false);
        // Checks the latched flags four times a second.
        _signalTimer = new System.Windows.Forms.Timer
        {
            Interval = 250
        };
        // Signals are handled in order: uninstall, then update shutdown, then show-window. Both
        // shutdown branches return after ExitThread, so a show request latched in the same tick is
        // dropped.
        _signalTimer.Tick += (_, _) =>
        {
            if (Interlocked.Exchange(ref _pendingUninstallShutdownSignal, 0) == 1)
            {
                _logger.Info("Received installer-coordinated uninstall shutdown signal.");
                // Before exiting for uninstall, startup registration is disabled and its outcome
                // logged; the exit proceeds whatever the result.
                var startupCleanup = _startupRegistration.Disable();
                _logger.Info(
                    "Uninstall startup cleanup completed. " +
                    $"Success={startupCleanup.Succeeded}; State={startupCleanup.State.Kind}; " +
                    $"Failure={startupCleanup.Failure}.");
                ExitThread();
                return;
            }

            if (Interlocked.Exchange(ref _pendingUpdateShutdownSignal, 0) == 1)
            {
                _logger.Info("Received installer-coordinated update shutdown signal. Exiting the Tray cleanly.");
                ExitThread();
                return;
            }

            if (Interlocked.Exchange(ref _pendingShowWindowSignal, 0) == 1)
            {
                _logger.Info("Received second-instance show-window signal.");
                ShowMainWindow();
            }
        };
        _signalTimer.Start();

        // Seeds the window with an empty server list and the default status before the first poll.
        ApplyServerSelection(Array.Empty<ServerEndpoint>(), null);
        ApplyStatus(_lastStatus);
        ShowMainWindow();
        _logger.Info("Windows application context initialized.");
    }

    protected override void ExitThreadCore()
    {
        // Set before anything is torn down, so handlers that fire during disposal return early.
        _isExiting = true;
        // The mutation tracker is cancelled, then both timers stop so no tick runs against
        // disposed objects.
        _mutationRequests.Cancel();
        _statusTimer.Stop();
        _signalTimer.Stop();
        // Unregister(null) stops further wait callbacks without waiting for one already running.
        // Such a callback only writes a flag that nothing reads once _signalTimer has stopped.
        _showWindowWaitHandle.Unregister(null);
        _updateShutdownWaitHandle.Unregister(null);
        _uninstallShutdownWaitHandle.Unregister(null);
        // The overlay was created for the main form, so it is disposed before the form.
        _taskbarOverlay?.Dispose();
        _taskbarOverlay = null;
        if (_mainForm is not null)
        {
            // Handlers are detached before Dispose so tearing down the form does not run
            // OnMainFormClosed or raise requests into this context.
            _mainForm.FormClosed -= OnMainFormClosed;
            _mainForm.ToggleRequested -= OnMainFormToggleRequested;
            _mainForm.LoginRequested -= OnMainFormLoginRequested;
            _mainForm.LogoutRequested -= OnMainFormLogoutRequested;
            _mainForm.ServerSelected -= OnMainFormServerSelected;
            _mainForm.SettingsRequested -= OnMainFormSettingsRequested;
            _mainForm.UpdateServersRequested -= OnMainFormUpdateServersRequested;
            _mainForm.CheckForUpdatesRequested -= OnMainFormCheckForUpdatesRequested;
            _mainForm.DownloadUpdateRequested -= OnMainFormDownloadUpdateRequested;
            _mainForm.InstallUpdateRequested -= OnMainFormInstallUpdateRequested;
            _mainForm.LaterUpdateRequested -= OnMainFormLaterUpdateRequested;
            _mainForm.ViewUpdateRequested -= OnMainFormViewUpdateRequested;
            _mainForm.LanguageRequested -= OnMainFormLanguageRequested;
            _mainForm.QuitRequested -= OnMainFormQuitRequested;
            _mainForm.Dispose();
        }

        TrayIconFactory.DestroyOwnedIcon(_windowIcon);
        _connectArtwork.Dispose();
        _horizontalLogo.Dispose();
        _brandLogo.Dispose();

        _signalTimer.Dispose();
        _statusTimer.Dispose();
        // Detaches the Exited handler from any installer process still held and disposes it.
        DisposeActiveInstallerProcess();
        _logger.Info("Windows application context exited.");
        base.ExitThreadCore();
    }

    /// <summary>
    /// Pushes the cached status, servers and update state into the window on every call, because
    /// EnsureMainWindow may have just built a fresh form. It then shows the window, restores it
    /// from minimized and activates it.
    /// </summary>
    private void ShowMainWindow()
    {
        EnsureMainWindow();
        _mainForm!.ApplyStatus(_lastStatus, _knownServers, _selectedServerId, _selectedServer, _isBusy, GetCurrentDisplayMessage());
        _mainForm.ApplyUpdate(
            _lastAppUpdate,
            _showUpdateCard,
            _isUpdateDeferred,
            _isBusy);
        if (!_mainForm.Visible)
        {
            _mainForm.Show();
        }

        if (_mainForm.WindowState == FormWindowState.Minimized)
        {
            _mainForm.WindowState = FormWindowState.Normal;
        }

        _mainForm.Activate();
    }

    /// <summary>
    /// Builds a new MainForm only when none exists or the old one is disposed, and wires every
    /// request event to the handlers here. With a live form the call returns at once.
    /// </summary>
    private void EnsureMainWindow()
    {
        if (_mainForm is not null && !_mainForm.IsDisposed)
        {
            return;
        }

        // The shell state is computed before the form is built and applied to the new overlay, so
        // the taskbar shows a pending mutation or the current status from the start.
        var initialShellState = GetCurrentShellState();
        _mainForm = new MainForm(_horizontalLogo, _connectArtwork, _windowIcon, _activeLanguage);
        _mainForm.FormClosed += OnMainFormClosed;

        _mainForm.ToggleRequested += OnMainFormToggleRequested;
        _mainForm.LoginRequested += OnMainFormLoginRequested;
        _mainForm.LogoutRequested += OnMainFormLogoutRequested;
        _mainForm.ServerSelected += OnMainFormServerSelected;
        _mainForm.SettingsRequested += OnMainFormSettingsRequested;
        _mainForm.UpdateServersRequested += OnMainFormUpdateServersRequested;
        _mainForm.CheckForUpdatesRequested += OnMainFormCheckForUpdatesRequested;
        _mainForm.DownloadUpdateRequested += OnMainFormDownloadUpdateRequested;
        _mainForm.InstallUpdateRequested += OnMainFormInstallUpdateRequested;
        _mainForm.LaterUpdateRequested += OnMainFormLaterUpdateRequested;
        _mainForm.ViewUpdateRequested += OnMainFormViewUpdateRequested;
        _mainForm.LanguageRequested += OnMainFormLanguageRequested;
        _mainForm.QuitRequested += OnMainFormQuitRequested;

        _taskbarOverlay?.Dispose();
        _taskbarOverlay = new WindowsTaskbarOverlay(_mainForm, _logger);
        _taskbarOverlay.SetState(initialShellState);
    }

    /// <summary>
    /// Any close that happens while the context is not already exiting ends the whole application
    /// context.
    /// </summary>
    private void OnMainFormClosed(object? sender, FormClosedEventArgs e)
    {
        if (_isExiting)
        {
            return;
        }

        _logger.Info("Main window closed without a minimize cancellation. Exiting the application context.");
        ExitThread();
    }

    /// <summary>
    /// The command is chosen from the cached state: Connected sends Disconnect, Disconnected or
    /// Error sends Connect, and any other state does nothing.
    /// </summary>
    private async void OnMainFormToggleRequested(object? sender, EventArgs e)
    {
        if (IsMutationBlocked)
        {
            return;
        }

        if (_lastStatus.State == VpnConnectionState.Connected)
        {
            await ExecuteAsync(VpnCommandType.Disconnect);
            return;
        }

        if (_lastStatus.State is VpnConnectionState.Disconnected or VpnConnectionState.Error)
        {
            await ExecuteAsync(VpnCommandType.Connect);
        }
    }

    private async void OnMainFormLoginRequested(object? sender, LoginRequestedEventArgs e)
    {
        if (IsMutationBlocked)
        {
            return;
        }

        // The credentials go straight into a Login command; the mutation check is repeated inside
        // ExecuteLoginAsync.
        await ExecuteLoginAsync(e.Email, e.Password);
    }

    private async void OnMainFormLogoutRequested(object? sender, EventArgs e)
    {
        if (IsMutationBlocked)
        {
            return;
        }

        await ExecuteAsync(VpnCommandType.Logout);
    }

    /// <summary>
    /// Server selection and server-list updates skip the mutation check here, but
    /// ExecuteCommandAsync still drops them while _isBusy is set.
    /// </summary>
    private async void OnMainFormServerSelected(object? sender, string serverId)
    {
        await ExecuteAsync(VpnCommandType.SelectServer, serverId);
    }

    private void OnMainFormSettingsRequested(object? sender, EventArgs e)
    {
        ShowSettingsWindow();
    }

    private async void OnMainFormUpdateServersRequested(object? sender, EventArgs e)
    {
        await ExecuteAsync(VpnCommandType.UpdateServers);
    }

    private async void OnMainFormCheckForUpdatesRequested(object? sender, EventArgs e)
    {
        if (_isBusy)
        {
            return;
        }

        // The window shows Checking at once, before the service replies. ExecuteCommandAsync
        // leaves update feedback untouched for CheckForAppUpdate, so this 10-second feedback
        // carries through to ApplyResponse.
        _lastAppUpdate = AppUpdateInfo.Checking(_lastAppUpdate.CurrentVersion);
        ApplyUpdatePresentationDecision(_updatePresentationPolicy.Observe(
            _lastAppUpdate,
            TrayUpdateObservationSource.Manual));
        _keepUpdateFeedbackVisible = true;
        _showUpdateDeferredFeedback = false;
        _updateFeedbackErrorCode = null;
        _updateFeedbackExpiresAtUtc = DateTimeOffset.UtcNow + UpdateFeedbackDuration;
        await ExecuteAsync(VpnCommandType.CheckForAppUpdate);
    }

    private async void OnMainFormDownloadUpdateRequested(object? sender, EventArgs e)
    {
        if (_isBusy)
        {
            return;
        }

        try
        {
            // CreateDownloadCommand throws InvalidOperationException when the current update has
            // no candidate id, as the log text says. The catch turns that into the
            // candidate-required error, shown for 10 seconds.
            var command = TrayUpdateWorkflow.CreateDownloadCommand(_lastAppUpdate, Environment.UserName);
            _keepUpdateFeedbackVisible = true;
            _showUpdateDeferredFeedback = false;
            _updateFeedbackErrorCode = null;
            _updateFeedbackExpiresAtUtc = DateTimeOffset.UtcNow + UpdateFeedbackDuration;
            await ExecuteCommandAsync(command);
        }
        catch (InvalidOperationException ex)
        {
            _logger.Error("The current update presentation did not contain a Service-issued candidate id.", ex);
            _updateFeedbackErrorCode = VpnErrorCodes.AppUpdateCandidateRequired;
            _keepUpdateFeedbackVisible = true;
            _updateFeedbackExpiresAtUtc = DateTimeOffset.UtcNow + UpdateFeedbackDuration;
            ApplyStatus(_lastStatus);
        }
    }

    private async void OnMainFormInstallUpdateRequested(object? sender, EventArgs e)
    {
        await InstallAppUpdateAsync();
    }

    /// <summary>
    /// Asks the service to authorize installing the current candidate, checks the authorization,
    /// then launches the installer helper through _appUpdateInstallerLauncher. Each failure path
    /// releases the authorization or reports the failure and shows a message. On success _isBusy
    /// stays true, because handoffStarted skips the reset in finally and only
    /// HandleActiveInstallerProcessExitedAsync clears it.
    /// </summary>
    private async Task InstallAppUpdateAsync()
    {
        if (_isBusy)
        {
            return;
        }

        var handoffStarted = false;
        SetBusy(true);
        try
        {
            var command = TrayUpdateWorkflow.CreateInstallCommand(_lastAppUpdate, Environment.UserName);
            _logger.Info("Requesting installation authorization for the current Service-owned app update candidate.");
            // The authorization reply is applied before its Success flag is checked, so a
            // refusal's error and status reach the window.
            var authorization = await _client.SendAsync(command);
            ApplyResponse(authorization, VpnCommandType.InstallAppUpdate);
            if (!authorization.Success)
            {
                return;
            }

            var installation = authorization.AppUpdateInstallation;
            // Accepted only if the record is Authorized, well-formed and for the same candidate id
            // the window shows (ordinal match), and it carries no installer path. The path given
            // to the launcher comes from _lastAppUpdate.DownloadedFilePath instead.
            if (installation is null ||
                installation.State != AppUpdateInstallationState.Authorized ||
                !installation.HasValidShape() ||
                !string.Equals(installation.CandidateId, _lastAppUpdate.CandidateId, StringComparison.Ordinal) ||
                !string.IsNullOrWhiteSpace(installation.InstallerFilePath))
            {
                _logger.Error("The Service returned an invalid app update installation authorization.");
                // A rejected record that still has an authorization id is reported back with
                // ReleaseAppUpdateInstallLaunchFailure; without an id there is nothing to send.
                if (!string.IsNullOrWhiteSpace(installation?.AuthorizationId))
                {
                    await SendInstallLifecycleAsync(
                        VpnCommandType.ReleaseAppUpdateInstallLaunchFailure,
                        installation!.AuthorizationId);
                }

                _updateFeedbackErrorCode = VpnErrorCodes.AppUpdateInstallAuthorizationFailed;
                ShowSafeInstallMessage("ErrorUpdateInstallationFailed", MessageBoxIcon.Error);
                return;
            }

            _logger.Info("Launching the fixed Cyrafen app update handoff helper through Windows UAC.");
            var launch = _appUpdateInstallerLauncher.Launch(installation.AuthorizationId, _lastAppUpdate.DownloadedFilePath!);
            // A cancelled UAC prompt is released with the plain ReleaseAppUpdateInstall command,
            // unlike other launch failures, and is shown as information rather than as an error.
            if (launch.Disposition == AppUpdateInstallerLaunchDisposition.UacCanceled)
            {
                await SendInstallLifecycleAsync(
                    VpnCommandType.ReleaseAppUpdateInstall,
                    installation.AuthorizationId);
                _installationFeedbackState = null;
                _updateFeedbackErrorCode = VpnErrorCodes.AppUpdateUacCanceled;
                _keepUpdateFeedbackVisible = true;
                _updateFeedbackExpiresAtUtc = DateTimeOffset.UtcNow + UpdateFeedbackDuration;
                ShowSafeInstallMessage("ResponseUpdateUacCanceled", MessageBoxIcon.Information);
                return;
            }

            // Any disposition other than Started, or Started without a process object, counts as a
            // launch failure.
            if (launch.Disposition != AppUpdateInstallerLaunchDisposition.Started || launch.Process is null)
            {
                _logger.Error("The Service-authorized app update installer could not be launched.", launch.Failure);
                await SendInstallLifecycleAsync(
                    VpnCommandType.ReleaseAppUpdateInstallLaunchFailure,
                    installation.AuthorizationId);
                _installationFeedbackState = AppUpdateInstallationState.Failed;
                _updateFeedbackErrorCode = VpnErrorCodes.AppUpdateInstallLaunchFailed;
                _keepUpdateFeedbackVisible = true;
                _updateFeedbackExpiresAtUtc = DateTimeOffset.UtcNow + UpdateFeedbackDuration;
                ShowSafeInstallMessage("ErrorUpdateInstallationFailed", MessageBoxIcon.Error);
                return;
            }

            _activeInstallerProcess = launch.Process;
            _activeInstallAuthorizationId = installation.AuthorizationId;
            // Exited is subscribed before HasExited is checked, so an installer that ends between
            // launch and subscription is still handled. A double call does nothing extra, because
            // the handler clears the authorization id before its first await.
            _activeInstallerProcess.Exited += OnActiveInstallerProcessExited;
            _installationFeedbackState = AppUpdateInstallationState.Starting;
            _updateFeedbackErrorCode = null;
            _keepUpdateFeedbackVisible = true;
            _updateFeedbackExpiresAtUtc = DateTimeOffset.UtcNow + UpdateFeedbackDuration;
            ApplyStatus(_lastStatus);
            handoffStarted = true;
            if (_activeInstallerProcess.HasExited)
            {
                OnActiveInstallerProcessExited(_activeInstallerProcess, EventArgs.Empty);
            }
        }
        catch (InvalidOperationException ex)
        {
            // An InvalidOperationException from anywhere in the try, such as from
            // CreateInstallCommand, is reported as update-not-ready; every other exception is
            // reported as install-failed.
            _logger.Error("The current update presentation cannot request installation.", ex);
            _updateFeedbackErrorCode = VpnErrorCodes.AppUpdateNotReady;
            ShowSafeInstallMessage("ErrorUpdateNotReady", MessageBoxIcon.Error);
        }
        catch (Exception ex)
        {
            _logger.Error("App update installation handoff failed.", ex);
            _updateFeedbackErrorCode = VpnErrorCodes.AppUpdateInstallFailed;
            ShowSafeInstallMessage("ErrorUpdateInstallationFailed", MessageBoxIcon.Error);
        }
        finally
        {
            // Busy is released only when no installer was handed off; after a handoff the window
            // stays locked.
            if (!handoffStarted)
            {
                SetBusy(false);
                ApplyStatus(_lastStatus);
            }
        }
    }

    private void OnMainFormLaterUpdateRequested(object? sender, EventArgs e)
    {
        try
        {
            // Defer can throw InvalidOperationException, in which case only the log entry results.
            // Otherwise the deferred message shows for 10 seconds and the general update feedback
            // is switched off.
            var decision = _updatePresentationPolicy.Defer(_lastAppUpdate);
            _showUpdateCard = decision.ShouldShow;
            _isUpdateDeferred = decision.IsDeferred;
            _keepUpdateFeedbackVisible = false;
            _showUpdateDeferredFeedback = true;
            _updateFeedbackErrorCode = null;
            _updateFeedbackExpiresAtUtc = DateTimeOffset.UtcNow + UpdateFeedbackDuration;
            if (_mainForm is not null && !_mainForm.IsDisposed)
            {
                _mainForm.ApplyUpdate(_lastAppUpdate, _showUpdateCard, _isUpdateDeferred, _isBusy);
            }

            ApplyStatus(_lastStatus);
        }
        catch (InvalidOperationException ex)
        {
            _logger.Error("The current update cannot be deferred.", ex);
        }
    }

    private void OnMainFormViewUpdateRequested(object? sender, EventArgs e)
    {
        // Re-evaluates the current update as a Manual observation and shows update feedback for 10
        // seconds.
        var decision = _updatePresentationPolicy.Observe(_lastAppUpdate, TrayUpdateObservationSource.Manual);
        ApplyUpdatePresentationDecision(decision);
        _keepUpdateFeedbackVisible = true;
        _showUpdateDeferredFeedback = false;
        _updateFeedbackErrorCode = null;
        _updateFeedbackExpiresAtUtc = DateTimeOffset.UtcNow + UpdateFeedbackDuration;
        ApplyStatus(_lastStatus);
    }

    private void OnMainFormLanguageRequested(object? sender, LanguageRequestedEventArgs e)
    {
        // Unsupported values normalize to null and are ignored. Accepted ones are saved before
        // they are applied, then pushed to the live window and overlay without recreating them.
        var normalizedLanguage = TrayLanguage.NormalizePersisted(e.Language);
        if (normalizedLanguage is null)
        {
            return;
        }

        _settings = _settings with { Language = normalizedLanguage };
        _settingsStore.Save(_settings);
        _activeLanguage = normalizedLanguage;
        TrayLanguage.Apply(_activeLanguage);
        if (_mainForm is not null && !_mainForm.IsDisposed)
        {
            _mainForm.ApplyLocalization(_activeLanguage);
            _mainForm.ApplyStatus(_lastStatus, _knownServers, _selectedServerId, _selectedServer, IsUiBlocked, GetCurrentDisplayMessage());
        }

        _taskbarOverlay?.RefreshLocalization();
        _logger.Info($"Tray language saved. Language={_activeLanguage}");
    }

    private async void OnMainFormQuitRequested(object? sender, EventArgs e)
    {
        await RequestQuitAsync();
    }

    /// <summary>
    /// Runs the quit lifecycle through TrayQuitWorkflow, passing ConfirmConnectedQuit as its
    /// confirmation callback. The context exits only when the result is neither Canceled nor Failed
    /// and the reply reports Disconnected. A warning is shown but does not stop the exit.
    /// </summary>
    private async Task RequestQuitAsync()
    {
        if (IsMutationBlocked)
        {
            return;
        }

        var exitRequested = false;
        SetBusy(true);
        try
        {
            _logger.Info("Preparing the Windows application to quit.");
            var result = await _quitWorkflow.PrepareAsync(ConfirmConnectedQuit).ConfigureAwait(true);
            if (result.Response is not null)
            {
                ApplyResponse(result.Response, VpnCommandType.ApplicationQuit);
            }

            if (result.Disposition == TrayQuitDisposition.Canceled)
            {
                _logger.Info("Quit canceled by the user.");
                return;
            }

            if (result.Disposition == TrayQuitDisposition.Failed)
            {
                _logger.Error(
                    $"Quit lifecycle failed. Message={result.Message}; " +
                    $"State={result.Response?.Status.State}; ErrorCode={result.Response?.ErrorCode}",
                    result.Failure);
                MessageBox.Show(
                    _mainForm,
                    result.Message,
                    "NorbeVio",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return;
            }

            // A missing reply also fails this check, because its state compares as null, which is
            // not Disconnected.
            if (result.Response?.Status.State != VpnConnectionState.Disconnected)
            {
                _logger.Error(
                    "Quit lifecycle returned Exit without an authoritative Disconnected state. " +
                    $"State={result.Response?.Status.State}");
                MessageBox.Show(
                    _mainForm,
                    TrayResources.Get("QuitNotDisconnected"),
                    "NorbeVio",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return;
            }

            if (!string.IsNullOrWhiteSpace(result.Response?.Status.WarningMessage))
            {
                _logger.Info($"Quit lifecycle completed with warning. WarningCode={result.Response?.Status.WarningCode}");
                MessageBox.Show(
                    _mainForm,
                    TrayStatusPresentation.GetWarningText(result.Response?.Status.WarningCode),
                    "NorbeVio",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }

            _logger.Info("Local disconnection confirmed. Exiting the Windows application.");
            ExitThread();
            // exitRequested keeps the finally block from calling SetBusy after ExitThread has
            // disposed the window.
            exitRequested = true;
        }
        catch (Exception ex)
        {
            _logger.Error("Quit lifecycle failed.", ex);
            MessageBox.Show(
                _mainForm,
                TrayResources.Get("QuitVerificationFailed"),
                "NorbeVio",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
        finally
        {
            if (!exitRequested)
            {
                SetBusy(false);
            }
        }
    }

    /// <summary>
    /// The default button is No, so pressing Enter keeps the connection. On Yes the overlay
    /// switches to Disconnecting before the service replies.
    /// </summary>
    private bool ConfirmConnectedQuit()
    {
        var confirmed = MessageBox.Show(
            _mainForm,
            TrayResources.Get("QuitConfirmConnected"),
            TrayResources.Get("QuitDialogTitle"),
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning,
            MessageBoxDefaultButton.Button2) == DialogResult.Yes;
        if (confirmed)
        {
            ApplyShellState(TaskbarOverlayState.Disconnecting);
        }

        return confirmed;
    }

    private void ShowSettingsWindow()
    {
        // The startup state is reconciled again before the dialog opens, so the dialog starts from
        // the registration as it is now. When saving fails, the dialog stays open, its checkbox is
        // reset to the stored value and an error is shown.
        ReconcileStartupRegistrationState();
        EnsureMainWindow();
        using var settingsForm = new SettingsForm(_settings, _windowIcon);
        settingsForm.SaveRequested += (_, _) =>
        {
            var registrationResult = ApplySettings(settingsForm.Settings);
            if (registrationResult.Succeeded)
            {
                settingsForm.DialogResult = DialogResult.OK;
                settingsForm.Close();
            }
            else
            {
                settingsForm.SetStartWithWindows(_settings.StartWithWindows);
                ShowStartupRegistrationFailure(registrationResult.Failure);
            }
        };

        settingsForm.ShowDialog(_mainForm);
    }

    private void ReconcileStartupRegistrationState()
    {
        var startupState = _startupRegistration.GetState();
        // TrayStartupSettingsPolicy.Reconcile adjusts the settings to the registration state; they
        // are written only when the policy sets ShouldPersist.
        var reconciliation = TrayStartupSettingsPolicy.Reconcile(_settings, startupState);
        _settings = reconciliation.Settings;
        if (reconciliation.ShouldPersist)
        {
            _settingsStore.Save(_settings);
            _logger.Info($"Reconciled persisted Start with Windows state. StartWithWindows={_settings.StartWithWindows}.");
        }
    }

    private StartupRegistrationOperationResult ApplySettings(TraySettings requestedSettings)
    {
        // The registration is changed first, and the policy then combines the requested settings
        // with the operation result, so what is stored depends on that result.
        var registrationResult = requestedSettings.StartWithWindows
            ? _startupRegistration.Enable()
            : _startupRegistration.Disable();

        var settingsUpdate = TrayStartupSettingsPolicy.Apply(_settings, requestedSettings, registrationResult);
        _settings = settingsUpdate.Settings;
        if (settingsUpdate.ShouldPersist)
        {
            _settingsStore.Save(_settings);
        }

        _logger.Info(
            "Tray Start with Windows setting reconciled. " +
            $"StartWithWindows={_settings.StartWithWindows}; " +
            $"OperationSucceeded={registrationResult.Succeeded}; State={registrationResult.State.Kind}; " +
            $"Failure={registrationResult.Failure}.");
        return registrationResult;
    }

    private void ShowStartupRegistrationFailure(StartupRegistrationFailure failure)
    {
        // InstalledTrayMissing and RequiresInstalledTray share one message; every other failure
        // gets the generic update-failed text.
        var resourceKey = failure is StartupRegistrationFailure.InstalledTrayMissing or
            StartupRegistrationFailure.RequiresInstalledTray
                ? "SettingsStartWithWindowsRequiresInstalledTray"
                : "SettingsStartWithWindowsUpdateFailed";
        MessageBox.Show(
            _mainForm,
            TrayResources.Get(resourceKey),
            TrayResources.Get("SettingsWindowTitle"),
            MessageBoxButtons.OK,
            MessageBoxIcon.Error);
    }

    private async Task ExecuteAsync(VpnCommandType commandType, string? serverId = null)
    {
        // serverId goes into the command and separately to the log message; the reply is
        // discarded.
        _ = await ExecuteCommandAsync(new VpnCommand
        {
            Command = commandType,
            RequestedBy = Environment.UserName,
            ServerId = serverId
        }, serverId).ConfigureAwait(true);
    }

    /// <summary>
    /// Lifecycle reports catch and log their own failures and return null, so a failed report does
    /// not abort the install or exit handler that awaits it. A reply that does arrive is applied
    /// like any other.
    /// </summary>
    private async Task<VpnResponse?> SendInstallLifecycleAsync(VpnCommandType commandType, string authorizationId)
    {
        try
        {
            var command = TrayUpdateWorkflow.CreateInstallLifecycleCommand(
                commandType,
                authorizationId,
                Environment.UserName);
            var response = await _client.SendAsync(command);
            ApplyResponse(response, commandType);
            return response;
        }
        catch (Exception ex)
        {
            _logger.Error($"App update installation lifecycle command {commandType} failed.", ex);
            return null;
        }
    }

    private void OnActiveInstallerProcessExited(object? sender, EventArgs e)
    {
        // Exited may be raised off the UI thread, so the work is posted to the window with
        // BeginInvoke. Without a live handle the exit is dropped, and an InvalidOperationException
        // from a handle lost in between is ignored.
        if (_isExiting || _mainForm is not { IsDisposed: false } || !_mainForm.IsHandleCreated)
        {
            return;
        }

        try
        {
            _mainForm.BeginInvoke((Action)(async () => await HandleActiveInstallerProcessExitedAsync()));
        }
        catch (InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// An installer that exits while this tray is still running is treated as a failed install. The
    /// authorization id is cleared before the await, so a second posted call finds it empty and
    /// returns. The service is then told, the busy lock held since InstallAppUpdateAsync is
    /// released, and an error is shown.
    /// </summary>
    private async Task HandleActiveInstallerProcessExitedAsync()
    {
        var authorizationId = _activeInstallAuthorizationId;
        if (string.IsNullOrWhiteSpace(authorizationId) || _activeInstallerProcess is null)
        {
            return;
        }

        DisposeActiveInstallerProcess();
        _activeInstallAuthorizationId = null;
        _logger.Error("The app update installer exited while the old Tray was still running.");
        await SendInstallLifecycleAsync(VpnCommandType.ReportAppUpdateInstallerExited, authorizationId);
        _installationFeedbackState = AppUpdateInstallationState.Failed;
        _updateFeedbackErrorCode = VpnErrorCodes.AppUpdateInstallFailed;
        _keepUpdateFeedbackVisible = true;
        _updateFeedbackExpiresAtUtc = DateTimeOffset.UtcNow + UpdateFeedbackDuration;
        SetBusy(false);
        ApplyStatus(_lastStatus);
        ShowSafeInstallMessage("ErrorUpdateInstallationFailed", MessageBoxIcon.Error);
    }

    private void DisposeActiveInstallerProcess()
    {
        // Returns at once when no process is held, so repeated calls have no effect.
        if (_activeInstallerProcess is null)
        {
            return;
        }

        _activeInstallerProcess.Exited -= OnActiveInstallerProcessExited;
        _activeInstallerProcess.Dispose();
        _activeInstallerProcess = null;
    }

    private void ShowSafeInstallMessage(string resourceKey, MessageBoxIcon icon)
    {
        MessageBox.Show(
            _mainForm,
            TrayResources.Get(resourceKey),
            "NorbeVio",
            MessageBoxButtons.OK,
            icon);
    }

    /// <summary>
    /// Single entry point for user commands: it returns null without sending while _isBusy is set,
    /// and sends lifecycle mutations to ExecuteMutationCommandAsync. Other commands clear update
    /// feedback unless they are an update check or download, mark the context busy with a pending
    /// overlay, and switch to the service-unavailable state on any exception.
    /// </summary>
    private async Task<VpnResponse?> ExecuteCommandAsync(VpnCommand command, string? serverId = null)
    {
        if (_isBusy)
        {
            return null;
        }

        if (IsLifecycleMutation(command.Command))
        {
            return await ExecuteMutationCommandAsync(command, serverId).ConfigureAwait(true);
        }

        if (command.Command is not VpnCommandType.CheckForAppUpdate and not VpnCommandType.DownloadAppUpdate)
        {
            _keepUpdateFeedbackVisible = false;
            _showUpdateDeferredFeedback = false;
            _updateFeedbackErrorCode = null;
            _updateFeedbackExpiresAtUtc = null;
        }

        SetBusy(true);
        // The overlay shows the pending form of the command for the current state until
        // SetBusy(false) recomputes it.
        ApplyShellState(TaskbarOverlayPresentation.ForPendingCommand(command.Command, _lastStatus.State));

        try
        {
            var requestStartedAt = Stopwatch.GetTimestamp();
            _logger.Info(
                BuildCommandLogMessage("Sending service command", command.Command, serverId) +
                " ClientResponseDeadlineConfigured=False.");

            var response = await _client.SendAsync(command).ConfigureAwait(true);
            _logger.Info(
                $"Service command {command.Command} completed. Success={response.Success}; " +
                $"Message={response.Message}; ElapsedMilliseconds={Stopwatch.GetElapsedTime(requestStartedAt).TotalMilliseconds}.");
            ApplyResponse(response, command.Command);
            return response;
        }
        catch (Exception ex)
        {
            _logger.Error(BuildCommandLogMessage("Service command failed", command.Command, serverId), ex);
            ApplyServiceUnavailable();
            return null;
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Sends a lifecycle mutation and waits at most MutationObservationWindow for its reply.
    /// Example: Connect is sent at t=0 and answered at t=20 s. At t=15 s the delay wins, busy is
    /// cleared and the window shows the outcome-pending text. The t=20 s reply is then applied by
    /// ObserveLateMutationResponseAsync if the tracker still accepts its generation, unless
    /// ApplyStatus has already reconciled a matching status operation.
    /// </summary>
    private async Task<VpnResponse?> ExecuteMutationCommandAsync(VpnCommand command, string? serverId)
    {
        if (IsMutationBlocked)
        {
            return null;
        }

        var request = _mutationRequests.Begin(command, _lastStatus.ServiceInstanceId);
        // request.Command, not the command passed in, is what gets sent and logged, including its
        // RequestId.
        var commandType = request.Command.Command;
        _pendingMutationCommand = commandType;
        SetBusy(true);
        ApplyShellState(TaskbarOverlayPresentation.ForPendingCommand(commandType, _lastStatus.State));

        var requestStartedAt = Stopwatch.GetTimestamp();
        _logger.Info(
            $"{BuildCommandLogMessage("Sending service mutation", commandType, serverId)} " +
            $"Generation={request.Generation}; RequestId={request.Command.RequestId}; " +
            $"ObservationWindowSeconds={MutationObservationWindow.TotalSeconds}.");

        Task<VpnResponse> responseTask;
        try
        {
            // SendAsync is called apart from the await so a synchronous throw can be handled
            // before any timer starts. It expires the observation at once and releases busy.
            responseTask = _client.SendAsync(request.Command);
        }
        catch (Exception ex)
        {
            _mutationRequests.MarkObservationExpired(request.Generation);
            SetBusy(false);
            _logger.Error(
                BuildCommandLogMessage("Service mutation could not be sent", commandType, serverId),
                ex);
            ApplyServiceUnavailable();
            return null;
        }

        var observationWindow = Task.Delay(MutationObservationWindow);
        var completedTask = await Task.WhenAny(responseTask, observationWindow).ConfigureAwait(true);
        // When the timer wins, the observation is marked expired, busy is released, and the reply
        // task is handed to ObserveLateMutationResponseAsync without being awaited.
        if (!ReferenceEquals(completedTask, responseTask))
        {
            _mutationRequests.MarkObservationExpired(request.Generation);
            SetBusy(false);
            _logger.Info(
                $"Service mutation observation expired; outcome is pending. Generation={request.Generation}; " +
                $"RequestId={request.Command.RequestId}; CommandKind={commandType}; " +
                $"ElapsedMilliseconds={Stopwatch.GetElapsedTime(requestStartedAt).TotalMilliseconds}.");
            ApplyStatus(_lastStatus);
            _ = ObserveLateMutationResponseAsync(
                responseTask,
                request.Generation,
                commandType,
                request.Command.RequestId);
            return null;
        }

        try
        {
            var response = await responseTask.ConfigureAwait(true);
            // TryAcceptResponse rejects a reply whose generation is no longer current, and such a
            // reply leaves the window untouched.
            if (!_mutationRequests.TryAcceptResponse(request.Generation, response))
            {
                _logger.Info(
                    $"Ignored obsolete service mutation response. Generation={request.Generation}; " +
                    $"RequestId={request.Command.RequestId}; CommandKind={commandType}.");
                return null;
            }

            _pendingMutationCommand = null;
            _logger.Info(
                $"Service mutation {commandType} completed. RequestId={response.RequestId ?? request.Command.RequestId}; " +
                $"OperationId={response.Operation?.OperationId}; Success={response.Success}; " +
                $"ErrorCode={response.ErrorCode}; " +
                $"ElapsedMilliseconds={Stopwatch.GetElapsedTime(requestStartedAt).TotalMilliseconds}.");
            ApplyResponse(response, commandType);
            return response;
        }
        catch (Exception ex)
        {
            _mutationRequests.MarkObservationExpired(request.Generation);
            _logger.Error(
                BuildCommandLogMessage("Service mutation response became unavailable; outcome is pending", commandType, serverId),
                ex);
            ApplyServiceUnavailable();
            return null;
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Background continuation for a mutation whose observation window expired. It catches every
    /// exception itself, so the discarded task completes without fault. It ignores replies that
    /// arrive after exit or belong to an outdated generation.
    /// </summary>
    private async Task ObserveLateMutationResponseAsync(
        Task<VpnResponse> responseTask,
        long generation,
        VpnCommandType commandType,
        string requestId)
    {
        try
        {
            var response = await responseTask.ConfigureAwait(true);
            if (_isExiting || !_mutationRequests.TryAcceptResponse(generation, response))
            {
                _logger.Info(
                    $"Ignored late obsolete service mutation response. Generation={generation}; " +
                    $"RequestId={requestId}; CommandKind={commandType}.");
                return;
            }

            _pendingMutationCommand = null;
            _logger.Info(
                $"Late service mutation response reconciled outcome-pending. Generation={generation}; " +
                $"RequestId={requestId}; OperationId={response.Operation?.OperationId}; " +
                $"CommandKind={commandType}; Success={response.Success}; ErrorCode={response.ErrorCode}.");
            ApplyResponse(response, commandType);
        }
        catch (Exception ex)
        {
            if (!_isExiting)
            {
                _logger.Error(
                    $"Late service mutation observation ended without a response. Generation={generation}; " +
                    $"RequestId={requestId}; CommandKind={commandType}.",
                    ex);
            }
        }
    }

    /// <summary>
    /// Both properties read the same condition; IsUiBlocked is what the window receives as its busy
    /// flag.
    /// </summary>
    private bool IsUiBlocked => IsMutationBlocked;

    /// <summary>
    /// Blocks mutations while a command is in flight, while the tracker holds a request, or while
    /// the last status reports an operation that is not terminal.
    /// </summary>
    private bool IsMutationBlocked =>
        _isBusy ||
        _mutationRequests.BlocksMutations ||
        _lastStatus.Operation is { IsTerminal: false };

    /// <summary>
    /// Exactly these four commands take the tracked mutation path; everything else goes through the
    /// plain busy path.
    /// </summary>
    private static bool IsLifecycleMutation(VpnCommandType command)
    {
        return command is
            VpnCommandType.Connect or
            VpnCommandType.Disconnect or
            VpnCommandType.Login or
            VpnCommandType.Logout;
    }
    private async Task ExecuteLoginAsync(string email, string password)
    {
        if (IsMutationBlocked)
        {
            return;
        }

        var response = await ExecuteCommandAsync(new VpnCommand
        {
            Command = VpnCommandType.Login,
            RequestedBy = Environment.UserName,
            Email = email,
            Password = password
        }).ConfigureAwait(true);
        // Only a successful login starts a "tray-login" background update check, which is not
        // awaited.
        if (response?.Success == true)
        {
            _ = CheckForAppUpdateInBackgroundAsync("tray-login");
        }
    }

    /// <summary>
    /// Status polling ignores _isBusy, so status keeps arriving while a command is outstanding, but
    /// only one poll runs at a time. The post-update timeout is checked after every poll, failed
    /// ones included.
    /// </summary>
    private async Task RefreshStatusAsync()
    {
        if (_isStatusRefreshInFlight)
        {
            return;
        }

        _isStatusRefreshInFlight = true;
        try
        {
            var response = await _client.SendAsync(new VpnCommand
            {
                Command = VpnCommandType.Status,
                RequestedBy = Environment.UserName
            });
            ApplyResponse(response, VpnCommandType.Status);
        }
        catch (Exception ex)
        {
            _logger.Error("Status refresh failed.", ex);
            ApplyServiceUnavailable();
        }
        finally
        {
            _isStatusRefreshInFlight = false;
            ReportPostUpdateTimeoutIfNeeded();
        }
    }

    /// <summary>
    /// Background checks put a source tag in RequestedBy instead of the user name. They apply
    /// update, installation, servers and status directly rather than through ApplyResponse, so the
    /// last presented command is not replaced and the check-feedback timer is not started. Failures
    /// are only logged and do not mark the service unavailable.
    /// </summary>
    private async Task CheckForAppUpdateInBackgroundAsync(string requestedBy)
    {
        try
        {
            _logger.Info($"Requesting debounced background app update check. Source={requestedBy}.");
            var response = await _client.SendAsync(new VpnCommand
            {
                Command = VpnCommandType.CheckForAppUpdate,
                RequestedBy = requestedBy
            });

            if (response.AppUpdate is not null)
            {
                ObserveAppUpdate(
                    response.AppUpdate,
                    TrayUpdateObservationSource.Background);
            }

            if (response.AppUpdateInstallation is not null)
            {
                _postUpdateVerificationWindow?.Observe(response.AppUpdateInstallation);
                ObserveAppUpdateInstallation(response.AppUpdateInstallation);
            }
            ApplyServerSelection(response.Servers, response.SelectedServerId);
            ApplyStatus(response.Status);
            _logger.Info(
                $"Background app update check completed. Source={requestedBy}; " +
                $"Success={response.Success}; ErrorCode={response.ErrorCode}.");
        }
        catch (Exception ex)
        {
            _logger.Error($"Background app update check failed. Source={requestedBy}.", ex);
        }
    }

    private void ApplyStatus(VpnStatusSnapshot status)
    {
        EnsureMainWindow();
        // The pending request id is read before ObserveStatus runs, so the comparison below uses
        // the id that was pending when this status arrived.
        var pendingRequestId = _mutationRequests.PendingRequestId;
        var reconciled = _mutationRequests.ObserveStatus(
            status.Operation,
            status.ServiceInstanceId);
        // When the status operation matches that request and a command is still recorded as
        // pending, a VpnResponse is built from the operation, so the window shows the result as if
        // the reply had arrived. With no matching operation, the pending presentation is cleared
        // and the status text takes over.
        if (reconciled)
        {
            var operation = status.Operation;
            if (operation is null || !string.Equals(
                    operation.RequestId,
                    pendingRequestId,
                    StringComparison.Ordinal))
            {
                _logger.Info("Outcome-pending cleared because authoritative Status reports no matching Service operation.");
                _lastPresentationCommand = null;
                _lastPresentationResponse = null;
            }
            else
            {
                _logger.Info(
                    $"Outcome-pending operation reconciled through Status. OperationId={operation.OperationId}; " +
                    $"CommandKind={operation.CommandKind}; Outcome={operation.Outcome}; ErrorCode={operation.ErrorCode}.");
                if (_pendingMutationCommand is { } command)
                {
                    _lastPresentationCommand = command;
                    _lastPresentationResponse = new VpnResponse
                    {
                        Success = operation.Success,
                        RequestId = operation.RequestId,
                        Operation = operation,
                        ErrorCode = operation.ErrorCode,
                        Message = operation.Message,
                        Status = status
                    };
                }
            }

            _pendingMutationCommand = null;
        }

        var previousState = _lastStatus.State;
        _lastStatus = status;
        // A status without a selected server id keeps the previous one. For example, a previous
        // "s1" and a null in status stays "s1", and it is resolved again against the current list.
        _selectedServerId = status.SelectedServerId ?? _selectedServerId;
        _selectedServer = ResolveSelectedServer(_knownServers, _selectedServerId);
        ApplyShellState(GetCurrentShellState());

        if (_mainForm is not null && !_mainForm.IsDisposed)
        {
            _mainForm.ApplyStatus(status, _knownServers, _selectedServerId, _selectedServer, IsUiBlocked, GetCurrentDisplayMessage());
        }

        LogStateChange(previousState, status);
        LogWarningChange(status);
    }

    private void ApplyServiceUnavailable()
    {
        // Keeps the rest of the last snapshot but forces Error with the service-unavailable text,
        // removes any warning, stamps it with the current time, and drops the last reply so it is
        // no longer shown.
        _lastStatus = _lastStatus with
        {
            State = VpnConnectionState.Error,
            Message = TrayResources.Get("ErrorServiceUnavailable"),
            WarningCode = null,
            WarningMessage = null,
            LastUpdatedUtc = DateTimeOffset.UtcNow
        };
        _serviceUnavailable = true;
        _lastPresentationCommand = null;
        _lastPresentationResponse = null;

        ApplyStatus(_lastStatus);
    }

    private void SetBusy(bool isBusy)
    {
        // When busy is cleared, the overlay is recomputed from status; when it is set, callers
        // apply a pending-command overlay themselves. The window receives IsUiBlocked, so it stays
        // locked after busy clears if the tracker or a running operation still blocks mutations.
        _isBusy = isBusy;
        if (!isBusy)
        {
            ApplyShellState(GetCurrentShellState());
        }

        if (_mainForm is not null && !_mainForm.IsDisposed)
        {
            _mainForm.ApplyStatus(_lastStatus, _knownServers, _selectedServerId, _selectedServer, IsUiBlocked, GetCurrentDisplayMessage());
        }
    }

    private void ApplyResponse(VpnResponse response, VpnCommandType command)
    {
        _serviceUnavailable = false;
        _lastPresentationCommand = command;
        _lastPresentationResponse = response;
        if (response.AppUpdate is not null)
        {
            // Update info from a check or download counts as a Manual observation. From any other
            // command it counts as BackgroundCandidate, which ObserveAppUpdate ignores when it
            // reports UpdateAvailable.
            ObserveAppUpdate(
                response.AppUpdate,
                command is VpnCommandType.CheckForAppUpdate or VpnCommandType.DownloadAppUpdate
                    ? TrayUpdateObservationSource.Manual
                    : TrayUpdateObservationSource.BackgroundCandidate);
        }

        if (response.AppUpdateInstallation is not null)
        {
            _postUpdateVerificationWindow?.Observe(response.AppUpdateInstallation);
            ObserveAppUpdateInstallation(response.AppUpdateInstallation);
        }

        // Check and download replies restart the 10-second feedback, carrying the reply's error
        // code on failure. All update state is set before ApplyStatus so the status pass already
        // picks the new message.
        if (command is VpnCommandType.CheckForAppUpdate or VpnCommandType.DownloadAppUpdate)
        {
            _keepUpdateFeedbackVisible = true;
            _showUpdateDeferredFeedback = false;
            _updateFeedbackErrorCode = response.Success ? null : response.ErrorCode;
            _updateFeedbackExpiresAtUtc = DateTimeOffset.UtcNow + UpdateFeedbackDuration;
        }

        ApplyServerSelection(response.Servers, response.SelectedServerId);
        ApplyStatus(response.Status);
        // Runs after every applied reply as well as after each poll, so a service reply can also
        // end post-update verification.
        ReportPostUpdateTimeoutIfNeeded();
    }

    private TaskbarOverlayState GetCurrentShellState()
    {
        // While a mutation is outcome-pending, the overlay keeps its pending form instead of the
        // status, so a Connect still waiting shows the same state as while it was being sent.
        return _mutationRequests.IsOutcomePending && _pendingMutationCommand is { } command
            ? TaskbarOverlayPresentation.ForPendingCommand(command, _lastStatus.State)
            : TaskbarOverlayPresentation.FromStatus(_lastStatus);
    }

    private void ApplyShellState(TaskbarOverlayState state)
    {
        _taskbarOverlay?.SetState(state);
    }

    private void ReportPostUpdateTimeoutIfNeeded()
    {
        // A null verification window means no post-update launch, and the method returns. When the
        // window reports failure, the install is marked failed and a modal error box is shown.
        if (_postUpdateVerificationWindow?.ShouldReportFailure(DateTimeOffset.UtcNow) != true)
        {
            return;
        }

        _installationFeedbackState = AppUpdateInstallationState.Failed;
        _updateFeedbackErrorCode = VpnErrorCodes.AppUpdateInstallFailed;
        _keepUpdateFeedbackVisible = true;
        _showUpdateDeferredFeedback = false;
        _updateFeedbackExpiresAtUtc = DateTimeOffset.UtcNow + UpdateFeedbackDuration;
        _logger.Error("Post-update verification timed out before the new Service returned an authoritative result.");
        ShowSafeInstallMessage("ErrorUpdateInstallationFailed", MessageBoxIcon.Error);
    }

    /// <summary>
    /// Picks one message in priority order: service unavailable, outcome pending, deferred-update
    /// text, installation outcome, update feedback, the last non-update reply, then plain status.
    /// It also clears expired feedback and drops the deferred flag when that text is not shown, so
    /// calling it changes state.
    /// </summary>
    private string GetCurrentDisplayMessage()
    {
        if (_serviceUnavailable)
        {
            return TrayResources.Get("ErrorServiceUnavailable");
        }

        if (_mutationRequests.IsOutcomePending)
        {
            return TrayResources.Get("ResponseOperationOutcomePending");
        }

        // Example: feedback stamped at t=0 expires at t=10 s. The first call at or after that
        // clears every feedback field, and the message falls through to the last reply or the
        // status.
        if (_updateFeedbackExpiresAtUtc is { } expiresAtUtc &&
            DateTimeOffset.UtcNow >= expiresAtUtc)
        {
            _keepUpdateFeedbackVisible = false;
            _showUpdateDeferredFeedback = false;
            _updateFeedbackErrorCode = null;
            _installationFeedbackState = null;
            _updateFeedbackExpiresAtUtc = null;
        }

        // The deferred text needs both a candidate id and a latest version; otherwise the flag is
        // dropped on the next line.
        if (_showUpdateDeferredFeedback &&
            _isUpdateDeferred &&
            !string.IsNullOrWhiteSpace(_lastAppUpdate.CandidateId) &&
            !string.IsNullOrWhiteSpace(_lastAppUpdate.LatestVersion))
        {
            return TrayResources.Format("ResponseUpdateDeferred", _lastAppUpdate.LatestVersion);
        }

        _showUpdateDeferredFeedback = false;
        if (_installationFeedbackState is { } installationState)
        {
            return installationState switch
            {
                AppUpdateInstallationState.Starting => TrayResources.Get("ResponseUpdateInstallationStarting"),
                AppUpdateInstallationState.Succeeded => TrayResources.Get("ResponseUpdateInstallationSucceeded"),
                AppUpdateInstallationState.Failed => TrayResources.Get("ErrorUpdateInstallationFailed"),
                _ => TrayResources.Get("ErrorGeneric")
            };
        }

        if (_keepUpdateFeedbackVisible)
        {
            return string.IsNullOrWhiteSpace(_updateFeedbackErrorCode)
                ? TrayResponsePresentation.GetAppUpdateMessage(_lastAppUpdate)
                : TrayResponsePresentation.GetErrorMessage(_updateFeedbackErrorCode);
        }

        // Update check and download replies are skipped here, because their text is shown only
        // through the timed update feedback.
        return _lastPresentationCommand is { } command &&
               command is not VpnCommandType.CheckForAppUpdate and not VpnCommandType.DownloadAppUpdate &&
               _lastPresentationResponse is { } response
            ? TrayResponsePresentation.GetDisplayMessage(command, response)
            : TrayStatusPresentation.GetDisplayMessage(_lastStatus);
    }

    private void ObserveAppUpdateInstallation(AppUpdateInstallationInfo installation)
    {
        // Only well-formed Succeeded or Failed outcomes count, and each authorization id is shown
        // once. A Failed outcome also sets the install-failed error code, and either outcome is
        // shown for 10 seconds.
        if (!installation.HasValidShape() ||
            installation.State is not (
                AppUpdateInstallationState.Succeeded or
                AppUpdateInstallationState.Failed) ||
            string.Equals(installation.AuthorizationId, _lastObservedInstallationOutcomeId, StringComparison.Ordinal))
        {
            return;
        }

        _lastObservedInstallationOutcomeId = installation.AuthorizationId;
        _installationFeedbackState = installation.State;
        _updateFeedbackErrorCode = installation.State == AppUpdateInstallationState.Failed
            ? VpnErrorCodes.AppUpdateInstallFailed
            : null;
        _keepUpdateFeedbackVisible = true;
        _showUpdateDeferredFeedback = false;
        _updateFeedbackExpiresAtUtc = DateTimeOffset.UtcNow + UpdateFeedbackDuration;

        _logger.Info(installation.State == AppUpdateInstallationState.Succeeded
            ? "The new Service confirmed the expected app update version."
            : "The Service did not observe the expected app update version after installation.");
    }

    private void ObserveAppUpdate(AppUpdateInfo update, TrayUpdateObservationSource source)
    {
        // A BackgroundCandidate observation reporting UpdateAvailable is dropped before
        // _lastAppUpdate changes. Otherwise the update is stored, and a changed state or candidate
        // from a BackgroundCandidate clears the old error code. The policy then decides the
        // presentation; when it declines, an UpToDate result still hides the card and the window
        // is refreshed with the stored update.
        var previousState = _lastAppUpdate.GetEffectiveState();

        if (source == TrayUpdateObservationSource.BackgroundCandidate &&
            update.GetEffectiveState() == AppUpdateState.UpdateAvailable)
        {
            return;
        }

        var effectiveState = update.GetEffectiveState();
        var previousCandidateId = _lastAppUpdate.CandidateId;
        _lastAppUpdate = update;
        if (source == TrayUpdateObservationSource.BackgroundCandidate &&
            (previousState != effectiveState ||
             !string.Equals(previousCandidateId, update.CandidateId, StringComparison.Ordinal)))
        {
            _updateFeedbackErrorCode = null;
        }

        // Background results in which no update was found (Unknown, Checking or UpToDate) end any
        // deferred feedback.
        var ignoreBackgroundNotFoundState = source == TrayUpdateObservationSource.Background &&
            effectiveState is AppUpdateState.Unknown or AppUpdateState.Checking or AppUpdateState.UpToDate;
        if (ignoreBackgroundNotFoundState)
        {
            _showUpdateDeferredFeedback = false;
        }

        var decision = _updatePresentationPolicy.Observe(update, source);
        if (decision.ShouldApply)
        {
            ApplyUpdatePresentationDecision(decision);
        }
        else
        {
            if (effectiveState == AppUpdateState.UpToDate)
            {
                _showUpdateCard = false;
                _isUpdateDeferred = false;
            }

            if (_mainForm is not null && !_mainForm.IsDisposed)
            {
                _mainForm.ApplyUpdate(_lastAppUpdate, _showUpdateCard, _isUpdateDeferred, _isBusy);
            }
        }
    }

    private void ApplyUpdatePresentationDecision(TrayUpdatePresentationDecision decision)
    {
        // Decisions that should not apply are ignored. A non-deferred decision ends deferred
        // feedback, and attention is requested from the window only when the decision asks for it.
        if (!decision.ShouldApply)
        {
            return;
        }

        _showUpdateCard = decision.ShouldShow;
        _isUpdateDeferred = decision.IsDeferred;
        if (!decision.IsDeferred)
        {
            _showUpdateDeferredFeedback = false;
        }

        var form = _mainForm;
        if (form is null || form.IsDisposed)
        {
            return;
        }

        form.ApplyUpdate(_lastAppUpdate, _showUpdateCard, _isUpdateDeferred, _isBusy);
        if (decision.ShouldRequestAttention)
        {
            form.RequestUpdateAttention(decision.Attention);
        }
    }

    private void ApplyServerSelection(IReadOnlyList<ServerEndpoint> servers, string? selectedServerId)
    {
        var previousServerId = _selectedServerId;
        // A null server list is treated as empty. The selection is replaced outright, so a null id
        // clears it, and a change is logged with the name and id when the server is in the list.
        _knownServers = servers ?? Array.Empty<ServerEndpoint>();
        _selectedServerId = selectedServerId;
        _selectedServer = ResolveSelectedServer(_knownServers, _selectedServerId);

        if (!string.Equals(previousServerId, _selectedServerId, StringComparison.Ordinal))
        {
            _logger.Info($"Selected server changed to {BuildSelectedServerLogValue(_selectedServerId, _selectedServer)}.");
        }
    }

    private void LogStateChange(VpnConnectionState previousState, VpnStatusSnapshot status)
    {
        if (previousState == status.State)
        {
            return;
        }

        _logger.Info($"VPN state changed from {previousState} to {status.State}. Message={status.Message}");
    }

    private void LogWarningChange(VpnStatusSnapshot status)
    {
        // The last code is recorded even when it is empty, so a warning that clears and then
        // returns is logged again. A code without warning text is recorded but not logged.
        if (string.Equals(_lastLoggedWarningCode, status.WarningCode, StringComparison.Ordinal))
        {
            return;
        }

        _lastLoggedWarningCode = status.WarningCode;
        if (string.IsNullOrWhiteSpace(status.WarningCode) || string.IsNullOrWhiteSpace(status.WarningMessage))
        {
            return;
        }

        _logger.Info("VPN warning changed. WarningCode=" + status.WarningCode);
    }

    private static string BuildCommandLogMessage(string prefix, VpnCommandType commandType, string? serverId)
    {
        // Example: prefix "Sending service command" with Connect and no server gives "Sending
        // service command: Connect."; with server "s1" the text ends "; ServerId=s1."
        return string.IsNullOrWhiteSpace(serverId)
            ? $"{prefix}: {commandType}."
            : $"{prefix}: {commandType}; ServerId={serverId}.";
    }

    private static string BuildSelectedServerLogValue(string? selectedServerId, ServerEndpoint? selectedServer)
    {
        // Gives "Name (Id)" for a resolved server, the raw id when that id is not in the list, and
        // "(none)" when there is no id.
        return selectedServer is null
            ? string.IsNullOrWhiteSpace(selectedServerId) ? "(none)" : selectedServerId
            : selectedServer.Name + " (" + selectedServer.Id + ")";
    }

    private static ServerEndpoint? ResolveSelectedServer(IReadOnlyList<ServerEndpoint> servers, string? selectedServerId)
    {
        // Matches Id by exact ordinal, case-sensitive comparison; an id missing from the list, or
        // a blank id, gives null.
        return string.IsNullOrWhiteSpace(selectedServerId)
            ? null
            : servers.FirstOrDefault(server => string.Equals(server.Id, selectedServerId, StringComparison.Ordinal));
    }
}
