/*
 * Builds the main window and keeps it in step with the Service. The constructor creates every
 * control once and wires each click or selection to a request event, so the window itself never
 * acts on a request. ApplyStatus and ApplyUpdate push state in, switch controls on or off through
 * SetShown and then rerun LayoutContent, which stacks the visible controls top to bottom and sizes
 * the window from the result. One stopwatch drives a timer that animates the state colour and the
 * update card's attention pulse. The nested StatusDot and ConnectButton paint themselves from that
 * shared colour and the window's DPI.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using NorbeVio.Shared.Models;

namespace NorbeVio.Tray;

/// <summary>
/// The main window: state and connect button, sign-in or account, servers, the update card and the
/// language, settings and quit actions. It only raises requests; TrayApplicationContext carries them out.
/// </summary>
internal sealed class MainForm : Form
{
    /// <summary>
    /// In logical pixels at the baseline DPI. S() scales this and every other layout number.
    /// </summary>
    private const int ContentWidth = 380;
    private const int Gap = 10;

    /// <summary>
    /// Measured once in the constructor. Every S() call and the nested controls' geometry use this
    /// value.
    /// </summary>
    private readonly int _dpi;
    /// <summary>
    /// Stays zero if registration failed, and WndProc ignores zero.
    /// </summary>
    private readonly int _taskbarButtonCreatedMessage;
    /// <summary>
    /// The single time base, in milliseconds, for the colour transition, the attention pulse and
    /// painting.
    /// </summary>
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    /// <summary>
    /// Holds the animated state colour. Both custom controls sample it each time they paint.
    /// </summary>
    private readonly TrayColorTransition _stateColor;
    /// <summary>
    /// Runs only while something animates. Animate stops it once both the colour and the pulse are
    /// done.
    /// </summary>
    private readonly System.Windows.Forms.Timer _animationTimer;
    private readonly PictureBox _logo;
    private readonly ComboBox _languageBox;
    private readonly StatusDot _statusDot;
    private readonly Label _stateLabel;
    private readonly ConnectButton _connectButton;
    private readonly Label _detailLabel;
    private readonly Label _emailLabel;
    private readonly TextBox _emailBox;
    private readonly Label _passwordLabel;
    private readonly TextBox _passwordBox;
    private readonly Button _loginButton;
    private readonly Label _accountLabel;
    private readonly Button _logoutButton;
    private readonly ComboBox _serverBox;
    private readonly Button _updateServersButton;
    private readonly Panel _updateCard;
    private readonly Label _updateTitle;
    private readonly Label _updateMessage;
    private readonly Button _downloadButton;
    private readonly Button _installButton;
    private readonly Button _laterButton;
    private readonly Button _viewButton;
    private readonly Button _checkForUpdatesButton;
    private readonly Button _settingsButton;
    private readonly Button _quitButton;
    private readonly Label _messageLabel;
    /// <summary>
    /// Controls switched off through SetShown. Layout checks this set rather than Visible, because
    /// Visible reads false for every control until the form itself is shown. A control that never
    /// goes through SetShown is always laid out.
    /// </summary>
    private readonly HashSet<Control> _hidden = new();
    /// <summary>
    /// Index-aligned with the server box items while the list is non-empty. The selection handler
    /// maps an item index back to a server id through it.
    /// </summary>
    private IReadOnlyList<ServerEndpoint> _servers = Array.Empty<ServerEndpoint>();
    /// <summary>
    /// These four hold the last ApplyUpdate arguments, so ApplyLocalization can rerun it with the
    /// same inputs.
    /// </summary>
    private AppUpdateInfo _update = AppUpdateInfo.Unknown();
    private bool _showUpdateCard;
    private bool _isUpdateDeferred;
    private bool _isUpdateBusy;
    /// <summary>
    /// The pulse level and its start time. Animate resets the level to None once the pulse has run
    /// its length.
    /// </summary>
    private TrayUpdateAttentionLevel _attention;
    private long _attentionStartedAt;

    public MainForm(Image horizontalLogo, Image connectArtwork, Icon windowIcon, string activeLanguage)
    {
        using (var graphics = CreateGraphics())
        {
            // Floored at the baseline, so a reading below it never shrinks the layout.
            _dpi = Math.Max(TrayDpiLayout.BaselineDpi, (int)Math.Round(graphics.DpiX));
        }

        try
        {
            // Returns the shell's message id for a taskbar button being created. WndProc turns
            // that message into the TaskbarButtonCreated event.
            _taskbarButtonCreatedMessage = RegisterWindowMessage("TaskbarButtonCreated");
        }
        catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException)
        {
            // No Windows shell: the taskbar overlay falls back to the Shown event.
        }

        Text = "NorbeVio";
        Icon = windowIcon;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        // Lets the content scroll if the window ends up smaller than its content, for example
        // after OnLoad fits it to the working area.
        AutoScroll = true;
        BackColor = TrayVisualStyle.Background;
        ForeColor = TrayVisualStyle.Text;
        // Set before the labels are created, because they copy this Font as it stands.
        Font = new Font("Segoe UI", 10F);

        // The colour starts from the neutral state and is later retargeted from ApplyStatus.
        _stateColor = new TrayColorTransition(
            TrayVisualPresentation.GetStateColor(TrayVisualState.Neutral),
            TrayVisualStyle.StateTransitionMilliseconds);
        _animationTimer = new System.Windows.Forms.Timer { Interval = TrayVisualStyle.AnimationFrameMilliseconds };
        _animationTimer.Tick += (_, _) => Animate();

        _logo = new PictureBox { Image = horizontalLogo, SizeMode = PictureBoxSizeMode.Zoom };
        _languageBox = CreateComboBox();
        _languageBox.Items.AddRange(new object[] { "English", "Norsk bokmål" });
        // Index 1 means Bokmål and anything else English. This depends on the item order added
        // just above and matches the mapping in ApplyLocalization.
        _languageBox.SelectionChangeCommitted += (_, _) => LanguageRequested?.Invoke(
            this,
            new LanguageRequestedEventArgs(_languageBox.SelectedIndex == 1 ? TrayLanguage.NorwegianBokmal : TrayLanguage.English));
        _statusDot = new StatusDot(this);
        _stateLabel = CreateLabel(new Font("Segoe UI Semibold", 14F, FontStyle.Bold), TrayVisualStyle.Text);
        _connectButton = new ConnectButton(this, connectArtwork);
        _connectButton.Click += (_, _) => ToggleRequested?.Invoke(this, EventArgs.Empty);
        _detailLabel = CreateLabel(Font, TrayVisualStyle.MutedText);
        _detailLabel.TextAlign = ContentAlignment.MiddleCenter;
        _emailLabel = CreateLabel(Font, TrayVisualStyle.MutedText);
        _emailBox = CreateTextBox();
        _passwordLabel = CreateLabel(Font, TrayVisualStyle.MutedText);
        _passwordBox = CreateTextBox();
        _passwordBox.UseSystemPasswordChar = true;
        // The email is trimmed; the password is passed exactly as typed.
        _loginButton = CreateButton(primary: true, () => LoginRequested?.Invoke(
            this,
            new LoginRequestedEventArgs(_emailBox.Text.Trim(), _passwordBox.Text)));
        _accountLabel = CreateLabel(Font, TrayVisualStyle.MutedText);
        _logoutButton = CreateButton(primary: false, () => LogoutRequested?.Invoke(this, EventArgs.Empty));
        _serverBox = CreateComboBox();
        _serverBox.SelectionChangeCommitted += (_, _) =>
        {
            // With an empty list, the only item is the placeholder text, and this range check
            // keeps it from raising ServerSelected.
            if (_serverBox.SelectedIndex >= 0 && _serverBox.SelectedIndex < _servers.Count)
            {
                ServerSelected?.Invoke(this, _servers[_serverBox.SelectedIndex].Id);
            }
        };
        _updateServersButton = CreateButton(primary: false, () => UpdateServersRequested?.Invoke(this, EventArgs.Empty));
        _updateCard = new Panel { BackColor = TrayVisualStyle.Surface, Visible = false };
        _updateCard.Paint += (_, e) => PaintCardBorder(e.Graphics);
        _updateTitle = CreateLabel(new Font("Segoe UI Semibold", 11F, FontStyle.Bold), TrayVisualStyle.Text);
        _updateMessage = CreateLabel(Font, TrayVisualStyle.MutedText);
        _downloadButton = CreateButton(primary: true, () => DownloadUpdateRequested?.Invoke(this, EventArgs.Empty));
        _installButton = CreateButton(primary: true, () => InstallUpdateRequested?.Invoke(this, EventArgs.Empty));
        _laterButton = CreateButton(primary: false, () => LaterUpdateRequested?.Invoke(this, EventArgs.Empty));
        _viewButton = CreateButton(primary: false, () => ViewUpdateRequested?.Invoke(this, EventArgs.Empty));
        // The card's children use coordinates relative to the card, which is why LayoutContent
        // places them from its padding and not from the window edge.
        _updateCard.Controls.AddRange(new Control[]
        {
            _updateTitle, _updateMessage, _downloadButton, _installButton, _laterButton, _viewButton
        });
        _checkForUpdatesButton = CreateButton(primary: false, () => CheckForUpdatesRequested?.Invoke(this, EventArgs.Empty));
        _settingsButton = CreateButton(primary: false, () => SettingsRequested?.Invoke(this, EventArgs.Empty));
        _quitButton = CreateButton(primary: false, () => QuitRequested?.Invoke(this, EventArgs.Empty));
        _messageLabel = CreateLabel(Font, TrayVisualStyle.SubtleText);

        Controls.AddRange(new Control[]
        {
            _logo, _languageBox, _statusDot, _stateLabel, _connectButton, _detailLabel,
            _emailLabel, _emailBox, _passwordLabel, _passwordBox, _loginButton, _accountLabel, _logoutButton,
            _serverBox, _updateServersButton, _updateCard, _checkForUpdatesButton, _settingsButton, _quitButton,
            _messageLabel
        });
        // Pressing Enter in the form clicks the login button.
        AcceptButton = _loginButton;
        // This sets every button text and ends in ApplyUpdate, which runs LayoutContent, so the
        // window is laid out before it is first shown.
        ApplyLocalization(activeLanguage);
    }

    public event EventHandler? ToggleRequested;
    public event EventHandler<LoginRequestedEventArgs>? LoginRequested;
    public event EventHandler? LogoutRequested;
    public event EventHandler<string>? ServerSelected;
    public event EventHandler? SettingsRequested;
    public event EventHandler? UpdateServersRequested;
    public event EventHandler? CheckForUpdatesRequested;
    public event EventHandler? DownloadUpdateRequested;
    public event EventHandler? InstallUpdateRequested;
    public event EventHandler? LaterUpdateRequested;
    public event EventHandler? ViewUpdateRequested;
    public event EventHandler<LanguageRequestedEventArgs>? LanguageRequested;
    public event EventHandler? QuitRequested;
    public event EventHandler? TaskbarButtonCreated;

    /// <summary>
    /// Converts logical pixels to device pixels at this window's DPI.
    /// </summary>
    private int S(int logicalPixels) => TrayDpiLayout.Scale(logicalPixels, _dpi);

    /// <summary>
    /// Applies one Service status snapshot. It resolves how the state looks, updates captions and
    /// enablement, shows the login or account panel, refreshes the server picker without rebuilding
    /// it unless it changed, and then relays out. While isBusy is true, every action here except
    /// the connect toggle is disabled; the toggle is left to TrayConnectPolicy.
    /// </summary>
    public void ApplyStatus(
        VpnStatusSnapshot status,
        IReadOnlyList<ServerEndpoint> servers,
        string? selectedServerId,
        ServerEndpoint? selectedServer,
        bool isBusy,
        string displayMessage)
    {
        var visual = TrayVisualPresentation.Resolve(status, isBusy);
        var stateColor = TrayVisualPresentation.GetStateColor(visual.State);
        // The transition is retargeted only when the target colour changes. Repeated snapshots in
        // the same state therefore do not restart the fade.
        if (stateColor != _stateColor.Target)
        {
            _stateColor.Retarget(stateColor, _clock.ElapsedMilliseconds);
            _animationTimer.Start();
        }

        _stateLabel.Text = TrayResources.Get(visual.StateResourceKey);
        _connectButton.Text = TrayResources.Get(visual.ConnectCaptionResourceKey);
        // Without a device id, the policy is told that no persisted identity can be recovered.
        _connectButton.Enabled = TrayConnectPolicy.CanToggle(
            status.State,
            status.Account,
            status.AppVersionSupport,
            isBusy,
            hasServer: selectedServer is not null,
            canRecoverPersistedIdentity: !string.IsNullOrWhiteSpace(status.DeviceId));
        // The detail line is shown only when the policy returns a key; otherwise it is hidden and
        // takes no space.
        var detailKey = TrayConnectPolicy.GetBlockedDetailResourceKey(status.State, status.AppVersionSupport);
        _detailLabel.Text = detailKey is null ? string.Empty : TrayResources.Get(detailKey);
        SetShown(visual.ShowLoginPanel, _emailLabel, _emailBox, _passwordLabel, _passwordBox, _loginButton);
        SetShown(visual.ShowAccountPanel, _accountLabel, _logoutButton);
        SetShown(detailKey is not null, _detailLabel);

        // Whenever the login panel is hidden, for example after signing in, the typed password is
        // cleared.
        if (!visual.ShowLoginPanel)
        {
            _passwordBox.Clear();
        }

        _loginButton.Enabled = !isBusy;
        _accountLabel.Text = TrayResources.Format("AccountSignedInAs", status.Account.Email ?? string.Empty);
        _logoutButton.Enabled = !isBusy;

        // The server box items are replaced only when the list of ids and names changed, so an
        // unchanged list keeps its items.
        var serverList = GetServerListUpdate(_servers, servers, selectedServerId, TrayResources.Get("ServersEmpty"));
        if (serverList.RebuildCatalog)
        {
            _servers = serverList.Servers;
            _serverBox.Items.Clear();
            _serverBox.Items.AddRange(_servers.Count == 0
                ? new object[] { serverList.EmptyText }
                : _servers.Select(server => (object)server.Name).ToArray());
        }

        // For example, three servers with the selected id second give index 1. An id not in the
        // list gives -1, meaning nothing is selected. An empty list selects index 0, which is the
        // placeholder text.
        _serverBox.SelectedIndex = serverList.ResetSelection && _servers.Count == 0 ? 0 : serverList.SelectedIndex;
        // The box is disabled when the list is empty, so the placeholder cannot be opened or
        // picked.
        _serverBox.Enabled = !isBusy && _servers.Count > 0;
        _updateServersButton.Enabled = !isBusy;
        _messageLabel.Text = displayMessage;
        _statusDot.Invalidate();
        _connectButton.Invalidate();
        // Runs last, because the SetShown calls above change which rows take space.
        LayoutContent();
    }

    /// <summary>
    /// Applies the update state to the card. Buttons are shown according to the effective state and
    /// whether the update was put off, busy disables them, and the card is relaid out. The
    /// arguments are stored first so a later ApplyLocalization can repeat the call.
    /// </summary>
    public void ApplyUpdate(AppUpdateInfo update, bool showUpdateCard, bool isDeferred, bool isBusy)
    {
        _update = update;
        _showUpdateCard = showUpdateCard;
        _isUpdateDeferred = isDeferred;
        _isUpdateBusy = isBusy;
        var state = update.GetEffectiveState();
        _updateMessage.Text = TrayResponsePresentation.GetAppUpdateMessage(update);
        // Download is also offered after DownloadFailed, which makes it the retry action.
        SetShown(
            !isDeferred && state is AppUpdateState.UpdateAvailable or AppUpdateState.RequiredUpdateAvailable or AppUpdateState.DownloadFailed,
            _downloadButton);
        // Install needs both ReadyToInstall and an accepted authenticity result; either one alone
        // keeps the button hidden.
        SetShown(!isDeferred && state == AppUpdateState.ReadyToInstall && update.HasAcceptedAuthenticity(), _installButton);
        // Later is offered only for an optional update that is available or ready to install.
        SetShown(!isDeferred && !update.Mandatory && state is AppUpdateState.UpdateAvailable or AppUpdateState.ReadyToInstall, _laterButton);
        SetShown(isDeferred, _viewButton);
        // Put off: the card itself is hidden and only its View button stays.
        SetShown(!isDeferred, _updateTitle, _updateMessage);
        // When the update is put off, the card takes the window background, so the lone View
        // button looks free-standing.
        _updateCard.BackColor = isDeferred ? TrayVisualStyle.Background : TrayVisualStyle.Surface;
        // While busy, every update action is disabled, including Check for updates.
        foreach (var button in new[] { _downloadButton, _installButton, _laterButton, _viewButton, _checkForUpdatesButton })
        {
            button.Enabled = !isBusy;
        }

        SetShown(showUpdateCard, _updateCard);
        LayoutContent();
    }

    /// <summary>
    /// Reapplies every fixed caption in the current language. It also clears the server list, so
    /// the next ApplyStatus sees an empty shown list, rebuilds it and reloads the localized
    /// placeholder. The state and connect captions come from ApplyStatus, so they change on its
    /// next call.
    /// </summary>
    public void ApplyLocalization(string language)
    {
        _languageBox.SelectedIndex = language == TrayLanguage.NorwegianBokmal ? 1 : 0;
        _emailLabel.Text = TrayResources.Get("LoginEmail");
        _passwordLabel.Text = TrayResources.Get("LoginPassword");
        _loginButton.Text = TrayResources.Get("ActionLogin");
        _logoutButton.Text = TrayResources.Get("ActionLogout");
        _updateServersButton.Text = TrayResources.Get("ActionUpdateServers");
        _updateTitle.Text = TrayResources.Get("UpdateCardTitle");
        _downloadButton.Text = TrayResources.Get("ActionDownloadUpdate");
        _installButton.Text = TrayResources.Get("ActionInstallUpdate");
        _laterButton.Text = TrayResources.Get("ActionLaterUpdate");
        _viewButton.Text = TrayResources.Get("ActionViewUpdate");
        _checkForUpdatesButton.Text = TrayResources.Get("ActionCheckForUpdates");
        _settingsButton.Text = TrayResources.Get("ActionSettings");
        _quitButton.Text = TrayResources.Get("ActionQuit");
        _servers = Array.Empty<ServerEndpoint>();
        _serverBox.Items.Clear();
        ApplyUpdate(_update, _showUpdateCard, _isUpdateDeferred, _isUpdateBusy);
    }

    /// <summary>
    /// Starts or restarts the border pulse from now and wakes the timer. A minimized window is
    /// restored so the pulse can be seen.
    /// </summary>
    public void RequestUpdateAttention(TrayUpdateAttentionLevel level)
    {
        _attention = level;
        _attentionStartedAt = _clock.ElapsedMilliseconds;
        _animationTimer.Start();
        if (WindowState == FormWindowState.Minimized)
        {
            WindowState = FormWindowState.Normal;
        }
    }

    /// <summary>Works out how the server picker changes when the Service reports its list and selection.</summary>
    internal static TrayServerListUpdate GetServerListUpdate(
        IReadOnlyList<ServerEndpoint> shown,
        IReadOnlyList<ServerEndpoint> servers,
        string? selectedServerId,
        string emptyText)
    {
        // The items are rebuilt when the box is empty, the count differs, or any id or name
        // differs in order. For example, [a:Oslo, b:Bergen] against [a:Oslo, b:Bergen West]
        // rebuilds, while identical pairs keep the items and only move the selection.
        var rebuild = shown.Count == 0 || shown.Count != servers.Count ||
            !shown.Select(server => (server.Id, server.Name)).SequenceEqual(servers.Select(server => (server.Id, server.Name)));
        var selectedIndex = -1;
        // The loop does not stop at a match, so with duplicate ids the last one wins.
        for (var index = 0; index < servers.Count; index++)
        {
            if (string.Equals(servers[index].Id, selectedServerId, StringComparison.Ordinal))
            {
                selectedIndex = index;
            }
        }

        // ResetSelection is true exactly when the selected id was not found.
        return new TrayServerListUpdate(servers, emptyText, selectedIndex, rebuild, selectedIndex < 0);
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // The window is fitted to the working area of the screen it opens on once its size is
        // known.
        Bounds = TrayDpiLayout.ConstrainToWorkingArea(Bounds, Screen.FromControl(this).WorkingArea);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // A user close, such as the title-bar X, only minimizes the window. Other close reasons
        // fall through and close it.
        if (e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            WindowState = FormWindowState.Minimized;
            return;
        }

        base.OnFormClosing(e);
    }

    protected override void WndProc(ref Message m)
    {
        // A zero id means registration failed; the check stops the event from firing for an
        // unrelated message.
        if (_taskbarButtonCreatedMessage != 0 && m.Msg == _taskbarButtonCreatedMessage)
        {
            TaskbarButtonCreated?.Invoke(this, EventArgs.Empty);
        }

        base.WndProc(ref m);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The timer is disposed with the form, so it cannot tick into a disposed window.
            _animationTimer.Dispose();
        }

        base.Dispose(disposing);
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int RegisterWindowMessage(string message);

    private void Animate()
    {
        var now = _clock.ElapsedMilliseconds;
        // The pulse runs for AttentionPulseMilliseconds from the last RequestUpdateAttention.
        var pulsing = _attention != TrayUpdateAttentionLevel.None &&
            now - _attentionStartedAt < TrayVisualStyle.AttentionPulseMilliseconds;
        if (!pulsing)
        {
            // Resetting the level lets PaintCardBorder return to the plain border colour.
            _attention = TrayUpdateAttentionLevel.None;
        }

        _statusDot.Invalidate();
        _connectButton.Invalidate();
        _updateCard.Invalidate();
        // The timer stops only once both the pulse and the colour fade have finished.
        if (!pulsing && _stateColor.IsComplete(now))
        {
            _animationTimer.Stop();
        }
    }

    private void PaintCardBorder(Graphics graphics)
    {
        // A put-off card has no border.
        if (_isUpdateDeferred)
        {
            return;
        }

        var color = TrayVisualStyle.Border;
        if (_attention != TrayUpdateAttentionLevel.None)
        {
            // Progress runs from 0 to 1 over the pulse. For example, 0.1 gives sin(0.4π) > 0,
            // which draws the accent, and 0.3 gives sin(1.2π) < 0, which draws the plain border.
            // The accent therefore shows in the first and third quarters, two flashes.
            var progress = (_clock.ElapsedMilliseconds - _attentionStartedAt) / (double)TrayVisualStyle.AttentionPulseMilliseconds;
            var accent = _attention == TrayUpdateAttentionLevel.Required
                ? TrayVisualPresentation.GetStateColor(TrayVisualState.Transitional)
                : TrayVisualStyle.Primary;
            color = Math.Sin(progress * Math.PI * 4) > 0 ? accent : TrayVisualStyle.Border;
        }

        // The rectangle is inset by 1 and shortened by S(2) on each axis, so the pen's width stays
        // inside the card.
        using var pen = new Pen(color, S(2));
        graphics.DrawRectangle(pen, 1, 1, _updateCard.Width - S(2), _updateCard.Height - S(2));
    }

    private void LayoutContent()
    {
        // The side padding doubles as the top margin, and it is reused as the bottom margin when
        // the client size is set.
        var x = S(TrayVisualStyle.OuterPadding);
        var width = S(ContentWidth);
        var rowHeight = S(TrayVisualStyle.ControlHeight);
        var y = x;
        _logo.Bounds = new Rectangle(x, y, S(160), S(36));
        // The language box is right-aligned in the header row, 150 logical pixels wide.
        _languageBox.Bounds = new Rectangle(x + width - S(150), y + S(4), S(150), rowHeight);
        y += S(36) + S(Gap * 2);
        _statusDot.Bounds = new Rectangle(x, y + S(6), S(16), S(16));
        _stateLabel.Bounds = new Rectangle(x + S(24), y, width - S(24), S(30));
        y += S(30) + S(Gap);
        _connectButton.Bounds = new Rectangle(x, y, width, S(TrayVisualStyle.ConnectAreaHeight));
        y += _connectButton.Height;
        // From here, Place and PlaceTwoColumns return the next y. Each row they skip leaves no
        // gap.
        y = Place(_detailLabel, x, y, width, S(44));
        y += S(Gap);
        y = Place(_emailLabel, x, y, width, S(22));
        y = Place(_emailBox, x, y, width, S(30), S(Gap));
        y = Place(_passwordLabel, x, y, width, S(22));
        y = Place(_passwordBox, x, y, width, S(30), S(Gap));
        y = Place(_loginButton, x, y, width, rowHeight, S(Gap));
        y = PlaceTwoColumns(_accountLabel, _logoutButton, x, y, width, rowHeight);
        y = PlaceTwoColumns(_serverBox, _updateServersButton, x, y, width, rowHeight);
        if (!_hidden.Contains(_updateCard))
        {
            // A put-off card drops its padding, so the View button fills the card's width.
            var padX = _isUpdateDeferred ? 0 : S(TrayVisualStyle.CardPaddingHorizontal);
            var padY = _isUpdateDeferred ? 0 : S(TrayVisualStyle.CardPaddingVertical);
            var inner = width - padX * 2;
            var cardY = Place(_updateTitle, padX, padY, inner, S(24));
            cardY = Place(_updateMessage, padX, cardY, inner, S(44), S(6));
            // Download and Install are shown in different states, so at most one is visible.
            // Whichever it is takes the left column beside Later.
            cardY = PlaceTwoColumns(_hidden.Contains(_downloadButton) ? _installButton : _downloadButton, _laterButton, padX, cardY, inner, rowHeight);
            cardY = Place(_viewButton, padX, cardY, inner, rowHeight, S(Gap));
            // cardY ends after the last row's trailing Gap. Removing one Gap and adding padY makes
            // the bottom padding equal the top whenever a button row ends the card.
            _updateCard.Bounds = new Rectangle(x, y, width, cardY + padY - S(Gap));
            _updateCard.Invalidate();
            y += _updateCard.Height + S(Gap);
        }

        y = Place(_checkForUpdatesButton, x, y, width, rowHeight, S(Gap));
        y = PlaceTwoColumns(_settingsButton, _quitButton, x, y, width, rowHeight);
        y = Place(_messageLabel, x, y, width, S(48));
        // The window is sized to the content's width plus side padding on both sides, and to the
        // last y plus the bottom margin.
        ClientSize = new Size(x * 2 + width, y + x);
    }

    /// <summary>
    /// Sets Visible and records the choice in _hidden, which layout reads.
    /// </summary>
    private void SetShown(bool shown, params Control[] controls)
    {
        foreach (var control in controls)
        {
            control.Visible = shown;
            if (shown)
            {
                _hidden.Remove(control);
            }
            else
            {
                _hidden.Add(control);
            }
        }
    }

    /// <summary>
    /// A hidden control keeps its old bounds, and the y it returns is unchanged, with no gap.
    /// </summary>
    private int Place(Control control, int x, int y, int width, int height, int gapAfter = 0)
    {
        if (_hidden.Contains(control))
        {
            return y;
        }

        control.Bounds = new Rectangle(x, y, width, height);
        return y + height + gapAfter;
    }

    /// <summary>
    /// If either control is hidden, the other takes the full width. If both are hidden, the row
    /// takes no space, because Place is then called on a hidden control.
    /// </summary>
    private int PlaceTwoColumns(Control left, Control right, int x, int y, int width, int height)
    {
        if (_hidden.Contains(left) || _hidden.Contains(right))
        {
            return Place(_hidden.Contains(left) ? right : left, x, y, width, height, S(Gap));
        }

        var margins = TrayDpiLayout.GetTwoColumnHorizontalMargins(S(Gap));
        // Integer halving gives the right column the extra pixel when the width is odd.
        var half = width / 2;
        left.Bounds = new Rectangle(x + margins.LeftOuter, y, half - margins.LeftOuter - margins.LeftInner, height);
        right.Bounds = new Rectangle(x + half + margins.RightInner, y, width - half - margins.RightInner - margins.RightOuter, height);
        return y + height + S(Gap);
    }

    private static Label CreateLabel(Font font, Color color) =>
        new() { AutoSize = false, Font = font, ForeColor = color, BackColor = Color.Transparent };

    private static TextBox CreateTextBox() =>
        new() { BackColor = TrayVisualStyle.SurfaceRaised, ForeColor = TrayVisualStyle.Text, BorderStyle = BorderStyle.FixedSingle };

    private static ComboBox CreateComboBox() =>
        new()
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            FlatStyle = FlatStyle.Flat,
            BackColor = TrayVisualStyle.SurfaceRaised,
            ForeColor = TrayVisualStyle.Text
        };

    /// <summary>
    /// Primary buttons are filled with the accent; the others use the surface colour with a border.
    /// Each click calls the supplied action.
    /// </summary>
    private Button CreateButton(bool primary, Action onClick)
    {
        var button = new Button
        {
            FlatStyle = FlatStyle.Flat,
            BackColor = primary ? TrayVisualStyle.Primary : TrayVisualStyle.Surface,
            ForeColor = primary ? TrayVisualStyle.Background : TrayVisualStyle.Text,
            MinimumSize = new Size(S(TrayVisualStyle.ButtonMinimumWidth), 0),
            UseVisualStyleBackColor = false
        };
        button.FlatAppearance.BorderColor = primary ? TrayVisualStyle.Primary : TrayVisualStyle.Border;
        button.FlatAppearance.MouseOverBackColor = primary ? TrayVisualStyle.PrimaryHover : TrayVisualStyle.SurfaceHover;
        button.FlatAppearance.MouseDownBackColor = primary ? TrayVisualStyle.PrimaryPressed : TrayVisualStyle.SurfacePressed;
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>The small dot beside the state text, in the state colour.</summary>
    private sealed class StatusDot : Control
    {
        private readonly MainForm _owner;

        public StatusDot(MainForm owner)
        {
            _owner = owner;
            // Double-buffered user painting keeps the timer's frame-by-frame repaints from
            // flickering.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
            BackColor = TrayVisualStyle.Background;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var geometry = TrayDpiLayout.GetStatusDotGeometry(ClientSize, _owner._dpi);
            // The colour is sampled from the shared clock at paint time, so every repaint Animate
            // requests moves the fade forward.
            var color = _owner._stateColor.GetValue(_owner._clock.ElapsedMilliseconds);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // The outer ring uses alpha 70 of 255, a translucent halo around the solid inner dot.
            using var ring = new SolidBrush(Color.FromArgb(70, color));
            using var dot = new SolidBrush(color);
            e.Graphics.FillEllipse(ring, geometry.OuterBounds);
            e.Graphics.FillEllipse(dot, geometry.InnerBounds);
        }
    }

    /// <summary>The round connect/disconnect button with its soft glow in the state colour.</summary>
    private sealed class ConnectButton : Control
    {
        private readonly MainForm _owner;
        private readonly Image _artwork;
        private bool _hovered;
        private bool _pressed;

        public ConnectButton(MainForm owner, Image artwork)
        {
            _owner = owner;
            _artwork = artwork;
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
            BackColor = TrayVisualStyle.Background;
            Cursor = Cursors.Hand;
        }

        protected override void OnMouseEnter(EventArgs e) { _hovered = true; Invalidate(); base.OnMouseEnter(e); }

        /// <summary>
        /// Leaving also clears the pressed look, so a release outside the control does not leave it
        /// drawn pressed.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { _hovered = _pressed = false; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnMouseDown(MouseEventArgs e) { _pressed = true; Invalidate(); base.OnMouseDown(e); }

        protected override void OnMouseUp(MouseEventArgs e) { _pressed = false; Invalidate(); base.OnMouseUp(e); }

        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            var dpi = _owner._dpi;
            // The pressed geometry is used only while the button is enabled, so a disabled button
            // never looks pushed.
            var geometry = TrayDpiLayout.GetConnectButtonGeometry(ClientSize, dpi, _pressed && Enabled);
            var color = _owner._stateColor.GetValue(_owner._clock.ElapsedMilliseconds);
            var graphics = e.Graphics;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // The glow width is half the difference between the glow and button widths. The glow
            // layers are drawn only when it is positive.
            var expansion = (geometry.GlowBounds.Width - geometry.Bounds.Width) / 2f;
            if (expansion > 0)
            {
                foreach (var layer in TrayDpiLayout.GetSoftGlowLayers(expansion, _hovered && Enabled, 0))
                {
                    using var glow = new SolidBrush(Color.FromArgb(layer.Alpha, color));
                    var bounds = geometry.Bounds;
                    bounds.Inflate((int)layer.Expansion, (int)layer.Expansion);
                    graphics.FillEllipse(glow, bounds);
                }
            }

            // A disabled button is filled with the window background and not the raised surface.
            using (var surface = new SolidBrush(Enabled ? TrayVisualStyle.Surface : TrayVisualStyle.Background))
            using (var ring = new Pen(color, geometry.BorderWidth))
            using (var innerRing = new Pen(TrayVisualStyle.Border, geometry.InnerBorderWidth))
            {
                graphics.FillEllipse(surface, geometry.Bounds);
                graphics.DrawEllipse(ring, geometry.Bounds);
                graphics.DrawImage(_artwork, geometry.InnerBounds);
                graphics.DrawEllipse(innerRing, geometry.InnerBounds);
            }

            using var format = new StringFormat(StringFormatFlags.NoWrap) { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            // Captions are measured at a fixed 18-point reference size before any shrinking.
            using var measureFont = new Font(Font.FontFamily, 18F, FontStyle.Bold);
            // One line while it stays readable when shrunk to fit; otherwise two balanced lines.
            var caption = TrayDpiLayout.GetFittedPointSize(
                    18F, 1F, graphics.MeasureString(Text, measureFont).Width, geometry.CaptionBounds.Width) >= 12F
                ? Text
                : string.Join(Environment.NewLine, TrayDpiLayout.SplitCaption(Text));
            // The chosen caption is fitted again, this time against the caption box's full size,
            // with a minimum adjusted for DPI rather than the 1-point floor of the one-line test.
            var pointSize = TrayDpiLayout.GetFittedPointSize(
                18F,
                TrayDpiLayout.GetDpiAdjustedMinimumPointSize(9F, dpi),
                graphics.MeasureString(caption, measureFont),
                geometry.CaptionBounds.Size);
            using var font = new Font(Font.FontFamily, pointSize, FontStyle.Bold);
            using var text = new SolidBrush(Enabled ? TrayVisualStyle.Text : TrayVisualStyle.SubtleText);
            // NoWrap means the only line breaks are those SplitCaption inserted.
            graphics.DrawString(caption, font, text, geometry.CaptionBounds, format);
        }
    }
}
