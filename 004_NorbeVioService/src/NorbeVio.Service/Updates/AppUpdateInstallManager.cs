using System.Security.Cryptography;
using NorbeVio.Shared.Configuration;
using NorbeVio.Shared.Models;
using NorbeVio.Service.Configuration;
using Microsoft.Extensions.Options;

namespace NorbeVio.Service.Updates;

internal enum AppUpdateInstallRecordState
{
    Authorized,
    Started
}

public enum AppUpdateInstallReleaseReason
{
    UacCanceled,
    LaunchFailed
}

public enum AppUpdateTrustReason
{
    NotChecked,
    Trusted,
    NotSigned,
    InvalidAuthenticode,
    PublisherMismatch,
    ChainMismatch,
    MissingCodeSigningEku,
    IdentityPolicyMismatch,
    TimestampInvalid,
    MalformedEvidence,
    VersionMismatch
}

public interface IAppUpdateInstallManager
{
    bool HasActiveAuthorization { get; }
    Task<AppUpdateInstallAuthorizationResult> AuthorizeAsync(
        AppUpdateCandidate candidate,
        string candidateId,
        string installerFilePath,
        CancellationToken cancellationToken);
    Task<AppUpdateInstallAuthorizationResult> PrepareLaunchAsync(string authorizationId, CancellationToken cancellationToken);
    Task<AppUpdateInstallOperationResult> ConfirmStartedAsync(string authorizationId, CancellationToken cancellationToken);
    Task<AppUpdateInstallOperationResult> ReleaseAsync(
        string authorizationId,
        AppUpdateInstallReleaseReason reason,
        CancellationToken cancellationToken);
    Task<AppUpdateInstallOperationResult> ReportInstallerExitedAsync(
        string authorizationId, int? installerExitCode, CancellationToken cancellationToken);
    Task<AppUpdateInstallationInfo> ReconcileStartupAsync(CancellationToken cancellationToken);
    Task ReleaseForServiceShutdownAsync();
}

internal interface IAppUpdateInstallStateStore
{
    Task SaveAsync(AppUpdateInstallRecord record, CancellationToken cancellationToken);
    Task<AppUpdateInstallRecord?> LoadAsync(CancellationToken cancellationToken);
    Task DeleteRecordAsync(CancellationToken cancellationToken);
    Task DeleteInstallerAsync(string sha256, CancellationToken cancellationToken);
    Task CleanupStaleInstallersAsync(string retainedSha256, int maximumOtherPackages, CancellationToken cancellationToken);
}
