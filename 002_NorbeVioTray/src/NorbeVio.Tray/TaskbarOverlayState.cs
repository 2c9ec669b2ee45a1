/*
 * Taskbar overlay states; None is first, so it is the default.
 */
namespace NorbeVio.Tray;

internal enum TaskbarOverlayState
{
    None,
    Connected,
    Disconnected,
    Connecting,
    Disconnecting,
    Faulted
}
