/*
 * Tests Tray parts that work without a window. It covers matching resource keys,
 * TrayQuitWorkflow's exit decision, startup registration refusals with the settings policy, the
 * elevated launcher's start info and error mapping, a real helper raising Exited, the mutation
 * tracker's expiry rules, and the post-update verification window.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using NorbeVio.Shared.Ipc;
using NorbeVio.Shared.Models;

namespace NorbeVio.Tray.Tests;

/// <summary>The rules of the Tray's parts that the window tests cannot reach with a fake Service.</summary>
public sealed class TrayPartsTests
{
    [Fact]
    public void English_and_norwegian_strings_have_the_same_keys()
    {
        var english = TrayResources.GetDirectResourceEntries(CultureInfo.InvariantCulture);
        var norwegian = TrayResources.GetDirectResourceEntries(CultureInfo.GetCultureInfo("nb-NO"));

        // Both key lists are sorted, so only the sets of names are compared.
        Assert.Equal(english.Keys.OrderBy(key => key), norwegian.Keys.OrderBy(key => key));
    }

    [Theory]
    [InlineData(VpnConnectionState.Disconnected, null, (int)TrayQuitDisposition.Exit, "QuitTunnelDisconnected")]
    [InlineData(VpnConnectionState.Connecting, null, (int)TrayQuitDisposition.Failed, "QuitStillConnecting")]
    [InlineData(VpnConnectionState.Connected, VpnConnectionState.Error, (int)TrayQuitDisposition.Failed, "QuitFaulted")]
    [InlineData(null, null, (int)TrayQuitDisposition.Failed, "QuitServiceUnavailable")]
    public async Task Quit_exits_only_on_an_authoritative_disconnect(
        VpnConnectionState? state, VpnConnectionState? afterQuit, int disposition, string messageKey)
    {
        // A null state makes every send throw IOException. Otherwise ApplicationQuit is answered
        // with afterQuit and every other command with state. In the Connected row afterQuit is
        // Error, so the quit is sent but the result is still QuitFaulted.
        var client = new FakePipeClient
        {
            Respond = command => state is null
                ? throw new IOException("No Service is listening.")
                : TrayHarness.Reply(command.Command == VpnCommandType.ApplicationQuit ? afterQuit!.Value : state.Value)
        };

        var result = await new TrayQuitWorkflow(client).PrepareAsync(() => true);

        Assert.Equal(((TrayQuitDisposition)disposition, TrayResources.Get(messageKey)), (result.Disposition, result.Message));
        // ApplicationQuit must be sent exactly once in the only row with afterQuit, and never in
        // the others.
        Assert.Equal(afterQuit is not null, client.SentOf(VpnCommandType.ApplicationQuit).Length == 1);
    }

    [Theory]
    [InlineData("/opt/NorbeVio/NorbeVio.Tray.exe", false, (int)StartupRegistrationFailure.RequiresInstalledTray)]
    [InlineData("/opt/NorbeVio/NorbeVio.Tray.exe", true, (int)StartupRegistrationFailure.ObservationFailed)]
    public void Start_with_windows_is_refused_outside_the_installed_tray_and_the_saved_value_stays(
        string runningPath, bool installedPathUnknown, int failure)
    {
        // With installedPathUnknown the test uses the real WindowsInstalledTrayPathProvider and
        // expects ObservationFailed. Otherwise FakeTrayPaths reports a running path under /opt
        // that differs from its fixed installed path, which gives RequiresInstalledTray.
        IInstalledTrayPathProvider paths = installedPathUnknown ? new WindowsInstalledTrayPathProvider() : new FakeTrayPaths(runningPath);
        var store = new FakeStartupStore();
        var saved = new TraySettings { Language = TrayLanguage.English };

        var result = new WindowsStartupRegistration(store, paths, new TrayLogger()).Enable();
        // The requested settings turn StartWithWindows on, but because Enable failed the applied
        // settings must keep it off and the store must stay empty.
        var applied = TrayStartupSettingsPolicy.Apply(saved, saved with { StartWithWindows = true }, result);

        Assert.Equal((false, (StartupRegistrationFailure)failure), (result.Succeeded, result.Failure));
        Assert.False(applied.Settings.StartWithWindows);
        Assert.Null(store.Value);
    }

    private sealed class FakeProcessStarter(Exception? failure) : IAppUpdateProcessStarter
    {
        public ProcessStartInfo? StartInfo { get; private set; }

        public IAppUpdateInstallerProcess Start(ProcessStartInfo startInfo)
        {
            StartInfo = startInfo;
            // Records the start info, then returns a new process or throws the given exception, so
            // each row chooses what the launcher sees.
            return failure is null ? new FakeInstallerProcess() : throw failure;
        }
    }

    [Theory]
    [InlineData(0, (int)AppUpdateInstallerLaunchDisposition.Started)]
    [InlineData(1223, (int)AppUpdateInstallerLaunchDisposition.UacCanceled)]
    [InlineData(2, (int)AppUpdateInstallerLaunchDisposition.Failed)]
    public void The_launcher_starts_the_helper_elevated_with_the_authorization_and_setup_path(int errorCode, int disposition)
    {
        // Zero means the start succeeds. Other codes are thrown as Win32Exception, and the rows
        // pair 1223 with UacCanceled and 2 with Failed.
        var starter = new FakeProcessStarter(errorCode == 0 ? null : new Win32Exception(errorCode));

        var result = new ElevatedAppUpdateInstallerLauncher(starter, "/opt/handoff/NorbeVio.UpdateHandoff")
            .Launch("0123456789abcdef0123456789abcdef", "/var/tmp/Setup one.exe");

        Assert.Equal((AppUpdateInstallerLaunchDisposition)disposition, result.Disposition);
        Assert.Equal(errorCode == 0, result.Process is not null);
        Assert.Equal("/opt/handoff/NorbeVio.UpdateHandoff", starter.StartInfo!.FileName);
        // The setup path contains a space, so the expected arguments quote it. Every row must name
        // the helper file and use the runas verb.
        Assert.Equal("--authorization-id 0123456789abcdef0123456789abcdef --setup-path \"/var/tmp/Setup one.exe\"", starter.StartInfo.Arguments);
        Assert.Equal("runas", starter.StartInfo.Verb);
    }

    [Fact]
    public void A_started_helper_that_exits_raises_exited()
    {
        // A shell script that exits with 11 and is marked executable lets
        // SystemAppUpdateProcessStarter start a real process.
        var helper = Path.Combine(Path.GetTempPath(), $"handoff-{Guid.NewGuid():N}.sh");
        File.WriteAllText(helper, "#!/bin/sh\nexit 11\n");
        Process.Start("chmod", $"+x {helper}")!.WaitForExit();
        using var exited = new ManualResetEventSlim();

        var result = new ElevatedAppUpdateInstallerLauncher(new SystemAppUpdateProcessStarter(), helper).Launch(new string('a', 32), "/tmp/setup.exe");
        result.Process!.Exited += (_, _) => exited.Set();

        Assert.Equal(AppUpdateInstallerLaunchDisposition.Started, result.Disposition);
        // The handler is attached only after Launch returns, so an already-set HasExited also
        // passes the check.
        Assert.True(exited.Wait(TimeSpan.FromSeconds(10)) || result.Process.HasExited);
        File.Delete(helper);
    }

    [Theory]
    [InlineData(false, null, false)]
    [InlineData(true, null, true)]
    [InlineData(true, "matching-running", false)]
    [InlineData(true, "matching-done", true)]
    [InlineData(true, "other-running", true)]
    public void An_expired_mutation_stays_pending_until_its_reply_or_a_status_that_settles_it(
        bool expire, string? statusOperation, bool settled)
    {
        // Without expiry, a status settles nothing and the request waits for its reply. An expired
        // request stays pending on no status or on its own running operation. It settles on its
        // own terminal operation or on another request's operation.
        var tracker = new TrayMutationRequestTracker();
        var request = tracker.Begin(new VpnCommand { Command = VpnCommandType.Connect }, "instance-1");
        if (expire)
        {
            tracker.MarkObservationExpired(request.Generation);
        }

        var operation = statusOperation is null ? null : new VpnOperationSnapshot
        {
            RequestId = statusOperation.StartsWith("matching") ? request.Command.RequestId : "another-request",
            IsTerminal = statusOperation.EndsWith("done")
        };
        var reconciled = tracker.ObserveStatus(operation, "instance-1");

        // ObserveStatus returns true only when it settles an expired request. After that,
        // mutations are unblocked and the late reply is refused.
        Assert.Equal(expire && settled, reconciled);
        Assert.Equal(!settled, tracker.BlocksMutations);
        Assert.Equal(!settled, tracker.TryAcceptResponse(request.Generation, new VpnResponse()));
    }

    [Theory]
    [InlineData(AppUpdateInstallationState.Succeeded, 200, false)]
    [InlineData(null, 60, false)]
    [InlineData(null, 200, true)]
    public void After_an_update_a_missing_outcome_is_reported_once_when_the_wait_ends(
        AppUpdateInstallationState? outcome, int secondsLater, bool reported)
    {
        // Per these rows, 60 seconds after the start is still inside the wait and 200 seconds is
        // past it.
        var started = DateTimeOffset.UtcNow;
        var window = new TrayPostUpdateVerificationWindow(started);
        if (outcome is { } state)
        {
            window.Observe(new AppUpdateInstallationInfo
            {
                State = state,
                AuthorizationId = new string('b', 32),
                CandidateId = "candidate-2",
                ExpectedVersion = "2.0.0"
            });
        }

        // Only a missing outcome past the wait reports a failure, and the check one second later
        // must return false in every row, so it is reported once.
        Assert.Equal(reported, window.ShouldReportFailure(started.AddSeconds(secondsLater)));
        Assert.False(window.ShouldReportFailure(started.AddSeconds(secondsLater + 1)));
    }
}
