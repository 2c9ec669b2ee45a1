/*
 * Test doubles for the Tray's pipe client, installer launcher and process, startup store and tray
 * paths, plus a TrayHarness that builds a TrayApplicationContext over them. Run queues each test
 * onto one background STA thread, and each test gets a fresh harness whose
 * WindowsFormsSynchronizationContext brings the Tray's awaits back there. Tests advance the UI
 * with Pump and use reflection to read MainForm's private fields and invoke its handlers. A timer
 * answers open message boxes with MessageBoxAnswer and records their text.
 */
using System.Reflection;
using NorbeVio.Shared.Ipc;
using NorbeVio.Shared.Models;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorbeVio.Tray.Tests;

/// <summary>Answers the Tray's pipe commands in place of the Service; throws IOException while none is set.</summary>
internal sealed class FakePipeClient : IVpnPipeClient
{
    /// <summary>
    /// Every read and write of the list takes its lock, and Sent hands out a copy.
    /// </summary>
    private readonly List<VpnCommand> _sent = new();

    public Func<VpnCommand, VpnResponse> Respond { get; set; } = _ => throw new IOException("No Service is listening.");

    public VpnCommand[] Sent
    {
        get { lock (_sent) { return _sent.ToArray(); } }
    }

    public VpnCommand[] SentOf(VpnCommandType type) => Sent.Where(command => command.Command == type).ToArray();

    public Task<VpnResponse> SendAsync(VpnCommand command, CancellationToken cancellationToken = default)
    {
        lock (_sent)
        {
            _sent.Add(command);
        }

        // The command is recorded before Respond runs, so it appears in Sent even when Respond
        // throws. Respond runs on the thread pool, so its exception faults the returned task
        // instead of being thrown by SendAsync.
        return Task.Run(() => Respond(command), cancellationToken);
    }
}

internal sealed class FakeInstallerProcess : IAppUpdateInstallerProcess
{
    public event EventHandler? Exited;

    public bool HasExited { get; set; }

    /// <summary>
    /// HasExited is set before Exited is raised, so any handler that checks it sees the process as
    /// finished.
    /// </summary>
    public void Exit()
    {
        HasExited = true;
        Exited?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose()
    {
    }
}

internal sealed class FakeLauncher : IAppUpdateInstallerLauncher
{
    public List<(string AuthorizationId, string SetupPath)> Launches { get; } = new();

    public FakeInstallerProcess Process { get; } = new();

    public AppUpdateInstallerLaunchDisposition Disposition { get; set; } = AppUpdateInstallerLaunchDisposition.Started;

    /// <summary>
    /// Each call is recorded. Only Started returns the shared Process; any other disposition
    /// returns no process and an InvalidOperationException.
    /// </summary>
    public AppUpdateInstallerLaunchResult Launch(string authorizationId, string setupPath)
    {
        Launches.Add((authorizationId, setupPath));
        return Disposition == AppUpdateInstallerLaunchDisposition.Started
            ? new AppUpdateInstallerLaunchResult(Disposition, Process, null)
            : new AppUpdateInstallerLaunchResult(Disposition, null, new InvalidOperationException("Not started."));
    }
}

internal sealed class FakeStartupStore : IStartupRegistrationStore
{
    public StartupRegistrationValue? Value { get; set; }

    public StartupRegistrationValue? Read() => Value;

    public void Write(StartupRegistrationValue value) => Value = value;

    public void Delete() => Value = null;
}

/// <summary>
/// The installed path is fixed, the running path comes from the constructor, and every file is
/// reported as present.
/// </summary>
internal sealed class FakeTrayPaths(string running) : IInstalledTrayPathProvider
{
    public string GetCanonicalInstalledTrayPath() => @"C:\Program Files\NorbeVio\tray\NorbeVio.Tray.exe";

    public string GetRunningTrayPath() => running;

    public bool FileExists(string path) => true;
}

/// <summary>
/// Runs a TrayApplicationContext on the test thread with a fake Service, pumping the Windows Forms messages that
/// Application.Run would, and answers message boxes as a user would.
/// </summary>
internal sealed class TrayHarness : IDisposable
{
    /// <summary>
    /// A Windows Forms timer ticks only while messages are pumped on its thread, for example by
    /// Pump.
    /// </summary>
    private readonly System.Windows.Forms.Timer _messageBoxWatcher = new() { Interval = 20 };
    /// <summary>
    /// Static, so the UI thread starts once, when TrayHarness is first used, and every later
    /// harness is built on it.
    /// </summary>
    private static readonly System.Collections.Concurrent.BlockingCollection<Action> UiWork = StartUiThread();

    private TrayHarness(Func<VpnCommand, VpnResponse>? respond)
    {
        // As under Application.Run, the Tray's awaits resume on its message loop.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        if (respond is not null)
        {
            Client.Respond = respond;
        }

        // The context is created after the synchronization context is set, so its awaits resume on
        // this thread.
        Context = new TrayApplicationContext(
            Client,
            ShowWindow,
            UpdateShutdown,
            UninstallShutdown,
            new TrayLogger(),
            new TraySettingsStore(new TrayLogger()),
            new WindowsStartupRegistration(StartupStore, new FakeTrayPaths("/tmp/NorbeVio.Tray.exe"), new TrayLogger()),
            Launcher,
            postUpdateLaunch: false);
        // Exited lets Dispose skip ExitThread once the context has ended by itself.
        Context.ThreadExit += (_, _) => Exited = true;
        _messageBoxWatcher.Tick += (_, _) => AnswerMessageBoxes();
        _messageBoxWatcher.Start();
    }

    public FakePipeClient Client { get; } = new();

    public FakeLauncher Launcher { get; } = new();

    public FakeStartupStore StartupStore { get; } = new();

    public EventWaitHandle ShowWindow { get; } = new(false, EventResetMode.AutoReset);

    public EventWaitHandle UpdateShutdown { get; } = new(false, EventResetMode.AutoReset);

    public EventWaitHandle UninstallShutdown { get; } = new(false, EventResetMode.AutoReset);

    public TrayApplicationContext Context { get; }

    public bool Exited { get; private set; }

    /// <summary>The answer given to the next message boxes; their texts are kept in MessageBoxes.</summary>
    public DialogResult MessageBoxAnswer { get; set; } = DialogResult.OK;

    public List<string> MessageBoxes { get; } = new();

    /// <summary>
    /// Reads TrayApplicationContext's private _mainForm. If that field is renamed, GetField returns
    /// null and the null-forgiving access throws.
    /// </summary>
    public MainForm Form =>
        (MainForm)typeof(TrayApplicationContext).GetField("_mainForm", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Context)!;

    public IEnumerable<Control> Controls => All(Form);

    public string Message => Field<Label>("_messageLabel").Text;

    public string State => Field<Label>("_stateLabel").Text;

    /// <summary>
    /// A control counts as shown when it is absent from MainForm's private _hidden set.
    /// </summary>
    public bool Shown(string field) => !Field<HashSet<Control>>("_hidden").Contains(Field<Control>(field));

    public T Field<T>(string name) =>
        (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Form)!;

    /// <summary>
    /// Invokes the delegate held in MainForm's named private field, with the form as sender. A null
    /// field throws.
    /// </summary>
    public void Raise(string eventName, object argument)
    {
        var handler = (Delegate?)typeof(MainForm).GetField(eventName, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Form);
        handler!.DynamicInvoke(Form, argument);
    }

    /// <summary>
    /// Runs DoEvents every 5 ms until the condition holds or the deadline passes (8000 ms by
    /// default), then asserts it once more. A failure message lists the command types sent and the
    /// message label.
    /// </summary>
    public void Pump(Func<bool> until, int milliseconds = 8000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(milliseconds);
        while (!until() && DateTime.UtcNow < deadline)
        {
            Application.DoEvents();
            Thread.Sleep(5);
        }

        Assert.True(until(), $"The Tray did not reach the expected state in time. Sent: {string.Join(",", Client.Sent.Select(c => c.Command))}; message: {Message}");
    }

    /// <summary>
    /// The timer is disposed first, so no message box is answered during teardown. The final
    /// DoEvents processes the messages that exiting posts.
    /// </summary>
    public void Dispose()
    {
        _messageBoxWatcher.Dispose();
        if (!Exited)
        {
            Context.ExitThread();
        }

        Application.DoEvents();
    }

    /// <summary>
    /// Runs a test on the one thread that holds every test window: Mono's Windows Forms marshals to the thread that
    /// first used it, and xunit may run a later test class on another thread.
    /// </summary>
    public static void Run(Action<TrayHarness> test) => Run(null, test);

    /// <summary>
    /// Queues the work for the UI thread and blocks the caller until it finishes. An exception from
    /// the harness or the test is captured there and rethrown here with its original stack trace.
    /// </summary>
    public static void Run(Func<VpnCommand, VpnResponse>? respond, Action<TrayHarness> test)
    {
        Exception? failure = null;
        using var done = new ManualResetEventSlim();
        UiWork.Add(() =>
        {
            try
            {
                using var tray = new TrayHarness(respond);
                test(tray);
            }
            catch (Exception error)
            {
                failure = error;
            }
            finally
            {
                done.Set();
            }
        });
        done.Wait();
        if (failure is not null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
        }
    }

    private static System.Collections.Concurrent.BlockingCollection<Action> StartUiThread()
    {
        var work = new System.Collections.Concurrent.BlockingCollection<Action>();
        // The thread takes queued work forever. It is a background thread, so it does not keep the
        // process alive, and its apartment is set to STA before Start.
        var thread = new Thread(() =>
        {
            foreach (var item in work.GetConsumingEnumerable())
            {
                item();
            }
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return work;
    }

    private void AnswerMessageBoxes()
    {
        // Open message boxes are found by the MessageBoxForm type name. The text comes from a
        // private msgbox_text field when it exists, otherwise from the caption. ToArray copies the
        // list first, because setting DialogResult may close a form and change OpenForms.
        foreach (var box in Application.OpenForms.Cast<Form>().Where(form => form.GetType().Name == "MessageBoxForm").ToArray())
        {
            MessageBoxes.Add((string?)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(box) ?? box.Text);
            box.DialogResult = MessageBoxAnswer;
        }
    }

    /// <summary>
    /// Flattens the control tree depth first, each control followed by its descendants.
    /// </summary>
    private static IEnumerable<Control> All(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(control => new[] { control }.Concat(All(control)));

    /// <summary>
    /// Builds a reply that succeeds by default. A LoggedOut account gets no email, and only Active
    /// or Connected mark the subscription active; a null servers falls back to the static Oslo and
    /// Bergen list.
    /// </summary>
    public static VpnResponse Reply(
        VpnConnectionState state,
        AccountConnectionState account = AccountConnectionState.Active,
        bool success = true,
        string? errorCode = null,
        IReadOnlyList<ServerEndpoint>? servers = null,
        string? selectedServerId = "oslo",
        AppUpdateInfo? update = null,
        AppUpdateInstallationInfo? installation = null) => new()
    {
        Success = success,
        ErrorCode = errorCode,
        Status = new VpnStatusSnapshot
        {
            State = state,
            SelectedServerId = selectedServerId,
            AppVersionSupport = AppVersionSupportState.Supported,
            Account = new AccountStatusSnapshot
            {
                State = account,
                Email = account == AccountConnectionState.LoggedOut ? null : "kari@example.test",
                SubscriptionActive = account is AccountConnectionState.Active or AccountConnectionState.Connected
            }
        },
        Servers = servers ?? Servers,
        SelectedServerId = selectedServerId,
        AppUpdate = update,
        AppUpdateInstallation = installation
    };

    public static readonly ServerEndpoint[] Servers =
    {
        new() { Id = "oslo", Name = "Oslo" },
        new() { Id = "bergen", Name = "Bergen" }
    };
}
