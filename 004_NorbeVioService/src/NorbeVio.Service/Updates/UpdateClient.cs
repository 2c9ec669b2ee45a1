/*
 * Checks a configured HTTPS manifest for a newer Windows build, then downloads, hash-checks and
 * authenticity-verifies the installer into a restricted update directory. CheckForUpdateAsync
 * fetches and normalizes the manifest, checks its support-policy fields for contradictions and
 * returns a candidate only when the manifest version is newer. DownloadAndVerifyAsync revalidates
 * that candidate, reuses a cached installer only after rechecking its ACL, size, hash and package
 * verification, and otherwise streams into a randomly named partial file. The partial file is
 * hashed, moved to the final path, hashed again and verified. A single-slot semaphore lets only
 * one download run at a time, and finally blocks delete partial or unverified files.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using NorbeVio.Service.Configuration;
using NorbeVio.Service.Infrastructure;
using NorbeVio.Service.Security;
using NorbeVio.Service.Vpn;
using NorbeVio.Shared.Ipc;
using NorbeVio.Shared.Models;
using NorbeVio.Shared.Storage;
using Microsoft.Extensions.Options;

namespace NorbeVio.Service.Updates;

/// <summary>
/// The optional recovery gate is null-checked at each use, so with no gate, discovery and download
/// skip the normal-traffic block check.
/// </summary>
public sealed class UpdateClient(
    HttpClient httpClient,
    InstallerDownloadHttpClient installerDownloadHttpClient,
    IOptions<NorbeVioOptions> options,
    IApplicationVersionProvider applicationVersionProvider,
    IAppUpdatePackageVerifier packageVerifier,
    IWindowsSensitiveFileAcl sensitiveFileAcl,
    ILogger<UpdateClient> logger,
    WindowsNetworkRecoveryGate? recoveryGate = null) : IUpdateClient
{
    /// <summary>
    /// Suffix of the temporary file that receives streamed bytes before they are hashed and moved
    /// to the final installer path.
    /// </summary>
    private const string PartialFileExtension = ".download";

    /// <summary>
    /// Options are read once at construction, so later changes to the bound options do not reach
    /// this instance.
    /// </summary>
    private readonly NorbeVioOptions _options = options.Value;
    /// <summary>
    /// Initial and maximum count of one make the download path mutually exclusive across concurrent
    /// callers of this instance.
    /// </summary>
    private readonly SemaphoreSlim _downloadLock = new(1, 1);

    public async Task<AppUpdateCheckResult> CheckForUpdateAsync(CancellationToken cancellationToken = default)
    {
        recoveryGate?.ThrowIfNormalTrafficBlocked("App update discovery");

        // Parsing the current version up front makes a missing or unparsable installed version
        // fail before any network request is made.
        var currentVersionText = NormalizeCurrentVersion(applicationVersionProvider.GetCurrentVersion());
        var currentVersion = SemanticVersion.Parse(currentVersionText);
        var configuredManifestUri = ValidateHttpsUri(_options.AppUpdateManifestUrl, "NorbeVio:AppUpdateManifestUrl");
        // The current version goes into the query string; see BuildManifestUri for how an existing
        // query is kept.
        var manifestUri = BuildManifestUri(configuredManifestUri, currentVersionText);
        logger.LogInformation("Checking for app updates from {ManifestUri}. Current version: {CurrentVersion}.", manifestUri, currentVersionText);

        using var manifestResponse = await httpClient.GetAsync(manifestUri, cancellationToken).ConfigureAwait(false);
        if (!manifestResponse.IsSuccessStatusCode)
        {
            // The status code is passed into the exception so callers can inspect it without
            // parsing the message.
            throw new HttpRequestException(
                $"Update manifest endpoint returned {(int)manifestResponse.StatusCode} ({manifestResponse.ReasonPhrase}).",
                null,
                manifestResponse.StatusCode);
        }

        await using var manifestStream = await manifestResponse.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        var manifest = await SecurityJson.DeserializeAsync<AppUpdateManifest>(
                           manifestStream,
                           VpnJsonSerializer.Options,
                           cancellationToken).ConfigureAwait(false)
                       ?? throw new InvalidDataException("The downloaded update manifest payload was empty or invalid.");

        // Trims fields and rejects a missing version, installer URL or malformed hash before
        // anything is compared.
        var normalizedManifest = NormalizeManifest(manifest);
        var latestVersion = SemanticVersion.Parse(normalizedManifest.Version);
        // Support policy and installer URL are checked before the version comparison, so a
        // contradictory or untrusted manifest fails even when no update would be offered.
        var supportPolicy = ValidateSupportPolicy(normalizedManifest, currentVersion, latestVersion);
        var installerUri = ValidateTrustedInstallerUri(normalizedManifest.InstallerUrl);
        if (latestVersion.CompareTo(currentVersion) <= 0)
        {
            // A null candidate means nothing newer exists, but the support-policy observation is
            // still returned to the caller.
            return new AppUpdateCheckResult(currentVersionText, normalizedManifest.Version, null, supportPolicy);
        }

        logger.LogInformation(
            "App update {LatestVersion} is available. Mandatory={Mandatory}.",
            normalizedManifest.Version,
            normalizedManifest.Mandatory);

        return new AppUpdateCheckResult(
            currentVersionText,
            normalizedManifest.Version,
            new AppUpdateCandidate(
                currentVersionText,
                normalizedManifest.Version,
                installerUri,
                normalizedManifest.Sha256,
                normalizedManifest.Signature,
                normalizedManifest.Mandatory,
                normalizedManifest.ReleaseNotes),
            supportPolicy);
    }

    public async Task<AppUpdateDownloadResult> DownloadAndVerifyAsync(
        AppUpdateCandidate candidate,
        CancellationToken cancellationToken = default)
    {
        // Argument, cancellation, gate and configuration checks all run before waiting on the
        // lock, so invalid calls fail fast without queuing behind a running download.
        ArgumentNullException.ThrowIfNull(candidate);
        cancellationToken.ThrowIfCancellationRequested();
        recoveryGate?.ThrowIfNormalTrafficBlocked("App update download");
        ValidateAcquisitionConfiguration();

        await _downloadLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await DownloadAndVerifyCoreAsync(candidate, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Release sits in finally so a throwing download cannot leave the semaphore held and
            // block every later call.
            _ = _downloadLock.Release();
        }
    }

    private async Task<AppUpdateDownloadResult> DownloadAndVerifyCoreAsync(
        AppUpdateCandidate candidate,
        CancellationToken cancellationToken)
    {
        // Every candidate field is revalidated here instead of relying on CheckForUpdateAsync; the
        // parse results are discarded because only the throw on bad input matters.
        var currentVersion = NormalizeCurrentVersion(candidate.CurrentVersion);
        _ = SemanticVersion.Parse(currentVersion);
        var version = NormalizeRequiredValue(candidate.Version, "version");
        _ = SemanticVersion.Parse(version);
        var installerUri = ValidateTrustedInstallerUri(candidate.InstallerUri);
        var expectedSha256 = NormalizeSha256(candidate.Sha256);
        var downloadDirectory = AppUpdateStorage.GetDownloadDirectory(_options);
        // The destination is derived from the expected hash, so a cached file at this path is tied
        // to that hash.
        var destinationPath = AppUpdateStorage.GetDestinationPath(_options, expectedSha256);

        // The binding is disposed only when the method returns, so it covers the cache check, the
        // download and the final move.
        using var storageBinding = FixedProductionStorage.BindRuntimeDirectory(downloadDirectory, createIfMissing: true);
        // Rejects a reparse-point directory and applies the restrictive ACL before any file inside
        // it is read or written.
        await PrepareSecureDownloadDirectoryAsync(downloadDirectory, cancellationToken).ConfigureAwait(false);

        // A destination that is a reparse point is deleted instead of followed, so hashing or
        // reuse never acts on a redirected target.
        if (File.Exists(destinationPath) &&
            (File.GetAttributes(destinationPath) & FileAttributes.ReparsePoint) != 0)
        {
            logger.LogWarning("Rejected cached app update because its destination is a reparse point.");
            File.Delete(destinationPath);
        }

        if (File.Exists(destinationPath))
        {
            // The ACL is reapplied before the cached file is hashed, so the bytes checked are ones
            // the restricted permissions already cover.
            await RestrictUpdatePathAsync(destinationPath, "cached app update installer", cancellationToken)
                .ConfigureAwait(false);
            var cachedLength = new FileInfo(destinationPath).Length;
            // The size limit is checked before hashing so an oversized cached file is never fully
            // read.
            if (cachedLength <= _options.AppUpdateMaximumInstallerBytes)
            {
                var cachedSha256 = await ComputeSha256Async(destinationPath, cancellationToken).ConfigureAwait(false);
                if (string.Equals(cachedSha256, expectedSha256, StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        var cachedResult = await VerifyPackageAsync(candidate, destinationPath, cancellationToken)
                            .ConfigureAwait(false);
                        logger.LogInformation(
                            "Reused cached app update {LatestVersion} after integrity and authenticity revalidation.",
                            version);
                        return cachedResult;
                    }
                    catch
                    {
                        // A cached file whose hash matches but fails package verification is
                        // deleted before the exception propagates, so the next call downloads
                        // afresh.
                        DeleteFileIfExists(destinationPath, "rejected cached app update installer");
                        throw;
                    }
                }
                logger.LogWarning("Rejected cached app update {LatestVersion} because SHA256 verification failed.", version);
            }
            else
            {
                logger.LogWarning(
                    "Rejected cached app update {LatestVersion} because its size exceeds the configured limit.",
                    version);
            }

            // Reached on a hash mismatch or an oversize file; the cache is discarded and execution
            // continues into a fresh download.
            File.Delete(destinationPath);
        }

        // A new GUID in the name means concurrent or leftover partial files never collide with
        // this one or with the final destination.
        var partialPath = Path.Combine(downloadDirectory, $"NorbeVio-Update-{Guid.NewGuid():N}{PartialFileExtension}");
        var destinationCreated = false;
        var destinationReady = false;
        // The linked source is cancelled by either the caller's token or the timeout set below;
        // the catch filter uses that difference to tell them apart.
        using var timeoutCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        try
        {
            // The timeout covers partial-file creation, download, both hashes, the move and
            // package verification, not just the network transfer.
            timeoutCancellation.CancelAfter(TimeSpan.FromSeconds(_options.AppUpdateDownloadTimeoutSeconds));
            // The empty partial file is created and restricted before any downloaded byte is
            // written into it.
            await CreateSecurePartialFileAsync(partialPath, timeoutCancellation.Token).ConfigureAwait(false);
            await DownloadToPartialFileAsync(installerUri, partialPath, timeoutCancellation.Token)
                .ConfigureAwait(false);

            var actualSha256 = await ComputeSha256Async(partialPath, timeoutCancellation.Token).ConfigureAwait(false);
            if (!string.Equals(actualSha256, expectedSha256, StringComparison.OrdinalIgnoreCase))
            {
                logger.LogWarning("Rejected app update {LatestVersion} because SHA256 verification failed.", version);
                throw new InvalidDataException("Downloaded update failed SHA256 verification.");
            }

            // Overwrite is false, so if a file appeared at the destination after the cache check
            // the move throws, and because destinationCreated is still false the finally block
            // leaves that file alone.
            File.Move(partialPath, destinationPath, overwrite: false);
            destinationCreated = true;
            await RestrictUpdatePathAsync(destinationPath, "verified app update installer", timeoutCancellation.Token)
                .ConfigureAwait(false);
            // The file is hashed again after the move and ACL change, so the file being verified
            // is the one now at the destination, not the partial file checked earlier.
            var destinationSha256 = await ComputeSha256Async(destinationPath, timeoutCancellation.Token).ConfigureAwait(false);
            if (!string.Equals(destinationSha256, expectedSha256, StringComparison.OrdinalIgnoreCase))
            {
                logger.LogWarning(
                    "Rejected app update {LatestVersion} after final SHA256 verification failed.",
                    version);
                throw new InvalidDataException("Final update installer SHA256 verification failed.");
            }

            var result = await VerifyPackageAsync(candidate, destinationPath, timeoutCancellation.Token)
                .ConfigureAwait(false);
            // Set only after package verification succeeds; until then the finally block treats a
            // created destination as unverified and deletes it.
            destinationReady = true;
            logger.LogInformation(
                "Downloaded and verified app update {LatestVersion} integrity and authenticity to Service-owned update storage.",
                version);
            return result;
        }
        catch (OperationCanceledException cancellation) when (!cancellationToken.IsCancellationRequested)
        {
            logger.LogWarning("App update {LatestVersion} download exceeded its configured timeout.", version);
            throw new TimeoutException("App update download exceeded its configured timeout.", cancellation);
        }
        finally
        {
            // After a successful move the partial path no longer exists, so this cleanup is a
            // no-op on success and removes leftovers on every failure.
            DeleteFileIfExists(partialPath, "partial app update");
            if (destinationCreated && !destinationReady)
            {
                DeleteFileIfExists(destinationPath, "unverified app update destination");
            }
        }
    }

    private async Task DownloadToPartialFileAsync(
        Uri initialUri,
        string partialPath,
        CancellationToken cancellationToken)
    {
        // Redirects are followed by hand in this loop, so each hop's target is checked against the
        // trusted installer policy before it is requested.
        var currentUri = initialUri;
        var redirectCount = 0;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The initial URI is validated too, so the first request gets the same origin, path
            // and file-name checks as every redirect hop.
            currentUri = ValidateTrustedInstallerUri(currentUri);
            using var request = new HttpRequestMessage(HttpMethod.Get, currentUri);
            using var response = await installerDownloadHttpClient
                .SendAsync(request, cancellationToken)
                .ConfigureAwait(false);

            if (IsRedirectStatusCode(response.StatusCode))
            {
                // The check comes before the increment: with a limit of 2, the first two redirects
                // are followed and a third redirect response throws; a limit of 0 rejects any
                // redirect.
                if (redirectCount >= _options.AppUpdateMaximumRedirects)
                {
                    logger.LogWarning("Rejected app update download after exceeding the redirect limit.");
                    throw new HttpRequestException("Installer download exceeded the configured redirect limit.");
                }

                currentUri = ResolveRedirectUri(currentUri, response);
                redirectCount++;
                continue;
            }

            // Non-redirect failures, including 3xx codes not listed in IsRedirectStatusCode, throw
            // with the status code attached.
            if (!response.IsSuccessStatusCode)
            {
                throw new HttpRequestException(
                    $"Installer download returned HTTP {(int)response.StatusCode}.",
                    null,
                    response.StatusCode);
            }

            var declaredLength = response.Content.Headers.ContentLength;
            // A missing Content-Length gives null, which compares false here, so such responses
            // pass and rely only on the streamed-size bound in CopyBoundedAsync.
            if (declaredLength > _options.AppUpdateMaximumInstallerBytes)
            {
                logger.LogWarning("Rejected app update because its declared size exceeds the configured limit.");
                throw new InvalidDataException("Installer download exceeds the configured size limit.");
            }

            await CopyBoundedAsync(response.Content, partialPath, declaredLength, cancellationToken).ConfigureAwait(false);
            return;
        }
    }

    private async Task CopyBoundedAsync(
        HttpContent content,
        string partialPath,
        long? declaredLength,
        CancellationToken cancellationToken)
    {
        await using var downloadStream = await content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        // FileMode.Open requires the partial file created earlier, so bytes only go into a file
        // whose ACL has already been restricted.
        await using var fileStream = new FileStream(
            partialPath,
            FileMode.Open,
            FileAccess.Write,
            FileShare.None,
            81920,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        // Truncating first means a reused handle cannot keep stale bytes past the new content.
        fileStream.SetLength(0);

        var buffer = new byte[81920];
        long totalBytes = 0;
        while (true)
        {
            var bytesRead = await downloadStream.ReadAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(false);
            if (bytesRead == 0)
            {
                break;
            }
            // Compares against the remaining allowed bytes to avoid overflowing the accumulator.
            if (totalBytes > _options.AppUpdateMaximumInstallerBytes - bytesRead)
            {
                logger.LogWarning("Rejected app update because its streamed size exceeds the configured limit.");
                throw new InvalidDataException("Installer download exceeds the configured size limit.");
            }

            await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken).ConfigureAwait(false);
            totalBytes += bytesRead;
        }

        await fileStream.FlushAsync(cancellationToken).ConfigureAwait(false);
        // Flushing to disk as well as to the OS buffers puts the bytes on disk before the caller
        // hashes and moves the file.
        fileStream.Flush(flushToDisk: true);
        // A length mismatch is detected only after the whole stream is read, so a truncated or
        // padded body is rejected even though it stayed under the limit.
        if (declaredLength.HasValue && declaredLength.Value != totalBytes)
        {
            logger.LogWarning("Rejected app update because its declared and streamed sizes differ.");
            throw new InvalidDataException("Installer download length did not match its declared Content-Length.");
        }
    }

    private async Task PrepareSecureDownloadDirectoryAsync(string downloadDirectory, CancellationToken cancellationToken)
    {
        // File.GetAttributes also works on directories; a reparse-point directory is refused
        // outright rather than deleted like a cached file.
        if ((File.GetAttributes(downloadDirectory) & FileAttributes.ReparsePoint) != 0)
        {
            logger.LogWarning("Rejected app update storage because the update directory is a reparse point.");
            throw new IOException("The Service-owned app update directory cannot be a reparse point.");
        }

        await RestrictUpdatePathAsync(downloadDirectory, "app update directory", cancellationToken).ConfigureAwait(false);
    }

    private async Task CreateSecurePartialFileAsync(string partialPath, CancellationToken cancellationToken)
    {
        // Creates an empty file so the ACL can be applied before any content exists in it.
        await File.WriteAllBytesAsync(partialPath, [], cancellationToken).ConfigureAwait(false);
        await RestrictUpdatePathAsync(partialPath, "partial app update", cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Every update path (directory, partial file, cached and final installer) goes through this
    /// single ACL call with a label for the log.
    /// </summary>
    private Task RestrictUpdatePathAsync(string path, string pathKind, CancellationToken cancellationToken) =>
        sensitiveFileAcl.RestrictAsync(path, pathKind, cancellationToken);

    private Uri ResolveRedirectUri(Uri currentUri, HttpResponseMessage response)
    {
        // A redirect without a Location header cannot be followed and is treated as invalid data
        // rather than a final response.
        if (!response.Headers.TryGetValues("Location", out var values))
        {
            logger.LogWarning("Rejected app update redirect without a Location header.");
            throw new InvalidDataException("Installer redirect did not contain a valid Location header.");
        }

        var locations = values.ToArray();
        // Exactly one Location value is required; a relative value is resolved against the URI
        // that produced the redirect.
        if (locations.Length != 1
            || string.IsNullOrWhiteSpace(locations[0])
            || !Uri.TryCreate(currentUri, locations[0].Trim(), out var redirectUri))
        {
            logger.LogWarning("Rejected malformed app update redirect Location header.");
            throw new InvalidDataException("Installer redirect did not contain a valid Location header.");
        }

        try
        {
            return ValidateTrustedInstallerUri(redirectUri);
        }
        catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException)
        {
            logger.LogWarning("Rejected app update redirect outside the trusted download policy.");
            throw new InvalidDataException("Installer redirect target is not trusted.", exception);
        }
    }

    private Uri ValidateTrustedInstallerUri(string value) =>
        ValidateTrustedInstallerUri(ValidateHttpsUri(value, "update manifest installer_url"));

    private Uri ValidateTrustedInstallerUri(Uri value)
    {
        var installerUri = ValidateHttpsUri(value, "update candidate installer URI");
        // The trusted base is revalidated on every call, so a bad configured base fails each check
        // instead of being cached.
        var trustedBase = ValidateTrustedBaseUri();

        // Port comparison uses the effective port, so an implicit and an explicit 443 match.
        // Because the base path ends in '/', a base path of /releases/ accepts /releases/app.exe
        // but rejects /releasesx/app.exe. A query string on the installer URI is not rejected
        // here.
        if (!string.IsNullOrEmpty(installerUri.UserInfo)
            || !string.IsNullOrEmpty(installerUri.Fragment)
            || !string.Equals(installerUri.IdnHost, trustedBase.IdnHost, StringComparison.OrdinalIgnoreCase)
            || installerUri.Port != trustedBase.Port
            || HasEncodedPathComponent(installerUri)
            || !installerUri.AbsolutePath.StartsWith(trustedBase.AbsolutePath, StringComparison.Ordinal))
        {
            logger.LogWarning("Rejected app update installer URL outside the trusted origin and path policy.");
            throw new InvalidOperationException("Update installer URL is outside the trusted download policy.");
        }

        // Takes the text after the last '/', so the file name is the final path segment only.
        var fileName = installerUri.AbsolutePath[(installerUri.AbsolutePath.LastIndexOf('/') + 1)..];
        if (string.IsNullOrWhiteSpace(fileName)
            || fileName.Contains('\\')
            || !fileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            || fileName.Length == 4)
        {
            logger.LogWarning("Rejected app update installer URL with an unexpected installer type.");
            throw new InvalidDataException("Update installer URL must identify an .exe file.");
        }

        return installerUri;
    }

    private Uri ValidateTrustedBaseUri()
    {
        var trustedBase = ValidateHttpsUri(
            _options.AppUpdateTrustedDownloadBaseUrl,
            "NorbeVio:AppUpdateTrustedDownloadBaseUrl");
        // The trailing-slash rule is what makes the prefix check on installer paths stop at a
        // segment boundary.
        if (!string.IsNullOrEmpty(trustedBase.UserInfo)
            || !string.IsNullOrEmpty(trustedBase.Query)
            || !string.IsNullOrEmpty(trustedBase.Fragment)
            || HasEncodedPathComponent(trustedBase)
            || !trustedBase.AbsolutePath.EndsWith("/", StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "NorbeVio:AppUpdateTrustedDownloadBaseUrl must be a canonical HTTPS base URL ending in '/'.");
        }

        return trustedBase;
    }

    private void ValidateAcquisitionConfiguration()
    {
        // Result is discarded; the call only throws when the configured base URL breaks the base
        // policy.
        _ = ValidateTrustedBaseUri();
        if (_options.AppUpdateMaximumInstallerBytes <= 0)
        {
            throw new InvalidOperationException("NorbeVio:AppUpdateMaximumInstallerBytes must be greater than zero.");
        }

        // Zero is allowed and means no redirect is followed.
        if (_options.AppUpdateMaximumRedirects < 0)
        {
            throw new InvalidOperationException("NorbeVio:AppUpdateMaximumRedirects cannot be negative.");
        }

        if (_options.AppUpdateDownloadTimeoutSeconds <= 0)
        {
            throw new InvalidOperationException("NorbeVio:AppUpdateDownloadTimeoutSeconds must be greater than zero.");
        }
    }

    private static AppUpdateManifest NormalizeManifest(AppUpdateManifest manifest)
    {
        var version = NormalizeRequiredValue(manifest.Version, "version");
        var installerUrl = NormalizeRequiredValue(manifest.InstallerUrl, "installer_url");
        var sha256 = NormalizeSha256(manifest.Sha256);

        // A with-expression copies the record, replacing the required fields with trimmed values
        // and blank optional fields with null.
        return manifest with
        {
            Version = version,
            InstallerUrl = installerUrl,
            Sha256 = sha256,
            Signature = NormalizeOptionalValue(manifest.Signature),
            ReleaseNotes = NormalizeOptionalValue(manifest.ReleaseNotes),
            MinimumSupportedVersion = NormalizeOptionalValue(manifest.MinimumSupportedVersion)
        };
    }

    private static AppSupportPolicyObservation? ValidateSupportPolicy(
        AppUpdateManifest manifest,
        SemanticVersion currentVersion,
        SemanticVersion latestVersion)
    {
        var hasMinimum = !string.IsNullOrWhiteSpace(manifest.MinimumSupportedVersion);
        // A manifest that states neither field yields no observation, and no support policy is
        // enforced.
        if (!hasMinimum && manifest.IsCurrentVersionSupported is null)
        {
            return null;
        }

        // Giving a minimum without the support flag is an error. Giving the flag without a minimum
        // leaves actuallySupported true, so the flag must then be true.
        var reportsSupport = manifest.IsCurrentVersionSupported
                             ?? throw new InvalidDataException(
                                 "Update manifest minimum_supported_version requires is_current_version_supported.");
        SemanticVersion? minimum = null;
        if (hasMinimum)
        {
            if (!SemanticVersion.TryParseCanonicalRelease(manifest.MinimumSupportedVersion!, out var parsedMinimum))
            {
                throw new InvalidDataException(
                    "Update manifest minimum_supported_version is not a canonical Cyrafen version.");
            }
            minimum = parsedMinimum;
            // A minimum above the offered version would make every install unsupported with
            // nothing to update to, so it is rejected.
            if (minimum.Value.CompareTo(latestVersion) > 0)
            {
                throw new InvalidDataException(
                    "Update manifest minimum_supported_version cannot be newer than version.");
            }
        }

        var actuallySupported = minimum is null || currentVersion.CompareTo(minimum.Value) >= 0;
        var updateAvailable = latestVersion.CompareTo(currentVersion) > 0;
        // Example: current 1.2.0, minimum 1.3.0, latest 1.4.0 gives actuallySupported false, so
        // the manifest must report unsupported and mandatory; mandatory with latest equal to
        // current fails the third test.
        if (reportsSupport != actuallySupported ||
            (!reportsSupport && !manifest.Mandatory) ||
            (manifest.Mandatory && !updateAvailable))
        {
            throw new InvalidDataException("Update manifest support-policy fields are contradictory.");
        }
        return new AppSupportPolicyObservation(manifest.MinimumSupportedVersion, reportsSupport);
    }

    private static Uri BuildManifestUri(Uri manifestUri, string currentVersion)
    {
        var builder = new UriBuilder(manifestUri);
        // UriBuilder.Query keeps its leading '?', so it is stripped and '&' appended; an existing
        // "channel=x" becomes "channel=x&platform=windows&currentVersion=…".
        var existingQuery = string.IsNullOrEmpty(builder.Query)
            ? string.Empty
            : builder.Query.TrimStart('?') + "&";
        // Only the version is escaped; the platform value is a fixed literal.
        builder.Query = existingQuery
                        + $"platform=windows&currentVersion={Uri.EscapeDataString(currentVersion)}";
        return builder.Uri;
    }

    /// <summary>
    /// Blank or whitespace-only input counts as missing and throws with the manifest field name in
    /// the message.
    /// </summary>
    private static string NormalizeRequiredValue(string? value, string fieldName)
    {
        var normalized = NormalizeOptionalValue(value);
        return string.IsNullOrWhiteSpace(normalized)
            ? throw new InvalidDataException($"Update manifest is missing '{fieldName}'.")
            : normalized;
    }

    /// <summary>
    /// Same trimming as the manifest fields, but a missing value throws InvalidOperationException
    /// since it is a local state problem, not bad manifest data.
    /// </summary>
    private static string NormalizeCurrentVersion(string? value)
    {
        var normalized = NormalizeOptionalValue(value);
        return string.IsNullOrWhiteSpace(normalized)
            ? throw new InvalidOperationException("The current application version is unavailable.")
            : normalized;
    }

    private static string? NormalizeOptionalValue(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private static string NormalizeSha256(string? value)
    {
        // Lowercasing before the check means mixed-case manifest hashes are accepted and stored in
        // the same form ComputeSha256Async produces.
        var normalized = NormalizeRequiredValue(value, "sha256").ToLowerInvariant();
        // 64 hex characters is the text length of a 32-byte SHA-256 digest.
        return normalized.Length != 64 || normalized.Any(static character => !Uri.IsHexDigit(character))
            ? throw new InvalidDataException("Update manifest sha256 must be a 64-character hexadecimal string.")
            : normalized;
    }

    private static Uri ValidateHttpsUri(string? url, string settingName)
    {
        // UriKind.Absolute makes relative strings, and null, fail here with the setting name in
        // the message.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            throw new InvalidOperationException($"{settingName} must be a valid HTTPS URL.");
        }

        return ValidateHttpsUri(uri, settingName);
    }

    private static Uri ValidateHttpsUri(Uri uri, string settingName)
    {
        ArgumentNullException.ThrowIfNull(uri);
        // The scheme comparison ignores case, and an empty host is rejected even when the scheme
        // is HTTPS.
        if (!uri.IsAbsoluteUri
            || !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrWhiteSpace(uri.Host))
        {
            throw new InvalidOperationException($"{settingName} must be a valid HTTPS URL.");
        }

        return uri;
    }

    private static bool HasEncodedPathComponent(Uri uri)
    {
        // The escaped path catches percent signs that remain after parsing; the original string is
        // scanned next because parsing can unescape some sequences.
        if (uri.GetComponents(UriComponents.Path, UriFormat.UriEscaped).Contains('%'))
        {
            return true;
        }

        var originalUri = uri.OriginalString.AsSpan();
        // Without "://" there is no authority to skip, so a percent sign anywhere in the original
        // string counts.
        var authorityStart = originalUri.IndexOf("://", StringComparison.Ordinal);
        if (authorityStart < 0)
        {
            return originalUri.Contains('%');
        }

        // No '/' after the authority means no path, so nothing can be encoded.
        var pathStart = originalUri[(authorityStart + 3)..].IndexOf('/');
        if (pathStart < 0)
        {
            return false;
        }

        var path = originalUri[(authorityStart + 3 + pathStart)..];
        // The scan stops at '?' or '#', so percent-encoding in a query or fragment does not count
        // as an encoded path.
        var pathEnd = path.IndexOfAny(['?', '#']);
        return (pathEnd < 0 ? path : path[..pathEnd]).Contains('%');
    }

    private static bool IsRedirectStatusCode(HttpStatusCode statusCode) =>
        statusCode is HttpStatusCode.Moved or
            HttpStatusCode.Found or
            HttpStatusCode.RedirectMethod or
            HttpStatusCode.TemporaryRedirect or
            HttpStatusCode.PermanentRedirect;

    private static async Task<string> ComputeSha256Async(string path, CancellationToken cancellationToken)
    {
        using var sha256 = System.Security.Cryptography.SHA256.Create();
        await using var stream = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            81920,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        var hash = await sha256.ComputeHashAsync(stream, cancellationToken).ConfigureAwait(false);
        // Lowercase hex matches the normalized expected hash, although the comparisons also ignore
        // case.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    private async Task<AppUpdateDownloadResult> VerifyPackageAsync(
        AppUpdateCandidate candidate,
        string destinationPath,
        CancellationToken cancellationToken)
    {
        var verification = await packageVerifier.VerifyAsync(
            candidate,
            destinationPath,
            cancellationToken).ConfigureAwait(false);
        // A rejected verification becomes an exception carrying the authenticity state, so callers
        // never receive a result for an unaccepted package.
        return verification.IsAccepted
            ? new AppUpdateDownloadResult(destinationPath, verification.AuthenticityState)
            : throw new AppUpdateAuthenticityException(verification.AuthenticityState);
    }

    private void DeleteFileIfExists(string path, string fileKind)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            logger.LogError(
                exception,
                "Unable to clean {UpdateFileKind} from Service-owned update storage.",
                fileKind);
        }
    }
}
