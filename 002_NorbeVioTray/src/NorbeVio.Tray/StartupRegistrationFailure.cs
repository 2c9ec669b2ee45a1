namespace NorbeVio.Tray;

internal enum StartupRegistrationFailure
{
    None,
    InstalledTrayMissing,
    RequiresInstalledTray,
    ReadFailed,
    WriteFailed,
    DeleteFailed,
    VerificationFailed
}
