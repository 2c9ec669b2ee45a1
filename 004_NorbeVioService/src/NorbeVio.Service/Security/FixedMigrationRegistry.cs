/*
 * Keeps one string record and a per-boot nonce in a registry key under HKLM\SYSTEM in the 64-bit
 * view, and refuses any key whose security is not limited to SYSTEM and Administrators. The
 * constructor only opens the state key when it already exists. Write and BootSession create it on
 * demand through StateForWrite, and every key they open goes through Create, which both requests a
 * restrictive descriptor and verifies the ACL the key actually has. Writes and removals are
 * followed by RegFlushKey before returning, and a failed flush surfaces as IOException carrying
 * the Win32 error.
 */
using System.Runtime.Versioning;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ComponentModel;
using Microsoft.Win32;

namespace NorbeVio.Service.Security;

[SupportedOSPlatform("windows")]
internal sealed class FixedMigrationRegistry : IDisposable
{
    /// <summary>
    /// Well-known SIDs for LocalSystem and BUILTIN\Administrators, the only principals Create
    /// accepts as owner or in any ACL entry.
    /// </summary>
    private const string SystemSid = "S-1-5-18";
    private const string AdministratorsSid = "S-1-5-32-544";

    /// <summary>
    /// Layout handed to RegCreateKeyEx as its security attributes; Descriptor must point at a
    /// binary descriptor that stays pinned during the call, and Inherit is left 0.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SecurityAttributes
    {
        public int Length;
        public nint Descriptor;
        public int Inherit;
    }

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int RegCreateKeyEx(
        Microsoft.Win32.SafeHandles.SafeRegistryHandle parent,
        string name,
        uint reserved,
        string? @class,
        uint options,
        uint access,
        ref SecurityAttributes security,
        out Microsoft.Win32.SafeHandles.SafeRegistryHandle key,
        out uint disposition);

    [DllImport("advapi32.dll")]
    private static extern int RegFlushKey(
        Microsoft.Win32.SafeHandles.SafeRegistryHandle key);

    /// <summary>
    /// _system is the writable HKLM\SYSTEM key, held for the object's lifetime; _state stays null
    /// until the state key is found to exist or is created for a write.
    /// </summary>
    private readonly RegistryKey _system;
    private RegistryKey? _state;

    internal FixedMigrationRegistry()
    {
        using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
            RegistryView.Registry64);
        _system = machine.OpenSubKey("SYSTEM", writable: true)
            ?? throw new IOException("The Windows SYSTEM hive is unavailable.");
        // Existence is probed first so that constructing never creates the key; an existing key is
        // then reopened through Create so its security is checked before any read.
        using var existing = _system.OpenSubKey("NorbeVioFixedStorageV1",
            writable: true);
        if (existing is not null) _state = Create(_system, "NorbeVioFixedStorageV1",
            volatileKey: false);
    }

    internal string? Read()
    {
        if (_state is null) return null;
        var value = _state.GetValue("Record", null,
            RegistryValueOptions.DoNotExpandEnvironmentNames);
        if (value is null) return null;
        // A value of any other registry type, or longer than 0x8000 (32768) characters, throws
        // instead of being returned.
        if (value is not string text ||
            _state.GetValueKind("Record") != RegistryValueKind.String ||
            text.Length > 0x8000)
        {
            throw new IOException("The fixed storage migration record is invalid.");
        }

        return text;
    }

    internal void Write(string record)
    {
        var state = StateForWrite();
        state.SetValue("Record", record, RegistryValueKind.String);
        Flush(state);
    }

    /// <summary>
    /// Deleting a missing value is not an error and the flush still runs; with no state key nothing
    /// is touched.
    /// </summary>
    internal void RemovePreparationRecord()
    {
        if (_state is null) return;
        _state.DeleteValue("Record", throwOnMissingValue: false);
        Flush(_state);
    }

    internal void FlushVisibleRecord()
    {
        if (_state is not null) Flush(_state);
    }

    private RegistryKey StateForWrite() =>
        _state ?? (_state = Create(_system, "NorbeVioFixedStorageV1",
            volatileKey: false));

    /// <summary>
    /// The GUID stays fixed while the volatile KernelSession subkey exists; Windows discards
    /// volatile keys at restart, so after a reboot Create makes the key anew and writes a fresh
    /// nonce. A key that exists without a well-formed, non-empty nonce throws rather than being
    /// repaired.
    /// </summary>
    internal Guid BootSession()
    {
        using var session = Create(StateForWrite(), "KernelSession", volatileKey: true);
        var raw = session.GetValue("Nonce", null,
            RegistryValueOptions.DoNotExpandEnvironmentNames);
        if (raw is not string text ||
            session.GetValueKind("Nonce") != RegistryValueKind.String ||
            !Guid.TryParseExact(text, "D", out var nonce) || nonce == Guid.Empty)
        {
            throw new IOException(
                "The protected Windows kernel-session identity is unknown. " +
                "Restart Windows and rerun the same installer.");
        }

        return nonce;
    }

    internal static void FlushServiceRegistration()
    {
        using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
            RegistryView.Registry64);
        using var service = machine.OpenSubKey(
            @"SYSTEM\CurrentControlSet\Services\NorbeVioService", writable: true)
            ?? throw new IOException("The Cyrafen Service registration is unavailable.");
        // Flushing the service key pushes its registration to disk before the caller continues.
        Flush(service);
    }

    internal static void Flush(RegistryKey key)
    {
        // A nonzero result throws, with the Win32 error kept as the inner exception.
        var result = RegFlushKey(key.Handle);
        if (result != 0)
        {
            throw new IOException(
                "Windows could not durably persist the fixed storage boundary. " +
                "The protected writer must remain stopped.",
                new Win32Exception(result));
        }
    }

    /// <summary>
    /// Creates or opens name under parent and then checks the key's real security, because the
    /// requested descriptor only applies when the key is newly created.
    /// </summary>
    private static RegistryKey Create(RegistryKey parent, string name,
        bool volatileKey)
    {
        // SDDL: owner and group Administrators, and a protected DACL that allows KA with container
        // inheritance to SYSTEM (SY) and Administrators (BA).
        const string rawSds = "O:BAG:BAD:P(A;CI;KA;;;SY)(A;CI;KA;;;BA)";
        byte[] sd = new byte[new RawSecurityDescriptor(rawSds).BinaryLength];
        new RawSecurityDescriptor(rawSds).GetBinaryForm(sd, 0);
        // Pinned so the address given to native code stays valid while RegCreateKeyEx runs; the
        // finally frees it whether creation succeeds or not.
        var pinned = GCHandle.Alloc(sd, GCHandleType.Pinned);
        try
        {
            var security = new SecurityAttributes
            {
                Length = Marshal.SizeOf<SecurityAttributes>(),
                Descriptor = pinned.AddrOfPinnedObject(),
            };
            // Options 1 requests a volatile key and 0 a normal one; disposition reports whether
            // the key was newly created or an existing one was opened.
            int result = RegCreateKeyEx(parent.Handle, name, 0,
                null, volatileKey ? 1u : 0u, 0xF013F, ref security,
                out var handle, out uint disposition);
            if (result != 0)
            {
                throw new IOException("The fixed storage registry is unavailable.",
                    new Win32Exception(result));
            }

            var created = RegistryKey.FromHandle(handle, RegistryView.Registry64);
            try
            {
                var acl = created.GetAccessControl(
                    AccessControlSections.Access | AccessControlSections.Owner);
                var owner = acl.GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
                // The DACL must not inherit from the parent, and the owner must be SYSTEM or
                // Administrators.
                if (!acl.AreAccessRulesProtected || owner?.Value is not (SystemSid or AdministratorsSid))
                {
                    throw new IOException("Unsupported fixed storage registry security.");
                }

                // Every explicit and inherited entry must be an allow entry for one of the two
                // SIDs; rights are OR-ed per SID, so rights split across several entries still
                // count.
                int system = 0, administrators = 0;
                foreach (RegistryAccessRule entry in acl.GetAccessRules(true, true,
                    typeof(SecurityIdentifier)))
                {
                    var sid = entry.IdentityReference.Value;
                    if (entry.AccessControlType != AccessControlType.Allow ||
                        sid is not (SystemSid or AdministratorsSid))
                    {
                        throw new IOException("The fixed storage registry can be changed by an unauthorized principal.");
                    }

                    if (sid == SystemSid) system |= (int)entry.RegistryRights;
                    else administrators |= (int)entry.RegistryRights;
                }

                // Each of the two SIDs must hold every bit of 0xF003F across its entries, or the
                // key is refused.
                if ((system & 0xF003F) != 0xF003F ||
                    (administrators & 0xF003F) != 0xF003F)
                {
                    throw new IOException("Missing fixed storage registry ownership.");
                }

                // A nonce is written only when the volatile key was just created (disposition 1),
                // so a key opened later in the same boot keeps its existing nonce.
                if (volatileKey && disposition == 1)
                {
                    created.SetValue("Nonce", Guid.NewGuid().ToString("D"),
                        RegistryValueKind.String);
                }

                return created;
            }
            catch
            {
                // A failed check disposes the new handle before rethrowing, so a rejected key is
                // not left open.
                created.Dispose();
                throw;
            }
        }
        finally
        {
            pinned.Free();
        }
    }

    public void Dispose()
    {
        // _state may be null; _system is always open once construction succeeds.
        _state?.Dispose();
        _system.Dispose();
    }
}
