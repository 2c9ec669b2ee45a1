/*
 * Reasons an update install authorization can fail, with None meaning no failure.
 */
namespace NorbeVio.Service.Updates;

public enum AppUpdateInstallAuthorizationFailure
{
    None,
    AlreadyInProgress,
    CandidateNoLongerNewer,
    VerificationFailed,
    AuthorizationStorageFailed,
    InvalidAuthorization
}
