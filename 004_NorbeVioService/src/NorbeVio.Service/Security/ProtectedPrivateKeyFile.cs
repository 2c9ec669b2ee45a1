/*
 * Stores a private identity, encrypted with the injected data protector, in a '<legacy>.dpapi'
 * file next to the configured legacy path; it migrates a plaintext file found there and deletes
 * that file once the encrypted copy is in place. WriteAsync stages ciphertext in
 * '<legacy>.dpapi.pending', restricts its ACL, flushes it to disk, then decrypts and compares it
 * with the plaintext before renaming it over the protected file. LoadAsync resolves the states
 * this can leave behind in a fixed order: protected file, then plaintext, then pending file, then
 * leftover legacy temp files, which block loading. LoadAsync, WriteAsync and Clear hold a
 * FixedProductionStorage binding of the runtime directory and call Beta1StorageMigration hooks
 * around reads, writes and deletes.
 */
using NorbeVio.Service.Configuration;
using Microsoft.Extensions.Logging;
using System.Security.Cryptography;
using System.Text.Json;

namespace NorbeVio.Service.Security;

/// <summary>
/// Persists local private identity material without exposing it through a configured path.
/// </summary>
public sealed class ProtectedPrivateKeyFile
{
    private readonly IWindowsSensitiveFileAcl fileAcl;
    private readonly IWindowsDataProtector protector;

    /// <summary>
    /// Initializes protected private-key storage with Windows ACLs and DPAPI.
    /// </summary>
    public ProtectedPrivateKeyFile(IWindowsSensitiveFileAcl fileAcl,
        IWindowsDataProtector protector)
    {
        this.fileAcl = fileAcl;
        this.protector = protector;
    }

    /// <summary>
    /// Returns the fixed DPAPI-protected path for the legacy private-key path.
    /// </summary>
    /// <param name="legacyPath">A legacy PEM or base64 private-key path.</param>
    public static string ProtectedPath(string legacyPath)
    {
        return legacyPath + ".dpapi";
    }

    private static string PendingPath(string legacyPath)
    {
        // Example: 'C:\data\key.pem' gives 'C:\data\key.pem.dpapi.pending'.
        return ProtectedPath(legacyPath) + ".pending";
    }

    /// <summary>
    /// Loads protected key material, adopting a previous plaintext identity file when present.
    /// </summary>
    public async Task<T?> LoadAsync<T>(string legacyPath, string purpose,
        Func<byte[], T?> validate, CancellationToken cancellationToken)
        where T : class
    {
        using var storageBinding = FixedProductionStorage.BindRuntimeDirectory(
            Path.GetDirectoryName(legacyPath));
        Beta1StorageMigration.BeforeIdentityRead(legacyPath);
        var protectedPath = ProtectedPath(legacyPath);
        // The protected file takes precedence over every other state; once it decrypts and
        // validates, leftover plaintext, temp files and any pending file are deleted. A decrypt or
        // validation failure throws before anything is deleted.
        if (Exists(protectedPath))
        {
            var recovered = await ReadProtectedAsync(protectedPath, purpose, validate,
                cancellationToken).ConfigureAwait(false);
            Beta1StorageMigration.BeforeIdentityWrite(legacyPath);
            DeleteLegacy(legacyPath);
            File.Delete(PendingPath(legacyPath));
            return recovered;
        }

        // Plaintext migration: the file's ACL is restricted before reading, the bytes are
        // validated and then written again in protected form, and the plaintext buffer is zeroed
        // even if a step throws.
        if (Exists(legacyPath))
        {
            await fileAcl.RestrictAsync(legacyPath, purpose, cancellationToken)
                .ConfigureAwait(false);
            var bytes = await File.ReadAllBytesAsync(legacyPath, cancellationToken)
                .ConfigureAwait(false);
            try
            {
                var value = Validate(bytes, validate);
                // The stale pending file is removed first, because otherwise WriteAsync would see
                // it and call back into LoadAsync, which would take this same branch again.
                File.Delete(PendingPath(legacyPath));
                await WriteAsync(legacyPath, purpose, bytes, validate, cancellationToken)
                    .ConfigureAwait(false);
                return value;
            }
            finally
            {
                CryptographicOperations.ZeroMemory(bytes);
            }
        }

        // A pending file with no protected file and no plaintext is promoted only after it
        // decrypts and validates; a partial file fails at that point and nothing is moved.
        if (Exists(PendingPath(legacyPath)))
        {
            var recovered = await ReadProtectedAsync(PendingPath(legacyPath), purpose,
                validate, cancellationToken).ConfigureAwait(false);
            Beta1StorageMigration.BeforeIdentityWrite(legacyPath);
            File.Move(PendingPath(legacyPath), protectedPath, overwrite: false);
            DeleteLegacy(legacyPath);
            return recovered;
        }

        // Matching legacy temp files make loading throw instead of returning null.
        if (LegacyTemporaryPaths(legacyPath).Any())
        {
            throw new IOException(
                "An unfinished legacy identity write requires recovery. " +
                "No replacement identity was generated.");
        }

        // Null is returned only when none of the four kinds of file is present.
        return null;
    }

    /// <summary>
    /// Replaces the identity under an exclusive pending boundary and deletes legacy bytes last.
    /// </summary>
    public async Task WriteAsync<T>(string legacyPath, string purpose,
        byte[] plaintext, Func<byte[], T?> validate,
        CancellationToken cancellationToken,
        Action<byte[]>? prepareCiphertext = null) where T : class
    {
        using var storageBinding = FixedProductionStorage.BindRuntimeDirectory(
            Path.GetDirectoryName(legacyPath));
        // Validation runs before any file is touched, so invalid plaintext never replaces an
        // existing identity.
        Validate(plaintext, validate);
        var protectedPath = ProtectedPath(legacyPath);
        var pendingPath = PendingPath(legacyPath);
        // An existing protected or pending file must load and validate first: a corrupt one makes
        // the write throw here, and a lone pending file is promoted before it gets replaced.
        if (Exists(protectedPath) || Exists(pendingPath))
        {
            _ = await LoadAsync(legacyPath, purpose, validate, cancellationToken)
                .ConfigureAwait(false);
        }

        Beta1StorageMigration.BeforeIdentityMutation(legacyPath);
        using var writeBinding = FixedProductionStorage.BindRuntimeDirectory(
            Path.GetDirectoryName(legacyPath), createIfMissing: true);
        // localMachine false keeps the ciphertext bound to the account running the code rather
        // than to the whole machine.
        var ciphertext = protector.Protect(plaintext, purpose, localMachine: false);
        prepareCiphertext?.Invoke(ciphertext);
        Beta1StorageMigration.StageIdentityPublication(legacyPath, ciphertext);
        bool verified = false;
        bool created = false;
        try
        {
            // The pending file is opened exclusively; the non-Windows branch uses CreateNew, so an
            // existing pending file makes the write fail instead of being truncated.
            await using (var stream = OperatingSystem.IsWindows()
                ? NorbeVio.Shared.Storage.WindowsFixedStorage.CreateSecureFile(pendingPath)
                : new FileStream(pendingPath, FileMode.CreateNew,
                    FileAccess.ReadWrite, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                // Set as soon as the file exists, so the finally removes a partial pending file if
                // any later step fails.
                created = true;
                await fileAcl.RestrictAsync(pendingPath, purpose, cancellationToken)
                    .ConfigureAwait(false);
                await stream.WriteAsync(ciphertext, cancellationToken).ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
                // Flush(true) asks the OS to write the bytes through to the device before the
                // read-back check.
                stream.Flush(flushToDisk: true);
            }

            await fileAcl.RestrictAsync(pendingPath, purpose, cancellationToken)
                .ConfigureAwait(false);
            var roundTrip = protector.Unprotect(
                await File.ReadAllBytesAsync(pendingPath, cancellationToken)
                    .ConfigureAwait(false), purpose);
            try
            {
                Validate(roundTrip, validate);
                // The fixed-time comparison catches a read-back that decrypts and validates but
                // differs from the original plaintext.
                if (!CryptographicOperations.FixedTimeEquals(plaintext, roundTrip))
                {
                    throw new IOException(
                        "Protected identity verification failed. The prior identity was retained.");
                }
            }
            finally
            {
                CryptographicOperations.ZeroMemory(roundTrip);
            }

            // From this point a failure keeps the pending file, because it has been verified and
            // LoadAsync can still promote it if the rename does not happen.
            verified = true;
            // This is the last cancellation point; the rename and cleanup after it do not check
            // the token.
            cancellationToken.ThrowIfCancellationRequested();
            // overwrite: true swaps in the new identity with a single rename; legacy plaintext is
            // deleted only after the new file is in place.
            File.Move(pendingPath, protectedPath, overwrite: true);
            DeleteLegacy(legacyPath);
            Beta1StorageMigration.BeforeIdentityRead(legacyPath);
        }
        finally
        {
            if (created && !verified) DeleteIfPresent(pendingPath);
        }
    }

    /// <summary>
    /// Removes every private-key and pending path owned by the configured identity.
    /// </summary>
    public void Clear(string legacyPath)
    {
        // When the migration hook reports that it handled the clear, nothing else here runs.
        if (Beta1StorageMigration.TryClearIdentity(legacyPath)) return;
        using var storageBinding = FixedProductionStorage.BindRuntimeDirectory(
            Path.GetDirectoryName(legacyPath));
        Beta1StorageMigration.BeforeIdentityClear(legacyPath);
        // Plaintext and temp files go first and the protected copy last.
        DeleteLegacy(legacyPath);
        DeleteIfPresent(PendingPath(legacyPath));
        DeleteIfPresent(ProtectedPath(legacyPath));
        Beta1StorageMigration.AfterIdentityClear(legacyPath);
    }

    private async Task<T?> ReadProtectedAsync<T>(string path, string purpose,
        Func<byte[], T?> validate, CancellationToken cancellationToken)
        where T : class
    {
        await fileAcl.RestrictAsync(path, purpose, cancellationToken).ConfigureAwait(false);
        var plaintext = protector.Unprotect(
            await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false),
            purpose);
        try
        {
            return Validate(plaintext, validate);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    /// <summary>
    /// Only parse-style failures from the caller's validator become InvalidDataException, and the
    /// original exception is not attached; other exceptions propagate unchanged, and a null result
    /// is returned as is.
    /// </summary>
    private static T? Validate<T>(byte[] plaintext, Func<byte[], T?> validate)
        where T : class
    {
        try
        {
            return validate(plaintext);
        }
        catch (Exception ex) when (ex is JsonException or FormatException
            or InvalidDataException or ArgumentException)
        {
            throw new InvalidDataException(
                "Local private-key state is invalid. Existing identity was retained; recovery is required.");
        }
    }

    private static void DeleteLegacy(string legacyPath)
    {
        DeleteIfPresent(legacyPath);
        // Temp files are deleted with File.Delete directly, so a failure on any of them
        // propagates.
        foreach (var temporary in LegacyTemporaryPaths(legacyPath)) File.Delete(temporary);
    }

    /// <summary>
    /// File.Delete already ignores a missing file; a missing directory is also ignored here.
    /// </summary>
    private static void DeleteIfPresent(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (DirectoryNotFoundException)
        {
        }
    }

    /// <summary>
    /// A directory or reparse point at the path throws IOException instead of counting as absent,
    /// so a link or folder at a key path stops every operation that checks it.
    /// </summary>
    private static bool Exists(string path)
    {
        try
        {
            var attributes = File.GetAttributes(path);
            if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint))
                != 0)
            {
                throw new IOException("Private-key storage requires a regular local file.");
            }

            return true;
        }
        catch (FileNotFoundException)
        {
            return false;
        }
        catch (DirectoryNotFoundException)
        {
            return false;
        }
    }

    /// <summary>
    /// Lazily yields files named prefix + GUID in 'N' form (32 hex digits) + '.tmp', with the
    /// prefix matched case-insensitively. For 'client-identity.json' the extra prefix
    /// 'client-identity.' is also tried; 'client-identity.json.' is 21 characters, so a match on it
    /// is 57 characters long. A missing directory yields nothing.
    /// </summary>
    private static IEnumerable<string> LegacyTemporaryPaths(string legacyPath)
    {
        var directory = Path.GetDirectoryName(legacyPath);
        if (!Directory.Exists(directory)) yield break;
        var name = Path.GetFileName(legacyPath);
        var prefixes = name == "client-identity.json"
            ? new[] { name + ".", "client-identity." }
            : new[] { name + "." };
        foreach (var path in Directory.EnumerateFiles(directory, "*.tmp"))
        {
            var temporary = Path.GetFileName(path);
            foreach (var prefix in prefixes)
            {
                if (temporary.Length != prefix.Length + 32 + 4 ||
                    !temporary.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
                var nonce = temporary[prefix.Length..^4];
                if (Guid.TryParseExact(nonce, "N", out _))
                {
                    yield return path;
                    // Stops at the first matching prefix so each file is yielded only once.
                    break;
                }
            }
        }
    }
}
