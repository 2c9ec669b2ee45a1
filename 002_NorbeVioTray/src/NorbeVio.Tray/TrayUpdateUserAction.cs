/*
 * User choices about an update; DownloadNow is first, the default value.
 */
namespace NorbeVio.Tray;

internal enum TrayUpdateUserAction
{
    DownloadNow,
    InstallNow,
    Later
}
