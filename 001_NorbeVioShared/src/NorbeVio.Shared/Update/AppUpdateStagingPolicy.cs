/*
 * Decides whether a path given for installation is an installer the Service staged. The
 * constructor fixes the staged root, which defaults to the shared updates directory.
 * IsStagedInstaller runs the cheap checks first: a fully qualified path, the exact folder, the
 * file-name shape and a plain file. Only then does it hash the file and, last of all, ask the
 * resolver for a verified artifact. A failed check, or one of the listed I/O or argument errors,
 * gives false instead of throwing.
 */
using System.Security.Cryptography;
using NorbeVio.Shared.Configuration;

namespace NorbeVio.Shared.Update;

/// <summary>
/// The identity an installer handed to the elevated helper must have.
/// </summary>
public sealed record AppUpdateVerifiedArtifact(string ExpectedPublisher, string ExpectedFileName)
{
    public string ExpectedVersion { get; init; } = string.Empty;
}

/// <summary>
/// Accepts only an installer the Service staged: a regular file directly in the staged root, named
/// NorbeVio-Update-&lt;sha256&gt;.exe, whose content still has that SHA-256, and for which the
/// caller's resolver names a verified artifact.
/// </summary>
public sealed class AppUpdateStagingPolicy
{
    public const string InstallerFilePrefix = "NorbeVio-Update-";

    private readonly Func<string, AppUpdateVerifiedArtifact?> _resolveArtifact;
    private readonly string _stagedRoot;

    public AppUpdateStagingPolicy(Func<string, AppUpdateVerifiedArtifact?> resolveArtifact, string? stagedRoot = null)
    {
        ArgumentNullException.ThrowIfNull(resolveArtifact);
        _resolveArtifact = resolveArtifact;
        // The root is normalised once, so the folder comparison below works on full paths on both
        // sides.
        _stagedRoot = Path.GetFullPath(stagedRoot ?? NorbeVioDataPaths.UpdatesDirectory);
    }

    public bool IsStagedInstaller(string setupPath)
    {
        try
        {
            // A relative path is rejected before GetFullPath, which would otherwise resolve it
            // against the current directory.
            if (string.IsNullOrWhiteSpace(setupPath) || !Path.IsPathFullyQualified(setupPath))
            {
                return false;
            }

            var fullPath = Path.GetFullPath(setupPath);
            var comparison = Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            // The parent folder must equal the root exactly, so files in subfolders fail. The
            // comparison ignores case only where the separator is a backslash, and trimming the
            // root's trailing separator lets a root given as "...\Updates\" still match.
            if (!string.Equals(Path.GetDirectoryName(fullPath), Path.TrimEndingDirectorySeparator(_stagedRoot), comparison))
            {
                return false;
            }

            var fileName = Path.GetFileName(fullPath);
            // The name must be exactly 84 characters: the 16-character prefix, 64 hex digits and
            // ".exe". The 64 digits in between are the expected SHA-256.
            var sha256 = fileName.Length == InstallerFilePrefix.Length + 64 + 4
                && fileName.StartsWith(InstallerFilePrefix, comparison)
                && fileName.EndsWith(".exe", comparison)
                    ? fileName.Substring(InstallerFilePrefix.Length, 64)
                    : null;
            if (sha256 is null || !sha256.All(Uri.IsHexDigit))
            {
                return false;
            }

            var attributes = File.GetAttributes(fullPath);
            // Directories and reparse points (links and junctions) are refused, so the hash is
            // taken from a regular file.
            if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
            {
                return false;
            }

            string actual;
            using (var stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var hash = SHA256.Create())
            {
                // BitConverter gives upper-case hex pairs joined by dashes. With the dashes
                // removed, the result is compared to the name's digits ignoring case.
                actual = BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", string.Empty);
            }

            // The resolver runs only after the hash matches, and it receives the normalised full
            // path.
            return string.Equals(actual, sha256, StringComparison.OrdinalIgnoreCase)
                && _resolveArtifact(fullPath) is not null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // Only these exception types become false. Anything else, including an exception
            // thrown by the resolver, propagates.
            return false;
        }
    }
}
