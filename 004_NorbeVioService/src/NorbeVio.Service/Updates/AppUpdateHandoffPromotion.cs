/*
 * Swaps a staged helper directory into the live "update-handoff" directory under an application
 * root. The old copy is kept as "update-handoff.previous" until the new one is in place. Promote
 * checks the staged payload (required files present, non-empty, not reparse points, product
 * version equal to the expected one), moves current to previous, moves staged to current, then
 * tries to delete previous. TryCleanupPrevious handles a leftover previous directory on a later
 * start. Every directory path goes through GetChildDirectory, which keeps names to direct children
 * of the root.
 */
using Microsoft.Extensions.Logging;

namespace NorbeVio.Service.Updates;

/// <summary>
/// Promotes the separate Service-authored update helper after the launching
/// old process exits. Callers own the durable rollback boundary.
/// </summary>
internal static class AppUpdateHandoffPromotion
{
    internal const string StagedDirectoryName = "update-handoff.next";
    private const string PreviousDirectoryName = "update-handoff.previous";
    private const string InstallerTransactionMarkerRelativePath =
        @"NorbeVio\Updates\Rollback\pending.txt";
    /// <summary>
    /// Each name must exist in the staged directory as a non-empty regular file, not a reparse
    /// point; the executable entry is also the file whose version is compared.
    /// </summary>
    private static readonly string[] RequiredPayloadFileNames =
    {
        "NorbeVio.UpdateHandoff.exe",
        "NorbeVio.UpdateHandoff.dll",
        "NorbeVio.UpdateHandoff.deps.json",
        "NorbeVio.UpdateHandoff.runtimeconfig.json",
        "NorbeVio.Shared.dll"
    };

    /// <summary>
    /// An installer-owned rollback marker means the installer transaction, not
    /// this Service handoff, is authoritative. Service startup must not move,
    /// delete, or recover helper or UI payloads while that transaction exists.
    /// </summary>
    public static bool HasPendingInstallerTransaction(string? markerPath = null)
    {
        // With no explicit path, the marker is looked up under the machine-wide common application
        // data folder; a caller-supplied path replaces that location.
        var path = markerPath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            InstallerTransactionMarkerRelativePath);
        return File.Exists(Path.GetFullPath(path));
    }

    public static string GetApplicationRoot(string serviceBaseDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(serviceBaseDirectory);

        var normalizedServiceDirectory = Path.TrimEndingDirectorySeparator(
            Path.GetFullPath(serviceBaseDirectory));
        // Example: "C:\App\service\" trims to "C:\App\service", so the root is "C:\App".
        var applicationRoot = Path.GetFullPath(Path.Combine(normalizedServiceDirectory, ".."));

        // Only a directory whose last segment is "service" (in any case) is accepted, so
        // "C:\App\bin" throws even though its root was already computed.
        if (!string.Equals(Path.GetFileName(normalizedServiceDirectory), "service", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("The Service base directory is outside the installed Cyrafen layout.");
        }

        return applicationRoot;
    }

    public static bool HasStagedPayload(string applicationRoot)
    {
        return Directory.Exists(GetChildDirectory(applicationRoot, StagedDirectoryName));
    }

    public static void TryCleanupPrevious(string applicationRoot, ILogger logger)
    {
        var previousDirectory = GetChildDirectory(applicationRoot, PreviousDirectoryName);
        var currentDirectory = GetChildDirectory(applicationRoot, "update-handoff");
        if (!Directory.Exists(previousDirectory))
        {
            return;
        }

        try
        {
            RejectReparsePoint(previousDirectory, "previous handoff helper directory");
            // When a live current helper exists, previous is only a stale copy and is deleted.
            if (Directory.Exists(currentDirectory))
            {
                Directory.Delete(previousDirectory, recursive: true);
                logger.LogInformation("Removed the stale prior app update handoff helper payload.");
            }
            else if (!HasStagedPayload(applicationRoot))
            {
                // Current missing and nothing staged means a promotion stopped between its two
                // moves, so previous becomes current again; if staged exists, previous is left for
                // Promote.
                Directory.Move(previousDirectory, currentDirectory);
                logger.LogWarning("Recovered the prior app update handoff helper after an interrupted promotion.");
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // The new helper is already installed. Continued old-version processes
            // can keep a file handle open; retrying on a later start is sufficient.
            logger.LogDebug(error, "Deferred cleanup of the prior app update handoff helper payload.");
        }
        catch (InvalidDataException error)
        {
            logger.LogError(error, "Rejected an unsafe prior app update handoff helper payload.");
        }
    }

    public static void Promote(string applicationRoot, string expectedVersion)
    {
        // ProductVersion is read from the executable's version resource; the null-forgiving
        // operator lets a missing value pass on as null to the version comparison.
        Promote(applicationRoot, expectedVersion, static executablePath =>
            System.Diagnostics.FileVersionInfo.GetVersionInfo(executablePath).ProductVersion!);
    }

    internal static void Promote(
        string applicationRoot,
        string expectedVersion,
        Func<string, string> productVersionProvider)
    {
        ArgumentNullException.ThrowIfNull(productVersionProvider);
        var normalizedRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(applicationRoot));
        var stagedDirectory = GetChildDirectory(normalizedRoot, StagedDirectoryName);
        var currentDirectory = GetChildDirectory(normalizedRoot, "update-handoff");
        var previousDirectory = GetChildDirectory(normalizedRoot, PreviousDirectoryName);

        try
        {
            ValidatePayloadDirectory(stagedDirectory, expectedVersion, productVersionProvider);
        }
        catch (InvalidDataException)
        {
            // On a rejected payload, a previous copy left by an interrupted run is restored when
            // current is missing, so the rethrow still leaves a helper in place; a missing staged
            // directory throws DirectoryNotFoundException, which this catch does not handle.
            if (!Directory.Exists(currentDirectory) && Directory.Exists(previousDirectory))
            {
                RejectReparsePoint(previousDirectory, "previous handoff helper directory");
                Directory.Move(previousDirectory, currentDirectory);
            }

            throw;
        }

        // When current is absent, previous survives this block and is the only helper copy until
        // the staged move succeeds.
        var keptStalePrevious = Directory.Exists(previousDirectory);
        if (keptStalePrevious)
        {
            RejectReparsePoint(
                previousDirectory,
                "previous handoff helper directory");
            if (Directory.Exists(currentDirectory))
            {
                Directory.Delete(previousDirectory, recursive: true);
                keptStalePrevious = false;
            }
        }
        var movedCurrentToPrevious = false;
        if (Directory.Exists(currentDirectory))
        {
            RejectReparsePoint(currentDirectory, "installed handoff helper directory");
            // Moving current aside instead of deleting it keeps the old helper restorable if the
            // next move fails.
            Directory.Move(currentDirectory, previousDirectory);
            movedCurrentToPrevious = true;
        }

        try
        {
            Directory.Move(stagedDirectory, currentDirectory);
        }
        catch
        {
            // Rolls back only when this call did the move and current did not appear, putting the
            // old helper back before rethrowing.
            if (movedCurrentToPrevious &&
                !Directory.Exists(currentDirectory) &&
                Directory.Exists(previousDirectory))
            {
                Directory.Move(previousDirectory, currentDirectory);
            }

            throw;
        }

        // Deletion is best-effort: locked files leave previous in place for TryCleanupPrevious on
        // a later start.
        if (keptStalePrevious || Directory.Exists(previousDirectory))
        {
            try
            {
                Directory.Delete(previousDirectory, recursive: true);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // Later startup cleanup retains the same fail-closed validation.
            }
        }
    }

    private static void ValidatePayloadDirectory(
        string directory,
        string expectedVersion,
        Func<string, string> productVersionProvider)
    {
        if (!Directory.Exists(directory))
        {
            throw new DirectoryNotFoundException("The staged app update handoff helper is missing.");
        }

        RejectReparsePoint(directory, "staged handoff helper directory");
        var executablePath = Path.Combine(directory, "NorbeVio.UpdateHandoff.exe");
        foreach (var fileName in RequiredPayloadFileNames)
        {
            var path = Path.Combine(directory, fileName);
            if (!File.Exists(path) ||
                (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0 ||
                new FileInfo(path).Length <= 0)
            {
                throw new InvalidDataException("The staged app update handoff payload is incomplete or unsafe.");
            }
        }

        var actualVersion = productVersionProvider(executablePath);
        // Both strings must parse and compare equal; for example, expected "1.4.0" against actual
        // "1.4.1" throws, and so does a ProductVersion that does not parse.
        if (!SemanticVersion.TryParse(expectedVersion, out var expected) ||
            !SemanticVersion.TryParse(actualVersion, out var actual) ||
            actual.CompareTo(expected) != 0)
        {
            throw new InvalidDataException("The staged app update handoff helper version does not match the running Service.");
        }
    }

    private static string GetChildDirectory(string applicationRoot, string directoryName)
    {
        var normalizedRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(applicationRoot));
        var childDirectory = Path.GetFullPath(Path.Combine(normalizedRoot, directoryName));
        // Rejects names that do not resolve to a direct child: root "C:\App" with "..\x" resolves
        // to "C:\x", whose parent "C:\" differs from the root.
        if (!string.Equals(
            Path.GetDirectoryName(childDirectory),
            normalizedRoot,
            PathComparison))
        {
            throw new InvalidOperationException("The app update handoff directory escaped the installed application root.");
        }

        return childDirectory;
    }

    private static void RejectReparsePoint(string path, string description)
    {
        // File.GetAttributes also works on directories, so the same check covers both the helper
        // folders and single files.
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
        {
            throw new InvalidDataException($"The {description} cannot be a reparse point.");
        }
    }

    /// <summary>
    /// Paths compare case-insensitively on Windows and ordinally elsewhere.
    /// </summary>
    private static StringComparison PathComparison =>
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
}
