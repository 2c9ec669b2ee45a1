/*
 * Declares the app support policy store: an async initialization, a synchronous read of the
 * current decision, and an async apply of an observation that returns an apply result.
 */
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Encodings.Web;
using System.Text.Json;
using NorbeVio.Service.Security;
using NorbeVio.Shared.Configuration;
using Microsoft.Win32.SafeHandles;
using Microsoft.Extensions.Options;

namespace NorbeVio.Service.Updates;

public interface IAppSupportPolicyStore
{
    Task InitializeAsync(CancellationToken cancellationToken);
    AppSupportPolicyDecision GetDecision();
    Task<AppSupportPolicyApplyResult> ApplyAsync(
        AppSupportPolicyObservation observation,
        CancellationToken cancellationToken);
}
