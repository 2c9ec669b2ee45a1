/*
 * Quit outcomes; Exit is first, so an unset value means Exit.
 */
namespace NorbeVio.Tray;

internal enum TrayQuitDisposition
{
    Exit,
    Canceled,
    Failed
}
