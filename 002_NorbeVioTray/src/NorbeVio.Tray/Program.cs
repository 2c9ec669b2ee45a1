/*
 * Starts the tray process and keeps it to one instance per named mutex. A later launch finds the
 * mutex already taken, sets the shared show-window event and exits, so the running instance can
 * bring up its window. The first instance applies the shell identity and initializes WinForms. It
 * then builds the settings store, startup registration, pipe client and update launcher, and runs
 * the message loop with a TrayApplicationContext. That context is also given the three named
 * events so it can react to later signals.
 */
using System.Linq;
using NorbeVio.Shared.Ipc;
using Microsoft.Win32;

namespace NorbeVio.Tray;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        var logger = new TrayLogger();
        WindowsShellIdentity.Apply(logger);
        logger.Info("Windows application process started.");
        // The events are opened before the mutex check, so a second instance can Set the same
        // named event that the first one holds. With auto-reset, each Set releases one waiter and
        // then resets.
        using var showWindowSignal = new EventWaitHandle(
            initialState: false,
            EventResetMode.AutoReset,
            SingleInstanceNames.ShowWindowEventName);
        using var updateShutdownSignal = new EventWaitHandle(
            initialState: false,
            EventResetMode.AutoReset,
            SingleInstanceNames.UpdateShutdownEventName);
        using var uninstallShutdownSignal = new EventWaitHandle(
            initialState: false,
            EventResetMode.AutoReset,
            SingleInstanceNames.UninstallShutdownEventName);
        // isFirstInstance is false when the named mutex already exists. The using keeps the mutex
        // for the whole of Main, including Application.Run.
        using var mutex = new Mutex(initiallyOwned: true, SingleInstanceNames.MutexName, out var isFirstInstance);
        if (!isFirstInstance)
        {
            logger.Info("Second application instance detected. Signaling the existing instance to show the main window.");
            showWindowSignal.Set();
            return;
        }

        ApplicationConfiguration.Initialize();
        var settingsStore = new TraySettingsStore(logger);
        var startupRegistration = new WindowsStartupRegistration(
            new WindowsCurrentUserStartupRegistrationStore(),
            new WindowsInstalledTrayPathProvider(),
            logger);
        // Any argument equal to this flag, in any letter case, marks this launch as following a
        // successful update.
        var isPostSuccessfulUpdateLaunch = args.Any(argument =>
            string.Equals(argument, "--cyrafen-post-update", StringComparison.OrdinalIgnoreCase));
        Application.Run(new TrayApplicationContext(
            new NamedPipeVpnClient(".", NamedPipeVpnClient.DefaultPipeName),
            showWindowSignal,
            updateShutdownSignal,
            uninstallShutdownSignal,
            logger,
            settingsStore,
            startupRegistration,
            new ElevatedAppUpdateInstallerLauncher(new SystemAppUpdateProcessStarter(), null),
            isPostSuccessfulUpdateLaunch));
    }
}
