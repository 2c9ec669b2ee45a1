/*
 * Shows the VPN state as a small icon overlaid on the window's taskbar button, using the Windows
 * shell's ITaskbarList3 COM interface. TaskbarOverlayPresentation turns connection states and
 * pending commands into a TaskbarOverlayState and its localized accessible text.
 * TaskbarOverlayLifecycle tracks the wanted state, whether the taskbar button exists, and which
 * state was last pushed. WindowsTaskbarOverlay feeds the form's handle, Shown and
 * TaskbarButtonCreated events into that lifecycle. It calls SetOverlayIcon only when the lifecycle
 * reports that the wanted state is not yet on the button. Callers may set a state at any time; it
 * is held until the button is ready, and pushed again after each new button or handle.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using NorbeVio.Shared.Ipc;
using NorbeVio.Shared.Models;

namespace NorbeVio.Tray;

internal static class TaskbarOverlayPresentation
{
    /// <summary>
    /// Revoked access shows the attention overlay unless the state is Disconnected. For example,
    /// revoked while Connected gives Faulted, but revoked while Disconnected still gives
    /// Disconnected.
    /// </summary>
    public static TaskbarOverlayState FromStatus(VpnStatusSnapshot status)
    {
        return TrayStatusPresentation.IsAccessRevoked(status) &&
               status.State != VpnConnectionState.Disconnected
            ? TaskbarOverlayState.Faulted
            : FromConnectionState(status.State);
    }

    public static TaskbarOverlayState FromConnectionState(VpnConnectionState state)
    {
        // Any unlisted value maps to None, which later becomes a zero icon handle and so removes
        // the overlay.
        return state switch
        {
            VpnConnectionState.Connected => TaskbarOverlayState.Connected,
            VpnConnectionState.Disconnected => TaskbarOverlayState.Disconnected,
            VpnConnectionState.Connecting => TaskbarOverlayState.Connecting,
            VpnConnectionState.Disconnecting => TaskbarOverlayState.Disconnecting,
            VpnConnectionState.Error => TaskbarOverlayState.Faulted,
            _ => TaskbarOverlayState.None
        };
    }

    /// <summary>
    /// Shows where a command is heading before the service reports it, so Connect shows Connecting
    /// at once; any other command keeps the current state's overlay.
    /// </summary>
    public static TaskbarOverlayState ForPendingCommand(
        VpnCommandType command,
        VpnConnectionState currentState)
    {
        return command switch
        {
            VpnCommandType.Connect => TaskbarOverlayState.Connecting,
            VpnCommandType.Disconnect => TaskbarOverlayState.Disconnecting,
            _ => FromConnectionState(currentState)
        };
    }

    /// <summary>
    /// None gets an empty string, matching the zero icon handle sent for it.
    /// </summary>
    public static string GetAccessibleDescription(TaskbarOverlayState state)
    {
        return state switch
        {
            TaskbarOverlayState.Connected => TrayResources.Get("TaskbarVpnConnected"),
            TaskbarOverlayState.Disconnected => TrayResources.Get("TaskbarVpnDisconnected"),
            TaskbarOverlayState.Connecting => TrayResources.Get("TaskbarVpnConnecting"),
            TaskbarOverlayState.Disconnecting => TrayResources.Get("TaskbarVpnDisconnecting"),
            TaskbarOverlayState.Faulted => TrayResources.Get("TaskbarVpnNeedsAttention"),
            _ => string.Empty
        };
    }
}

/// <summary>
/// Holds no window or COM state itself: it only decides whether an apply is needed, so the taskbar
/// call happens once per change and again after any event that may have lost the overlay.
/// </summary>
internal sealed class TaskbarOverlayLifecycle
{
    public TaskbarOverlayState DesiredState { get; private set; } = TaskbarOverlayState.None;
    public bool IsTaskbarButtonReady { get; private set; }
    /// <summary>
    /// A null _appliedState means nothing is known to be on the button, so any wanted state, even
    /// None, counts as different and gets applied.
    /// </summary>
    public bool ShouldApplyCurrentState => IsTaskbarButtonReady && _appliedState != DesiredState;

    private TaskbarOverlayState? _appliedState;

    public void SetState(TaskbarOverlayState state)
    {
        DesiredState = state;
    }

    /// <summary>
    /// A new handle has no taskbar button yet, so applying waits for TaskbarButtonCreated or the
    /// Shown fallback.
    /// </summary>
    public void OnWindowHandleCreated()
    {
        IsTaskbarButtonReady = false;
        _appliedState = null;
    }

    public void OnWindowHandleDestroyed()
    {
        IsTaskbarButtonReady = false;
        _appliedState = null;
    }

    /// <summary>
    /// Clearing the applied state makes the current state go to the new button even if it equals
    /// what the old button showed.
    /// </summary>
    public void OnTaskbarButtonCreated()
    {
        IsTaskbarButtonReady = true;
        _appliedState = null;
    }

    public void OnWindowShown()
    {
        IsTaskbarButtonReady = true;
        _appliedState = null;
    }

    /// <summary>
    /// Called only after SetOverlayIcon succeeded, which ApplyCurrentState tries only while the
    /// button is ready.
    /// </summary>
    public void MarkCurrentStateApplied()
    {
        if (!IsTaskbarButtonReady)
        {
            throw new InvalidOperationException("A taskbar overlay cannot be marked as applied before the taskbar button is ready.");
        }

        _appliedState = DesiredState;
    }

    /// <summary>
    /// Forces the next apply even though the state is unchanged, for example when only the
    /// description text changed.
    /// </summary>
    public void RequestReapply()
    {
        _appliedState = null;
    }
}

internal sealed partial class WindowsTaskbarOverlay : IDisposable
{
    /// <summary>
    /// The five icons are created once here, reused for every apply, and destroyed in Dispose.
    /// </summary>
    private readonly TaskbarOverlayLifecycle _lifecycle = new();
    private readonly MainForm _window;
    private readonly TrayLogger _logger;
    private readonly Icon _connectedIcon;
    private readonly Icon _disconnectedIcon;
    private readonly Icon _connectingIcon;
    private readonly Icon _disconnectingIcon;
    private readonly Icon _faultedIcon;
    private ITaskbarList3? _taskbarList;
    private bool _disposed;
    /// <summary>
    /// GA_ROOT flag for GetAncestor, which asks for the top-level window at the end of the parent
    /// chain.
    /// </summary>
    private const uint GetAncestorRoot = 2;

    public WindowsTaskbarOverlay(MainForm window, TrayLogger logger)
    {
        _window = window;
        _logger = logger;
        _connectedIcon = TrayIconFactory.CreateOverlayIcon(Color.FromArgb(34, 197, 94));
        _disconnectedIcon = TrayIconFactory.CreateOverlayIcon(Color.FromArgb(239, 68, 68));
        _connectingIcon = TrayIconFactory.CreateOverlayIcon(Color.FromArgb(245, 158, 11));
        _disconnectingIcon = TrayIconFactory.CreateOverlayIcon(Color.FromArgb(245, 158, 11));
        _faultedIcon = TrayIconFactory.CreateWarningOverlayIcon(Color.FromArgb(245, 158, 11));
        _window.HandleCreated += OnWindowHandleCreated;
        _window.HandleDestroyed += OnWindowHandleDestroyed;
        _window.Shown += OnWindowShown;
        _window.TaskbarButtonCreated += OnTaskbarButtonCreated;
        // The handle may already exist, in which case HandleCreated has already fired; replaying
        // it puts the lifecycle into its waiting state.
        if (_window.IsHandleCreated)
        {
            OnWindowHandleCreated(_window, EventArgs.Empty);
        }
    }

    [DllImport("user32.dll")]
    private static extern IntPtr GetAncestor(IntPtr windowHandle, uint flags);

    public void SetConnectionState(VpnConnectionState state)
    {
        SetState(TaskbarOverlayPresentation.FromConnectionState(state));
    }

    public void SetState(TaskbarOverlayState state)
    {
        _lifecycle.SetState(state);
        ApplyCurrentState();
    }

    /// <summary>
    /// Descriptions come from TrayResources, so a language change must resend the same state with
    /// new text.
    /// </summary>
    public void RefreshLocalization()
    {
        _lifecycle.RequestReapply();
        ApplyCurrentState();
    }

    /// <summary>
    /// Events are detached first so no handler can apply again during teardown. The overlay is
    /// cleared only when a button and a COM object already exist, before the COM object is released
    /// and the icon handles destroyed.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _window.HandleCreated -= OnWindowHandleCreated;
        _window.HandleDestroyed -= OnWindowHandleDestroyed;
        _window.Shown -= OnWindowShown;
        _window.TaskbarButtonCreated -= OnTaskbarButtonCreated;
        if (_window.IsHandleCreated && _lifecycle.IsTaskbarButtonReady && _taskbarList is not null)
        {
            ApplyOverlay(IntPtr.Zero, string.Empty);
        }

        ReleaseTaskbarList();
        TrayIconFactory.DestroyOwnedIcon(_connectedIcon);
        TrayIconFactory.DestroyOwnedIcon(_disconnectedIcon);
        TrayIconFactory.DestroyOwnedIcon(_connectingIcon);
        TrayIconFactory.DestroyOwnedIcon(_disconnectingIcon);
        TrayIconFactory.DestroyOwnedIcon(_faultedIcon);
    }

    private void OnWindowHandleCreated(object? sender, EventArgs e)
    {
        _lifecycle.OnWindowHandleCreated();
        _logger.Info(
            $"Taskbar overlay window handle created. HWND={FormatHandle(_window.Handle)}; waiting for TaskbarButtonCreated.");
    }

    /// <summary>
    /// The COM object is dropped with the handle; the next successful apply creates a fresh one.
    /// </summary>
    private void OnWindowHandleDestroyed(object? sender, EventArgs e)
    {
        _lifecycle.OnWindowHandleDestroyed();
        ReleaseTaskbarList();
        _logger.Info("Taskbar overlay window handle destroyed.");
    }

    /// <summary>
    /// Any existing COM object is released, so the next apply creates and initializes a fresh one
    /// for this button.
    /// </summary>
    private void OnTaskbarButtonCreated(object? sender, EventArgs e)
    {
        _lifecycle.OnTaskbarButtonCreated();
        ReleaseTaskbarList();
        _logger.Info(
            $"Windows taskbar button created. HWND={FormatHandle(_window.Handle)}; reapplying {_lifecycle.DesiredState} overlay.");
        ApplyCurrentState();
    }

    /// <summary>
    /// If TaskbarButtonCreated already marked the button ready, nothing is done; otherwise showing
    /// the window is taken as readiness.
    /// </summary>
    private void OnWindowShown(object? sender, EventArgs e)
    {
        if (_lifecycle.IsTaskbarButtonReady)
        {
            return;
        }

        _lifecycle.OnWindowShown();
        _logger.Info(
            $"Windows taskbar window shown. HWND={FormatHandle(_window.Handle)}; applying {_lifecycle.DesiredState} overlay through the readiness fallback.");
        ApplyCurrentState();
    }

    /// <summary>
    /// The applied state is recorded only on success. After a failure ShouldApplyCurrentState stays
    /// true, so the next SetState, RefreshLocalization or window event tries again.
    /// </summary>
    private void ApplyCurrentState()
    {
        if (_disposed || !_window.IsHandleCreated || !_lifecycle.ShouldApplyCurrentState)
        {
            return;
        }

        Icon? icon = _lifecycle.DesiredState switch
        {
            TaskbarOverlayState.Connected => _connectedIcon,
            TaskbarOverlayState.Disconnected => _disconnectedIcon,
            TaskbarOverlayState.Connecting => _connectingIcon,
            TaskbarOverlayState.Disconnecting => _disconnectingIcon,
            TaskbarOverlayState.Faulted => _faultedIcon,
            _ => null
        };
        // A None state has no icon, so IntPtr.Zero is passed, which removes any overlay the button
        // shows.
        if (ApplyOverlay(
                icon?.Handle ?? IntPtr.Zero,
                TaskbarOverlayPresentation.GetAccessibleDescription(_lifecycle.DesiredState)))
        {
            _lifecycle.MarkCurrentStateApplied();
        }
    }

    /// <summary>
    /// Returns true only for a success HRESULT; every failure is logged and returned as false, so
    /// callers never see an exception.
    /// </summary>
    private bool ApplyOverlay(IntPtr iconHandle, string description)
    {
        try
        {
            var windowHandle = _window.Handle;
            var rootWindowHandle = GetAncestor(windowHandle, GetAncestorRoot);
            // An overlay belongs to a top-level window's button; if the form sits inside another
            // window, nothing is sent.
            if (rootWindowHandle != windowHandle)
            {
                _logger.Error(
                    $"Refusing to apply a taskbar overlay to a non-root window. HWND={FormatHandle(windowHandle)}; RootHWND={FormatHandle(rootWindowHandle)}.",
                    null);
                return false;
            }

            // Created lazily on first need and reused until a handle or button event, or Dispose,
            // releases it.
            _taskbarList ??= CreateTaskbarList();
            var result = _taskbarList.SetOverlayIcon(windowHandle, iconHandle, description);
            // A negative HRESULT has its failure bit set; zero and other non-negative success
            // codes count as applied.
            if (result < 0)
            {
                _logger.Error(
                    $"Unable to update the Windows taskbar overlay. HWND={FormatHandle(windowHandle)}; State={_lifecycle.DesiredState}; HRESULT=0x{result:X8}.",
                    null);
                return false;
            }

            _logger.Info(
                $"Windows taskbar overlay updated. HWND={FormatHandle(windowHandle)}; State={_lifecycle.DesiredState}; HRESULT=0x{result:X8}.");
            return true;
        }
        catch (Exception error)
        {
            _logger.Error("Unable to update the Windows taskbar overlay.", error);
            return false;
        }
    }

    /// <summary>
    /// HrInit must succeed before the object is used. On failure the object is released here and
    /// the exception is rethrown to ApplyOverlay's catch.
    /// </summary>
    private ITaskbarList3 CreateTaskbarList()
    {
        var taskbarList = (ITaskbarList3)new CTaskbarList();
        try
        {
            var result = taskbarList.HrInit();
            _logger.Info($"ITaskbarList3 initialized. HRESULT=0x{result:X8}.");
            Marshal.ThrowExceptionForHR(result);
            return taskbarList;
        }
        catch
        {
            if (Marshal.IsComObject(taskbarList))
            {
                Marshal.FinalReleaseComObject(taskbarList);
            }

            throw;
        }
    }

    /// <summary>
    /// FinalReleaseComObject drops every reference held by the runtime wrapper; nulling the field
    /// makes the next apply create a new one.
    /// </summary>
    private void ReleaseTaskbarList()
    {
        if (_taskbarList is not null && Marshal.IsComObject(_taskbarList))
        {
            Marshal.FinalReleaseComObject(_taskbarList);
        }

        _taskbarList = null;
    }

    /// <summary>
    /// Formats a handle as uppercase hex without padding; for example, 4660 becomes 0x1234.
    /// </summary>
    private static string FormatHandle(IntPtr handle)
    {
        return $"0x{handle.ToInt64():X}";
    }

    /// <summary>
    /// COM calls go through vtable slots, so every method is declared in interface order even
    /// though only HrInit and SetOverlayIcon are called. PreserveSig returns each HRESULT as an int
    /// instead of throwing.
    /// </summary>
    [ComImport]
    [Guid("EA1AFB91-9E28-4B86-90E9-9E9F8A5EEFAF")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ITaskbarList3
    {
        [PreserveSig]
        int HrInit();

        [PreserveSig]
        int AddTab(IntPtr windowHandle);

        [PreserveSig]
        int DeleteTab(IntPtr windowHandle);

        [PreserveSig]
        int ActivateTab(IntPtr windowHandle);

        [PreserveSig]
        int SetActiveAlt(IntPtr windowHandle);

        [PreserveSig]
        int MarkFullscreenWindow(
            IntPtr windowHandle,
            [MarshalAs(UnmanagedType.Bool)] bool fullscreen);

        [PreserveSig]
        int SetProgressValue(IntPtr windowHandle, ulong completed, ulong total);

        [PreserveSig]
        int SetProgressState(IntPtr windowHandle, uint flags);

        [PreserveSig]
        int RegisterTab(IntPtr tabHandle, IntPtr mdiHandle);

        [PreserveSig]
        int UnregisterTab(IntPtr tabHandle);

        [PreserveSig]
        int SetTabOrder(IntPtr tabHandle, IntPtr insertBeforeHandle);

        [PreserveSig]
        int SetTabActive(IntPtr tabHandle, IntPtr mdiHandle, uint reserved);

        [PreserveSig]
        int ThumbBarAddButtons(IntPtr windowHandle, uint buttonCount, IntPtr buttons);

        [PreserveSig]
        int ThumbBarUpdateButtons(IntPtr windowHandle, uint buttonCount, IntPtr buttons);

        [PreserveSig]
        int ThumbBarSetImageList(IntPtr windowHandle, IntPtr imageListHandle);

        [PreserveSig]
        int SetOverlayIcon(
            IntPtr windowHandle,
            IntPtr iconHandle,
            [MarshalAs(UnmanagedType.LPWStr)] string? description);

        [PreserveSig]
        int SetThumbnailTooltip(
            IntPtr windowHandle,
            [MarshalAs(UnmanagedType.LPWStr)] string? tooltip);

        [PreserveSig]
        int SetThumbnailClip(IntPtr windowHandle, IntPtr clipRectangle);
    }
}
