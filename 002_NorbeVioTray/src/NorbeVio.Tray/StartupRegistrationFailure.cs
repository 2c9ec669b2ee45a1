/*
 * Startup registration failure reasons; None is zero, the default value.
 */
namespace NorbeVio.Tray;

internal enum StartupRegistrationFailure
{
    None,
    InstalledTrayMissing,
    RequiresInstalledTray,
    ObservationFailed,
    WriteFailed,
    DeleteFailed,
    ValidationFailed
}
