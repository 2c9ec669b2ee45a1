/*
 * Replaces the access control list on a file or directory with a protected list that grants full
 * control to LocalSystem and Administrators and to no one else. RestrictAsync does all its work
 * synchronously and returns a completed task; on non-Windows it returns at once without checking
 * its arguments. Argument and cancellation failures are thrown directly, while any failure while
 * applying the ACL, including a missing path, is logged and rethrown as IOException with the
 * original as inner exception.
 */
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Extensions.Logging;

namespace NorbeVio.Service.Security;

public sealed class WindowsSensitiveFileAcl : IWindowsSensitiveFileAcl
{
    private readonly ILogger<WindowsSensitiveFileAcl> logger;

    /// <summary>
    /// String forms of the two SIDs that the rules below grant access to, exposed to the rest of
    /// the assembly.
    /// </summary>
    internal const string LocalSystemSidValue = "S-1-5-18";
    internal const string BuiltinAdministratorsSidValue = "S-1-5-32-544";

    public WindowsSensitiveFileAcl(ILogger<WindowsSensitiveFileAcl> logger)
    {
        this.logger = logger;
    }

    public Task RestrictAsync(string path, string fileKind, CancellationToken cancellationToken = default)
    {
        if (!OperatingSystem.IsWindows())
        {
            return Task.CompletedTask;
        }

        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("A sensitive file path is required.", nameof(path));
        }

        if (string.IsNullOrWhiteSpace(fileKind))
        {
            throw new ArgumentException("A sensitive file kind is required.", nameof(fileKind));
        }

        cancellationToken.ThrowIfCancellationRequested();

        try
        {
            // Directories are checked first; a path that is neither a directory nor a file throws
            // inside the try, so it is logged and wrapped like any other failure.
            if (Directory.Exists(path))
            {
                new DirectoryInfo(path).SetAccessControl(CreateDirectorySecurity());
            }
            else if (File.Exists(path))
            {
                new FileInfo(path).SetAccessControl(CreateFileSecurity());
            }
            else
            {
                throw new FileNotFoundException(
                    $"The sensitive {fileKind} path does not exist.",
                    path);
            }
        }
        catch (Exception ex)
        {
            logger.LogError(
                ex,
                "Unable to apply the restricted Windows ACL to {SensitiveFileKind} at {SensitiveFilePath}.",
                fileKind,
                path);
            throw new IOException($"Unable to secure {fileKind} at '{path}'.", ex);
        }

        return Task.CompletedTask;
    }

    [SupportedOSPlatform("windows")]
    internal static FileSecurity CreateFileSecurity()
    {
        var security = new FileSecurity();
        // No inheritance flags are used, since a file has no children.
        ConfigureRestrictedAccess(security, InheritanceFlags.None);
        return security;
    }

    [SupportedOSPlatform("windows")]
    internal static DirectorySecurity CreateDirectorySecurity()
    {
        var security = new DirectorySecurity();
        // Container and object inheritance make both rules flow to subfolders and files created
        // inside the directory later.
        ConfigureRestrictedAccess(
            security,
            InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit);
        return security;
    }

    [SupportedOSPlatform("windows")]
    private static void ConfigureRestrictedAccess(
        FileSystemSecurity security,
        InheritanceFlags inheritanceFlags)
    {
        // Turns off inheritance from the parent and drops inherited entries, so only the two rules
        // added here apply.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);

        var localSystem = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        var administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);

        security.AddAccessRule(CreateFullControlRule(localSystem, inheritanceFlags));
        security.AddAccessRule(CreateFullControlRule(administrators, inheritanceFlags));
    }

    [SupportedOSPlatform("windows")]
    private static FileSystemAccessRule CreateFullControlRule(
        SecurityIdentifier sid,
        InheritanceFlags inheritanceFlags)
    {
        // PropagationFlags.None applies the rule to the object itself as well as to any children
        // that inherit it.
        return new FileSystemAccessRule(
            sid,
            FileSystemRights.FullControl,
            inheritanceFlags,
            PropagationFlags.None,
            AccessControlType.Allow);
    }
}
