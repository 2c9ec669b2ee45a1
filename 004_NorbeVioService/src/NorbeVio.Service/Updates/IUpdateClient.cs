/*
 * Update contract split into two calls: a check call, and a download-and-verify call that takes an
 * AppUpdateCandidate. Both accept an optional cancellation token.
 */
using NorbeVio.Shared.Configuration;
using NorbeVio.Shared.Models;
using NorbeVio.Service.Api;
using NorbeVio.Service.Configuration;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;

namespace NorbeVio.Service.Updates;

public interface IUpdateClient
{
    Task<AppUpdateCheckResult> CheckForUpdateAsync(
        CancellationToken cancellationToken = default);
    Task<AppUpdateDownloadResult> DownloadAndVerifyAsync(
        AppUpdateCandidate candidate,
        CancellationToken cancellationToken = default);
}
