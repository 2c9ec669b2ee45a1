/*
 * Checks and enforces that this program's storage lives on the fixed local NTFS Windows volume,
 * with every object owned and controlled only by SYSTEM and Administrators. ValidatePlatform
 * checks the volume and the ancestor directories of the two roots. BindRuntimeDirectory then
 * checks a registry admission record and opens handles on ProgramData's ancestors and on four
 * runtime directories, comparing each directory's file identity with the recorded one. It also
 * places an empty guard file inside each of those directories and keeps all the handles open until
 * the binding is disposed. The Harden, Verify and Flush helpers reuse the same RequireObject and
 * RequireSecurity checks for payload trees.
 */
using System.ComponentModel;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Runtime.Versioning;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace NorbeVio.Shared.Storage;

[SupportedOSPlatform("windows")]
public static class WindowsFixedStorage
{
    /// <summary>
    /// Well-known SIDs for LocalSystem and the Builtin Administrators group; the owner and ACE
    /// checks below compare against these strings exactly.
    /// </summary>
    private const string SystemSid = "S-1-5-18";
    private const string AdminSid = "S-1-5-32-544";
    /// <summary>
    /// Accepted as an owner, and as a writer, only on ancestor directories where RequireSecurity
    /// runs with protectedObject false; protected objects reject it.
    /// </summary>
    private const string InstallerSid = "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464";
    /// <summary>
    /// Owner and group are Builtin Administrators, and the protected DACL grants full access only
    /// to SYSTEM and Administrators, inherited by child files and directories (OICI).
    /// </summary>
    public const string DirectorySddl = "O:BAG:BAD:P(A;OICI;FA;;;SY)(A;OICI;FA;;;BA)";
    /// <summary>
    /// Resolved on each access, so a changed special-folder location is picked up at once and never
    /// cached.
    /// </summary>
    public static string DataRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "NorbeVio");
    public static string ApplicationRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "NorbeVio");
    /// <summary>
    /// Throws IOException unless both roots sit on the Windows system drive, every ancestor
    /// directory is sound, and that drive is a fixed NTFS hard-disk volume.
    /// </summary>
    public static void ValidatePlatform()
    {
        string expectedRoot = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows))!;
        foreach (string path in new[] { DataRoot, ApplicationRoot })
        {
            // The Windows root must be a plain drive root such as "C:\"; a UNC or device path such
            // as "\\?\C:\" fails the length-3 test.
            if (expectedRoot.Length != 3
                || !char.IsAsciiLetter(expectedRoot[0])
                || expectedRoot[1] != ':'
                || expectedRoot[2] != '\\'
                || !path.StartsWith(expectedRoot, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Cyrafen storage requires standard ProgramData and Program Files on the Windows OS volume.");
            // Walks upward from the parent, e.g. for C:\ProgramData\NorbeVio it checks
            // C:\ProgramData and then C:\; the loop ends when GetDirectoryName returns null at the
            // root.
            for (string? directory = Path.GetDirectoryName(path); directory is not null; directory = Path.GetDirectoryName(directory))
            {
                using SafeFileHandle handle = Open(directory);
                // protectedObject false only requires that no principal other than SYSTEM,
                // Administrators or InstallerSid holds the masked write-type rights, so ordinary
                // OS directories pass.
                RequireObject(handle, true); RequireSecurity(handle, false);
            }
        }
        var device = new StringBuilder(1024);
        // The drive letter must map straight to a hard-disk volume device; a SUBST or network
        // mapping resolves to some other target and is rejected.
        if (QueryDosDevice(expectedRoot[..2], device, device.Capacity) == 0 || !device.ToString().StartsWith(@"\Device\HarddiskVolume", StringComparison.Ordinal))
            throw new IOException("Mapped, SUBST and alternate storage namespaces are unsupported.");
        var fileSystem = new StringBuilder(32);
        if (!GetVolumeInformation(expectedRoot, null!, 0, out _, out _, out _, fileSystem, fileSystem.Capacity)
            || fileSystem.ToString() != "NTFS"
            || GetDriveType(expectedRoot) != DriveFixed)
            throw new IOException("Cyrafen protected storage requires the fixed local NTFS Windows OS volume.");
    }
    /// <summary>
    /// Opens an existing file or directory with share read/write and returns the handle, which the
    /// caller owns. When absentAllowed is true and the error is 2 or 3 (file or path not found), it
    /// returns null instead of throwing.
    /// </summary>
    public static SafeFileHandle Open(string path, bool absentAllowed = false, bool harden = false)
    {
        // Backup semantics allow directories to be opened. Open-reparse-point opens the link
        // itself rather than its target, so RequireObject can see and reject the reparse
        // attribute. harden adds the rights SetKernelObjectSecurity needs.
        var handle = CreateFile(path, ReadAccess | (harden ? (WriteDac | WriteOwner) : 0), ShareRead | ShareWrite, IntPtr.Zero, OpenExisting, FileFlagBackupSemantics | FileFlagOpenReparsePoint, IntPtr.Zero);
        if (!handle.IsInvalid) return handle;
        // Read before Dispose, since disposing the invalid handle could overwrite the thread's
        // last error.
        int error = Marshal.GetLastWin32Error();
        handle.Dispose();
        if (absentAllowed && error is 2 or 3) return null!;
        throw new IOException("A fixed Cyrafen storage object is unavailable.", new Win32Exception(error));
    }
    /// <summary>
    /// Builds a volume-and-file-index identity that stays the same across renames. For example,
    /// volume 0x1A2B3C4D with index high 1 and low 0x2A gives "1a2b3c4d:000000010000002a".
    /// </summary>
    public static string ObjectId(SafeFileHandle handle)
    {
        if (!GetFileInformationByHandle(handle, out FileInformation info)) throw Failure();
        return $"{info.Volume:x8}:{info.IndexHigh:x8}{info.IndexLow:x8}";
    }
    /// <summary>
    /// Rejects reparse points and type mismatches. Files must also have exactly one link, so a hard
    /// link to a file elsewhere is refused.
    /// </summary>
    public static void RequireObject(SafeFileHandle handle, bool directory)
    {
        if (!GetFileInformationByHandle(handle, out FileInformation info)) throw Failure();
        if ((info.Attributes & FileAttributeReparsePoint) != 0 || ((info.Attributes & FileAttributeDirectory) != 0) != directory
            || (!directory && info.Links != 1)) throw new IOException("Reparse, hardlinked or unexpected Cyrafen storage objects are unsupported.");
    }
    /// <summary>
    /// Reads the owner and DACL through the handle, so the object checked is the one already opened
    /// and not whatever the path later names. It parses the descriptor from a byte copy and always
    /// frees the native buffer.
    /// </summary>
    public static void RequireSecurity(SafeFileHandle handle, bool protectedObject = true, bool allowUserRead = false)
    {
        uint status = GetSecurityInfo(handle, SeFileObject, DaclSecurityInformation | OwnerSecurityInformation, out _, out _, out _, out _, out IntPtr descriptor);
        if (status != 0) throw new IOException("Fixed storage security is unavailable.", new Win32Exception((int)status));
        try
        {
            byte[] bytes = new byte[(int)GetSecurityDescriptorLength(descriptor)];
            Marshal.Copy(descriptor, bytes, 0, bytes.Length);
            var security = new RawSecurityDescriptor(bytes, 0);
            string? owner = security.Owner?.Value;
            // SYSTEM or Administrators may own any object; InstallerSid may own only an
            // unprotected ancestor.
            if (owner != SystemSid && owner != AdminSid && (protectedObject || owner != InstallerSid)) throw new IOException("Fixed storage has an unsupported owner.");
            if (security.DiscretionaryAcl is null) throw new IOException("Fixed storage has no restrictive DACL.");
            int system = 0, administrators = 0;
            foreach (GenericAce ace in security.DiscretionaryAcl)
            {
                // Only plain allow/deny ACEs without callback conditions are understood; object
                // ACEs, compound ACEs and others throw, both here and for ancestors.
                if (ace is not CommonAce entry || entry.IsCallback) throw new IOException("Unsupported fixed storage ACL.");
                string sid = entry.SecurityIdentifier.Value;
                if (protectedObject)
                {
                    if (entry.AceQualifier != AceQualifier.AccessAllowed || sid is not (SystemSid or AdminSid)) throw new IOException("Cyrafen protected storage must allow only SYSTEM and Administrators.");
                    // Inherit-only ACEs do not apply to the object itself, so only effective ACEs
                    // add to each principal's accumulated mask.
                    if ((entry.AceFlags & AceFlags.InheritOnly) == 0) (sid == SystemSid ? ref system : ref administrators) |= entry.AccessMask;
                }
                else if (((entry.AceFlags & AceFlags.InheritOnly) == 0
                          || allowUserRead && sid != "S-1-3-0")
                         && entry.AceQualifier == AceQualifier.AccessAllowed
                         && sid is not (SystemSid or AdminSid or InstallerSid)
                         && (entry.AccessMask & (allowUserRead ? 0x500D0156 : 0x100D0040)) != 0)
                    throw new IOException("An OS storage ancestor can be replaced by an unauthorized principal.");
            }
            // 0x1F01FF is full file access; SYSTEM and Administrators must each hold all of it,
            // possibly spread across several ACEs, OR-ed together above.
            if (protectedObject && ((system & 0x1F01FF) != 0x1F01FF || (administrators & 0x1F01FF) != 0x1F01FF)) throw new IOException("Fixed storage lacks the required SYSTEM/Administrators access.");
        }
        finally { LocalFree(descriptor); }
    }
    /// <summary>
    /// A pure check: the whole binding is built and then released at once, so it throws on any
    /// mismatch but holds nothing afterwards.
    /// </summary>
    public static void RequireRuntimeDirectory(string directory)
    {
        using IDisposable binding = BindRuntimeDirectory(directory);
    }
    /// <summary>
    /// Returns a disposable that keeps ancestor, directory and guard handles open; the caller must
    /// dispose it to release them, in reverse order.
    /// </summary>
    public static IDisposable BindRuntimeDirectory(string directory)
    {
        // The empty name stands for DataRoot itself, and its position fixes the index into the
        // recorded DirectoryIds array.
        string[] names = ["", "tunnels", "Logs", "Updates"];
        // Normalises, e.g. "C:\ProgramData\NorbeVio\Logs\" becomes "...\Logs", so a trailing
        // separator still matches the case-insensitive comparison.
        string canonical = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
        if (!names.Any(name => string.Equals(canonical, Path.Combine(DataRoot, name), StringComparison.OrdinalIgnoreCase))) throw new IOException("Unsupported fixed runtime storage directory.");
        ValidatePlatform();
        // The 64-bit view is forced so a 32-bit process reads the same key rather than a
        // redirected one.
        using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
        using (var admission = key.OpenSubKey("SYSTEM\\NorbeVioFixedStorageV1") ?? throw new IOException("Fixed storage admission is missing."))
        {
            var acl = admission.GetAccessControl(AccessControlSections.Access | AccessControlSections.Owner);
            string? owner = acl.GetOwner(typeof(SecurityIdentifier)) is SecurityIdentifier account ? account.Value : null;
            // The key must have a protected (non-inherited) ACL and a SYSTEM or Administrators
            // owner.
            if (!acl.AreAccessRulesProtected || owner is not (SystemSid or AdminSid)) throw new IOException("Invalid fixed storage admission security.");
            int system = 0, administrators = 0;
            foreach (RegistryAccessRule rule in acl.GetAccessRules(true, true, typeof(SecurityIdentifier)))
            {
                string identity = rule.IdentityReference.Value;
                if (rule.AccessControlType != AccessControlType.Allow || identity is not (SystemSid or AdminSid)) throw new IOException("Invalid fixed storage admission access.");
                // Inherit-only rules reach only subkeys, so they do not count toward the key's own
                // access.
                if (!rule.PropagationFlags.HasFlag(PropagationFlags.InheritOnly))
                    (identity == SystemSid ? ref system : ref administrators) |= (int)rule.RegistryRights;
            }
            // 0xF003F is full key access, required of both principals just like the file check.
            if ((system & 0xF003F) != 0xF003F || (administrators & 0xF003F) != 0xF003F) throw new IOException("Incomplete fixed storage admission access.");
            // Only an unexpanded REG_SZ of at most 32768 chars is accepted, which bounds what is
            // handed to the JSON reader.
            if (admission.GetValue("Record", null, RegistryValueOptions.DoNotExpandEnvironmentNames) is not string quoted
                || admission.GetValueKind("Record") != RegistryValueKind.String || quoted.Length > 32768)
                throw new IOException("Invalid fixed storage admission record.");
            using JsonDocument record = SecurityJson.Read(Encoding.UTF8.GetBytes(quoted));
            JsonElement root = record.RootElement;
            // The record must be schema 1, in one of three phases, and list exactly one id per
            // entry in names.
            if (root.GetProperty("Schema").GetInt32() != 1
                || root.GetProperty("Phase").GetString() is not ("writer" or "migrated" or "committed")
                || root.GetProperty("DirectoryIds").GetArrayLength() != names.Length)
                throw new IOException("Fixed storage runtime writer is not admitted.");
            var binding = new RuntimeDirectoryBinding();
            try
            {
                // Bind from the top of the validated OS path downward.  The
                // ProgramData handle then prevents rename or reparse staging of
                // the complete ancestor path while the protected child is used.
                var ancestors = new Stack<string>();
                // Pushing while walking up and then enumerating the stack gives top-down order,
                // e.g. C:\ then C:\ProgramData.
                for (string? ancestor = Path.GetDirectoryName(DataRoot); ancestor is not null; ancestor = Path.GetDirectoryName(ancestor)) ancestors.Push(ancestor);
                foreach (string ancestor in ancestors)
                {
                    SafeFileHandle handle = Open(ancestor);
                    // Added before validation so that, if the check throws, the catch still
                    // disposes it together with earlier handles.
                    binding.Add(handle);
                    RequireObject(handle, true); RequireSecurity(handle, false);
                }
                for (int index = 0; index < names.Length; index++)
                {
                    SafeFileHandle handle = Open(Path.Combine(DataRoot, names[index]));
                    binding.Add(handle);
                    RequireObject(handle, true); RequireSecurity(handle);
                    string id = ObjectId(handle);
                    // Index 0 is DataRoot, which must also match RootId. A mismatch means the
                    // directory was replaced since it was recorded.
                    if (id != root.GetProperty("DirectoryIds")[index].GetString() || index == 0 && id != root.GetProperty("RootId").GetString()) throw new IOException("The bound fixed storage directory changed. Preserve it for controlled recovery.");
                    binding.Add(CreateOperationGuard(handle));
                    // Checked again after the guard exists, so the directory is confirmed while
                    // the guard handle is held.
                    RequireObject(handle, true); RequireSecurity(handle);
                }
                return binding;
            }
            catch { binding.Dispose(); throw; }
        }
    }
    /// <summary>
    /// Opens or creates the empty guard file inside the directory and returns its handle to the
    /// caller.
    /// </summary>
    private static SafeFileHandle CreateOperationGuard(SafeFileHandle directory)
    {
        IntPtr name = Marshal.StringToHGlobalUni(".cyrafen-operation.guard");
        IntPtr unicode = Marshal.AllocHGlobal(Marshal.SizeOf<UnicodeString>());
        SafeFileHandle? guard = null;
        try
        {
            // UNICODE_STRING lengths are in bytes with no terminator: 24 chars give 48; checked
            // throws rather than wrapping past 65535.
            Marshal.StructureToPtr(new UnicodeString { Length = checked((ushort)(".cyrafen-operation.guard".Length * sizeof(char))), MaximumLength = checked((ushort)(".cyrafen-operation.guard".Length * sizeof(char))), Buffer = name }, unicode, false);
            WithSecurity("O:BAG:BAD:P(A;;FA;;;SY)(A;;FA;;;BA)", security =>
            {
                // The name is resolved relative to the open directory handle and not through a
                // path, so it lands in the directory that was already checked. The descriptor
                // applies only if the file is created.
                var attributes = new ObjectAttributes { Length = Marshal.SizeOf<ObjectAttributes>(), RootDirectory = directory.DangerousGetHandle(), ObjectName = unicode, Attributes = 0x40 | 0x1000, SecurityDescriptor = security.Descriptor };
                // Open-if reuses an existing guard or creates one; the non-directory option makes
                // a directory of that name fail instead of opening.
                int status = NtCreateFile(out guard, Synchronize | ReadAccess, ref attributes, out _, IntPtr.Zero, FileAttributeHidden, ShareRead | ShareWrite, FileOpenIfAction, FileOpenReparsePointArgument | FileNonDirectoryFile | FileSynchronousIoNonalert, IntPtr.Zero, 0);
                // Keeps the directory SafeFileHandle from being finalized while its raw handle is
                // in use by the native call.
                GC.KeepAlive(directory);
                if (status < 0) throw new IOException("Unable to bind the fixed directory against reparse replacement.", new Win32Exception((int)RtlNtStatusToDosError(status)));
            });
            RequireOperationGuard(guard!);
            return guard!;
        }
        catch { guard?.Dispose(); throw; }
        finally { Marshal.FreeHGlobal(unicode); Marshal.FreeHGlobal(name); }
    }
    /// <summary>
    /// Returns false for any path that is not a guard file directly inside one of the four runtime
    /// directories. For one that is, it returns true once the guard passes the checks, and throws
    /// if it fails them.
    /// </summary>
    public static bool TryVerifyOperationGuard(string path)
    {
        if (!string.Equals(Path.GetFileName(path), ".cyrafen-operation.guard", StringComparison.OrdinalIgnoreCase)) return false;
        string parent = Path.TrimEndingDirectorySeparator(Path.GetFullPath(Path.GetDirectoryName(path)!));
        if (!new[] { "", "tunnels", "Logs", "Updates" }.Any(child => string.Equals(parent, Path.Combine(DataRoot, child), StringComparison.OrdinalIgnoreCase))) return false;
        using SafeFileHandle guard = Open(path);
        RequireOperationGuard(guard);
        return true;
    }
    /// <summary>
    /// A guard must be a single-link, non-reparse, protected and zero-length file.
    /// </summary>
    private static void RequireOperationGuard(SafeFileHandle guard)
    {
        RequireObject(guard, false);
        RequireSecurity(guard);
        if (!GetFileInformationByHandle(guard, out FileInformation information)) throw Failure();
        if (information.SizeHigh != 0 || information.SizeLow != 0) throw new IOException("A fixed storage operation guard contains unexpected data.");
    }
    /// <summary>
    /// CreateDirectory fails if the path already exists, so the directory is created fresh with
    /// DirectorySddl and then checked again through a handle.
    /// </summary>
    public static void CreateDirectoryExclusive(string path)
    {
        WithSecurity(DirectorySddl, security => { if (!CreateDirectory(path, ref security)) throw Failure(); });
        using SafeFileHandle handle = Open(path);
        RequireObject(handle, true); RequireSecurity(handle);
    }
    /// <summary>
    /// Applies the protected descriptor to the object and then recurses into children, so each
    /// directory is hardened before its contents are listed. Guards are checked but left unchanged.
    /// </summary>
    public static void HardenTree(string root)
    {
        if (TryVerifyOperationGuard(root)) return;
        using SafeFileHandle handle = Open(root, harden: true);
        // Files get a non-inheriting DACL; directories get the OICI form so new children inherit
        // it.
        bool directory = (File.GetAttributes(root) & FileAttributes.Directory) != 0;
        RequireObject(handle, directory);
        WithSecurity(directory ? DirectorySddl : "O:BAG:BAD:P(A;;FA;;;SY)(A;;FA;;;BA)", security =>
        {
            // The protected-DACL flag stops inheritance from the parent, so the object carries
            // only the explicit two-principal DACL.
            if (!SetKernelObjectSecurity(handle, ProtectedDaclSecurityInformation | DaclSecurityInformation | OwnerSecurityInformation, security.Descriptor)) throw Failure();
        });
        RequireSecurity(handle);
        if (directory) foreach (string child in Directory.EnumerateFileSystemEntries(root)) HardenTree(child);
    }
    /// <summary>
    /// Checks the same rules as HardenTree without changing anything. With allowUserRead, each
    /// object is judged by the looser ancestor rule, which allows read-type access.
    /// </summary>
    public static void VerifyTree(string root, bool allowUserRead = false)
    {
        if (TryVerifyOperationGuard(root)) return;
        using SafeFileHandle handle = Open(root);
        bool directory = (File.GetAttributes(root) & FileAttributes.Directory) != 0;
        RequireObject(handle, directory);
        RequireSecurity(handle, !allowUserRead, allowUserRead);
        if (directory) foreach (string child in Directory.EnumerateFileSystemEntries(root)) VerifyTree(child, allowUserRead);
    }
    /// <summary>
    /// CreateNew throws if the file exists, and FileShare.None keeps others out while the stream is
    /// open. The file gets a protected DACL for SYSTEM and Administrators only.
    /// </summary>
    public static FileStream CreateSecureFile(string path)
    {
        var security = new FileSecurity();
        security.SetSecurityDescriptorSddlForm("O:BAG:BAD:P(A;;FA;;;SY)(A;;FA;;;BA)");
        return new FileInfo(path).Create(FileMode.CreateNew, FileSystemRights.ListDirectory | FileSystemRights.CreateFiles | FileSystemRights.AppendData | FileSystemRights.ReadExtendedAttributes | FileSystemRights.WriteExtendedAttributes | FileSystemRights.ReadAttributes | FileSystemRights.WriteAttributes | FileSystemRights.ReadPermissions, FileShare.None, 4096, FileOptions.WriteThrough, security);
    }
    /// <summary>
    /// Opens the system volume as "\\.\C:" and flushes its buffers; any open or flush failure
    /// throws.
    /// </summary>
    public static void FlushOsVolume()
    {
        string expectedRoot = Path.GetPathRoot(DataRoot)!;
        using SafeFileHandle volume = CreateFile(@"\\.\" + expectedRoot[..2], GenericRead | GenericWrite, ShareRead | ShareWrite, IntPtr.Zero, OpenExisting, 0, IntPtr.Zero);
        if (volume.IsInvalid || !FlushFileBuffers(volume)) throw Failure();
    }
    /// <summary>
    /// The tree is verified before flushing, then each file is flushed and finally the whole
    /// volume.
    /// </summary>
    public static void FlushPayload(string root, bool allowUserRead = false)
    {
        VerifyTree(root, allowUserRead);
        foreach (string path in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
        {
            // Retries sharing and lock violations (errors 32 and 33) every 100 ms, up to 50
            // attempts, or about 5 seconds, before throwing.
            for (int attempt = 0; ; )
            {
                using SafeFileHandle handle = CreateFile(path, GenericWrite, ShareRead, IntPtr.Zero, OpenExisting, FileFlagOpenReparsePoint, IntPtr.Zero);
                if (!handle.IsInvalid)
                {
                    if (!FlushFileBuffers(handle)) throw Failure();
                    break;
                }
                int error = Marshal.GetLastWin32Error();
                if ((error is not (32 or 33)) || ++attempt >= 50)
                    throw new IOException("Unable to flush the stopped fixed payload. Preserve it and rerun Setup after its prior process exits.", new Win32Exception(error));
                Thread.Sleep(100);
            }
        }
        FlushOsVolume();
    }
    /// <summary>
    /// Reads the thread's last Win32 error, so it must be built right after the failing call.
    /// </summary>
    private static IOException Failure() => new("Unable to establish fixed storage security or persistence.", new Win32Exception(Marshal.GetLastWin32Error()));
    /// <summary>
    /// The native descriptor lives only while the action runs and is freed afterwards, so the
    /// action must not keep it.
    /// </summary>
    private static void WithSecurity(string sddl, Action<SecurityAttributes> action)
    {
        if (!ConvertStringSecurityDescriptorToSecurityDescriptor(sddl, 1, out IntPtr descriptor, out _)) throw Failure();
        try { action(new SecurityAttributes { Length = Marshal.SizeOf<SecurityAttributes>(), Descriptor = descriptor }); }
        finally { LocalFree(descriptor); }
    }
    /// <summary>
    /// Owns the handles added during binding. Dispose closes them newest first, so guards close
    /// before their directories and directories before their ancestors.
    /// </summary>
    private sealed class RuntimeDirectoryBinding : IDisposable
    {
        internal void Add(SafeFileHandle handle) => _handles.Add(handle);
        public void Dispose()
        {
            for (int index = _handles.Count - 1; index >= 0; index--) _handles[index].Dispose();
            _handles.Clear();
        }
        private readonly List<SafeFileHandle> _handles = [];
    }
    private const uint FileAttributeDirectory = 0x10, FileAttributeHidden = 0x2, FileAttributeReparsePoint = 0x400, FileFlagBackupSemantics = 0x02000000, FileFlagOpenReparsePoint = 0x00200000, FileNonDirectoryFile = 0x00000040, FileOpenIfAction = 0x00000003, FileOpenReparsePointArgument = 0x00200000, FileSynchronousIoNonalert = 0x00000020, GenericRead = 0x80000000, GenericWrite = 0x40000000, ReadAccess = 0x00020081, Synchronize = 0x00100000, OpenExisting = 3, ShareRead = 1, ShareWrite = 2, DriveFixed = 3;
    private const uint OwnerSecurityInformation = 1, DaclSecurityInformation = 4, ProtectedDaclSecurityInformation = 0x80000000, WriteDac = 0x00040000, WriteOwner = 0x00080000;
    private const int SeFileObject = 1;
    [DllImport("ntdll.dll")] private static extern int NtCreateFile(out SafeFileHandle file, uint access, ref ObjectAttributes attributes, out IoStatus io, IntPtr allocation, uint fileAttributes, uint share, uint disposition, uint options, IntPtr ea, uint eaLength);
    [DllImport("ntdll.dll")] private static extern uint RtlNtStatusToDosError(int status);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern SafeFileHandle CreateFile(string path, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool CreateDirectory(string path, ref SecurityAttributes security);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetFileInformationByHandle(SafeFileHandle handle, out FileInformation info);
    [DllImport("advapi32.dll")] private static extern uint GetSecurityInfo(SafeFileHandle handle, int type, uint information, out IntPtr owner, out IntPtr group, out IntPtr dacl, out IntPtr sacl, out IntPtr descriptor);
    [DllImport("advapi32.dll")] private static extern uint GetSecurityDescriptorLength(IntPtr descriptor);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool ConvertStringSecurityDescriptorToSecurityDescriptor(string text, uint revision, out IntPtr descriptor, out uint size);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool SetKernelObjectSecurity(SafeFileHandle handle, uint information, IntPtr descriptor);
    [DllImport("kernel32.dll")] private static extern IntPtr LocalFree(IntPtr memory);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool FlushFileBuffers(SafeFileHandle handle);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern uint QueryDosDevice(string device, StringBuilder target, int capacity);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool GetVolumeInformation(string root, StringBuilder name, int nameSize, out uint serial, out uint maximum, out uint flags, StringBuilder filesystem, int size);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern uint GetDriveType(string root);
    /// <summary>
    /// Field order matches the native by-handle file information record and is needed for the
    /// marshalled layout.
    /// </summary>
    private struct FileInformation { public uint Attributes, CreatedLow, CreatedHigh, AccessedLow, AccessedHigh, WrittenLow, WrittenHigh, Volume, SizeHigh, SizeLow, Links, IndexHigh, IndexLow; }
    private struct SecurityAttributes { public int Length; public IntPtr Descriptor; public int Inherit; }
    private struct IoStatus { public IntPtr Status; public nuint Information; }
    /// <summary>
    /// Layout must match the native object-attributes structure. Length is set to its marshalled
    /// size before each use.
    /// </summary>
    private struct ObjectAttributes { public int Length; public IntPtr RootDirectory, ObjectName; public uint Attributes; public IntPtr SecurityDescriptor, SecurityQualityOfService; }
    private struct UnicodeString { public ushort Length, MaximumLength; public IntPtr Buffer; }
}
