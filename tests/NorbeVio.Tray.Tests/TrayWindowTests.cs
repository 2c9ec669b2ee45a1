/*
 * Checks the tray window's behaviour against a fake service whose replies are built per command by
 * a lambda. The lambda often keeps state in a captured local that commands such as Connect, Login
 * or UpdateServers change, so later status polls report the new state. Each test raises a window
 * event, pumps until a visible effect appears, and asserts on controls read by field name, on sent
 * commands, on message boxes or on the exit flag. The language tests write the settings file and
 * switch the shared language, so they reset both in finally blocks.
 */
using NorbeVio.Shared.Ipc;
using NorbeVio.Shared.Models;

namespace NorbeVio.Tray.Tests;

/// <summary>The window's jobs, run through TrayApplicationContext with a fake Service.</summary>
public sealed class TrayWindowTests
{
    [Fact]
    public void Start_without_a_service_shows_it_is_unavailable_and_keeps_polling()
    {
        // This overload passes no reply function. Waiting for three Status commands shows that
        // polling goes on while the unavailable message is shown and the window stays visible.
        TrayHarness.Run(tray =>
        {

            tray.Pump(() => tray.Client.SentOf(VpnCommandType.Status).Length >= 3);

            Assert.Equal(TrayResources.Get("ErrorServiceUnavailable"), tray.Message);
            Assert.True(tray.Form.Visible);
        });
    }

    [Theory]
    [InlineData(DialogResult.Yes, true)]
    [InlineData(DialogResult.No, false)]
    public void Quit_while_connected_asks_first_and_only_yes_disconnects_and_exits(DialogResult answer, bool exits)
    {
        // The captured state flips to Disconnected only when ApplicationQuit arrives, so the
        // status the tray sees changes only if it actually sends that command.
        var state = VpnConnectionState.Connected;
        TrayHarness.Run(command =>
        {
            if (command.Command == VpnCommandType.ApplicationQuit)
            {
                state = VpnConnectionState.Disconnected;
            }

            return TrayHarness.Reply(state);
        }, tray =>
        {
            tray.Pump(() => tray.Field<Label>("_stateLabel").Text == TrayResources.Get("StateProtected"));
            // Set before QuitRequested so that the confirmation box returns this answer.
            tray.MessageBoxAnswer = answer;

            tray.Raise("QuitRequested", EventArgs.Empty);
            // Counts the Status polls sent so far. For No, seeing more than two further polls
            // shows the tray kept running after the box closed.
            var polls = tray.Client.SentOf(VpnCommandType.Status).Length;
            tray.Pump(() => tray.MessageBoxes.Count == 1 && (exits ? tray.Exited : tray.Client.SentOf(VpnCommandType.Status).Length > polls + 2));

            Assert.Equal(TrayResources.Get("QuitConfirmConnected"), tray.MessageBoxes[0]);
            // Yes must send exactly one ApplicationQuit and exit; No sends none and keeps running.
            Assert.Equal(exits, tray.Client.SentOf(VpnCommandType.ApplicationQuit).Length == 1);
            Assert.Equal(exits, tray.Exited);
        });
    }

    /// <summary>
    /// Active enables the button with the normal disconnected message. SubscriptionInactive keeps
    /// the Connect caption but disables the button and shows the subscription error. LoggedOut
    /// disables it and changes the caption to ask for login first.
    /// </summary>
    [Theory]
    [InlineData(AccountConnectionState.Active, true, "StatusDisconnected", "CaptionConnect")]
    [InlineData(AccountConnectionState.SubscriptionInactive, false, "ErrorSubscriptionInactive", "CaptionConnect")]
    [InlineData(AccountConnectionState.LoggedOut, false, "StatusDisconnected", "CaptionLoginFirst")]
    public void Connect_is_offered_only_to_a_paid_account_and_an_unpaid_one_is_told_why(
        AccountConnectionState account, bool canConnect, string messageKey, string captionKey)
    {
        // Every command, Status included, gets the same disconnected reply with the row's account
        // state.
        TrayHarness.Run(_ => TrayHarness.Reply(VpnConnectionState.Disconnected, account), tray =>
        {

            tray.Pump(() => tray.Message == TrayResources.Get(messageKey));

            Assert.Equal(canConnect, tray.Field<Control>("_connectButton").Enabled);
            Assert.Equal(TrayResources.Get(captionKey), tray.Field<Control>("_connectButton").Text);
        });
    }

    [Fact]
    public void Toggle_connects_and_disconnects_with_a_tracked_request_and_the_window_follows_the_state()
    {
        var state = VpnConnectionState.Disconnected;
        TrayHarness.Run(command =>
        {
            // Connect and Disconnect move the captured state, and every reply echoes the command's
            // RequestId.
            state = command.Command switch
            {
                VpnCommandType.Connect => VpnConnectionState.Connected,
                VpnCommandType.Disconnect => VpnConnectionState.Disconnected,
                _ => state
            };
            return TrayHarness.Reply(state) with { RequestId = command.RequestId };
        }, tray =>
        {
            tray.Pump(() => tray.Field<Control>("_connectButton").Enabled);

            tray.Raise("ToggleRequested", EventArgs.Empty);
            tray.Pump(() => tray.State == TrayResources.Get("StateProtected"));
            Assert.Equal(TrayResources.Get("CaptionDisconnect"), tray.Field<Control>("_connectButton").Text);

            tray.Raise("ToggleRequested", EventArgs.Empty);
            tray.Pump(() => tray.State == TrayResources.Get("StateDisconnected"));
            // Every Connect and Disconnect must carry a 32-character RequestId; a null id fails
            // because its length compares as null.
            Assert.All(tray.Client.Sent.Where(c => c.Command is VpnCommandType.Connect or VpnCommandType.Disconnect),
                command => Assert.Equal(32, command.RequestId?.Length));
        });
    }

    /// <summary>
    /// Empty email and password give the credentials-required code, and a wrong password gives the
    /// invalid-credentials code; each code maps to its own message key.
    /// </summary>
    [Theory]
    [InlineData("", "", VpnErrorCodes.CredentialsRequired, "ErrorCredentialsRequired")]
    [InlineData("kari@example.test", "wrong", VpnErrorCodes.InvalidCredentials, "ErrorInvalidCredentials")]
    public void A_refused_login_shows_the_services_reason(string email, string password, string errorCode, string messageKey)
    {
        // Only Login fails, with the row's error code; every other reply stays logged out and
        // successful.
        TrayHarness.Run(command => command.Command == VpnCommandType.Login
            ? TrayHarness.Reply(VpnConnectionState.Disconnected, AccountConnectionState.LoggedOut, success: false, errorCode: errorCode)
            : TrayHarness.Reply(VpnConnectionState.Disconnected, AccountConnectionState.LoggedOut), tray =>
        {
            // Waiting for a first Status keeps the login from being raised before the tray has
            // polled the service.
            tray.Pump(() => tray.Client.SentOf(VpnCommandType.Status).Length > 0);

            tray.Raise("LoginRequested", new LoginRequestedEventArgs(email, password));

            tray.Pump(() => tray.Message == TrayResources.Get(messageKey));
            var login = Assert.Single(tray.Client.SentOf(VpnCommandType.Login));
            // The credentials reach the service unchanged, empty strings included.
            Assert.Equal((email, password), (login.Email, login.Password));
        });
    }

    [Fact]
    public void Login_shows_the_account_and_logout_returns_to_the_login_form()
    {
        // Login sets the account to Active and Logout sets it to LoggedOut, and every later Status
        // reports the current value.
        var account = AccountConnectionState.LoggedOut;
        TrayHarness.Run(command =>
        {
            account = command.Command switch
            {
                VpnCommandType.Login => AccountConnectionState.Active,
                VpnCommandType.Logout => AccountConnectionState.LoggedOut,
                _ => account
            };
            return TrayHarness.Reply(VpnConnectionState.Disconnected, account);
        }, tray =>
        {
            tray.Pump(() => tray.Shown("_loginButton"));

            tray.Raise("LoginRequested", new LoginRequestedEventArgs("kari@example.test", "secret"));
            tray.Pump(() => tray.Shown("_logoutButton") && !tray.Shown("_loginButton"));
            Assert.Equal(TrayResources.Format("AccountSignedInAs", "kari@example.test"), tray.Field<Label>("_accountLabel").Text);
            // Some command sent after sign-in carries tray-login in RequestedBy, and the test
            // waits for it before logging out.
            tray.Pump(() => tray.Client.Sent.Any(c => c.RequestedBy == "tray-login"));

            tray.Raise("LogoutRequested", EventArgs.Empty);
            tray.Pump(() => tray.Shown("_loginButton") && !tray.Shown("_logoutButton"));
        });
    }

    [Fact]
    public void Servers_refresh_and_the_picker_shows_the_selection_the_service_reports()
    {
        // Starts with only the first harness server and Oslo selected. UpdateServers swaps in the
        // full list, and SelectServer replaces the selection with its ServerId.
        var servers = TrayHarness.Servers.Take(1).ToArray();
        var selected = "oslo";
        TrayHarness.Run(command =>
        {
            if (command.Command == VpnCommandType.UpdateServers)
            {
                servers = TrayHarness.Servers;
            }

            selected = command.Command == VpnCommandType.SelectServer ? command.ServerId! : selected;
            return TrayHarness.Reply(VpnConnectionState.Disconnected, servers: servers, selectedServerId: selected);
        }, tray =>
        {
            var picker = tray.Field<ComboBox>("_serverBox");
            // The picker shows display names, so the reported id oslo appears as Oslo.
            tray.Pump(() => picker.Items.Count == 1 && (string)picker.SelectedItem == "Oslo");

            tray.Raise("UpdateServersRequested", EventArgs.Empty);
            // The count in the message is the size of the new list, two.
            tray.Pump(() => picker.Items.Count == 2 && tray.Message == TrayResources.Format("ResponseServersUpdated", 2));
            // Raised with the server id string; the picker is then expected to follow the
            // selection that the service reports back.
            tray.Raise("ServerSelected", "bergen");

            tray.Pump(() => (string)picker.SelectedItem == "Bergen");
            Assert.Equal("bergen", Assert.Single(tray.Client.SentOf(VpnCommandType.SelectServer)).ServerId);
        });
    }

    /// <summary>
    /// By index into the array below, signal 0 is the show-window event, 1 the update shutdown and
    /// 2 the uninstall shutdown.
    /// </summary>
    [Theory]
    [InlineData(0)]
    [InlineData(1)]
    [InlineData(2)]
    public void Installer_signals_show_the_window_or_end_the_tray_and_uninstall_removes_the_startup_entry(int signal)
    {
        TrayHarness.Run(_ => TrayHarness.Reply(VpnConnectionState.Disconnected), tray =>
        {
            // Seeds a startup entry with the quoted canonical tray path as a string value, so that
            // its removal can be observed.
            tray.StartupStore.Value = new StartupRegistrationValue(
                WindowsStartupRegistration.QuoteExecutablePath(new FakeTrayPaths("").GetCanonicalInstalledTrayPath()),
                StartupRegistrationValueKind.String);
            tray.Pump(() => tray.Form.Visible);
            // Minimizing first lets the show signal be seen restoring the window to Normal.
            tray.Form.WindowState = FormWindowState.Minimized;

            new[] { tray.ShowWindow, tray.UpdateShutdown, tray.UninstallShutdown }[signal].Set();

            tray.Pump(() => signal == 0 ? tray.Form.WindowState == FormWindowState.Normal : tray.Exited);
            // Only the uninstall shutdown clears the startup entry; the update shutdown exits but
            // leaves the entry in place.
            Assert.Equal(signal == 2, tray.StartupStore.Value is null);
        });
    }

    /// <summary>
    /// English gets the unsupported-version detail and Norwegian Bokmål the stale-policy detail, so
    /// each note is measured in its own language.
    /// </summary>
    [Theory]
    [InlineData(AppVersionSupportState.Unsupported, TrayLanguage.English, "DetailUpdateRequired")]
    [InlineData(AppVersionSupportState.Stale, TrayLanguage.NorwegianBokmal, "DetailSupportPolicyStale")]
    public void An_unsupported_version_shows_the_whole_note_under_connect(
        AppVersionSupportState support, string language, string detailKey)
    {
        try
        {
            var reply = TrayHarness.Reply(VpnConnectionState.Disconnected);
            // Every reply carries the same status, with only AppVersionSupport overridden.
            reply = reply with { Status = reply.Status with { AppVersionSupport = support } };
            TrayHarness.Run(_ => reply, tray =>
            {
                tray.Raise("LanguageRequested", new LanguageRequestedEventArgs(language));
                var detail = tray.Field<Label>("_detailLabel");
                tray.Pump(() => tray.Shown("_detailLabel") && detail.Text == TrayResources.Get(detailKey));

                using var graphics = detail.CreateGraphics();
                // Measures the detail text wrapped at the label's width; a height greater than the
                // label's means the note is clipped.
                var needed = graphics.MeasureString(detail.Text, detail.Font, detail.Width);
                Assert.True(needed.Height <= detail.Height, $"'{detail.Text}' needs {needed.Height} px; the label has {detail.Height}.");
                // The account label must start at or below the detail label's bottom edge, so the
                // two do not overlap.
                Assert.True(tray.Field<Control>("_accountLabel").Top >= detail.Bottom);
            });
        }
        finally
        {
            // Saving default settings and applying English undoes the language choice the test
            // persisted, so later tests start in English.
            new TraySettingsStore(new TrayLogger()).Save(new TraySettings());
            TrayLanguage.Apply(TrayLanguage.English);
        }
    }

    [Fact]
    public void Switching_to_norwegian_retexts_the_window_at_once_and_a_restart_keeps_it()
    {
        try
        {
            TrayHarness.Run(_ => TrayHarness.Reply(VpnConnectionState.Disconnected), tray =>
            {
                tray.Pump(() => tray.State == TrayResources.Get("StateDisconnected"));

                tray.Raise("LanguageRequested", new LanguageRequestedEventArgs("nb-NO"));

                // Asserted straight after the event without pumping, so the window must be
                // retexted at once rather than on a later poll.
                Assert.Equal("Avslutt", tray.Field<Button>("_quitButton").Text);
                Assert.Equal("Ikke beskyttet", tray.State);
                // A fresh settings store reading Norwegian shows the choice was persisted and
                // survives a restart.
                Assert.Equal(TrayLanguage.NorwegianBokmal, new TraySettingsStore(new TrayLogger()).Load().Language);
            });
        }
        finally
        {
            new TraySettingsStore(new TrayLogger()).Save(new TraySettings());
            TrayLanguage.Apply(TrayLanguage.English);
        }
    }
}
