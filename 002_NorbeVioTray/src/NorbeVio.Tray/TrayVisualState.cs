/*
 * Tray visual states; Neutral is first, so it is the default.
 */
namespace NorbeVio.Tray;

internal enum TrayVisualState
{
    Neutral,
    Disconnected,
    Transitional,
    Protected
}
