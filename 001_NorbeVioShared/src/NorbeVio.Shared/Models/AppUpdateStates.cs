/*
 * Enumerations for the update's progress, its authenticity check, the installer run and
 * app-version support. An unset value takes the first member: Unknown, or NotChecked for
 * authenticity.
 */
namespace NorbeVio.Shared.Models;

public enum AppUpdateState
{
    Unknown,
    Checking,
    CheckFailed,
    UpToDate,
    UpdateAvailable,
    RequiredUpdateAvailable,
    Downloading,
    DownloadFailed,
    ReadyToInstall,
    VerificationFailed
}

public enum AppUpdateAuthenticityState
{
    NotChecked,
    Verified,
    NotRequired,
    MissingSignature,
    MissingPublicKey,
    SignatureMismatch,
    InvalidSignature,
    UntrustedPublicKey
}

public enum AppUpdateInstallationState
{
    Unknown,
    Authorized,
    Launching,
    Starting,
    Succeeded,
    Failed
}

public enum AppVersionSupportState
{
    Unknown,
    Supported,
    Stale,
    Unsupported
}
