/*
 * Holds the outcome of authorizing an install; Success is true only when Failure is None, whatever
 * the other fields hold.
 */
using NorbeVio.Shared.Models;

namespace NorbeVio.Service.Updates;

public sealed record AppUpdateInstallAuthorizationResult(
    AppUpdateInstallAuthorizationFailure Failure,
    AppUpdateInstallationInfo? Installation,
    AppUpdateAuthenticityState AuthenticityState,
    string InstalledVersion)
{
    public bool Success => Failure == AppUpdateInstallAuthorizationFailure.None;
}
