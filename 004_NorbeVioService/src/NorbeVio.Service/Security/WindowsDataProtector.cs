/*
 * Wraps Windows DPAPI (CryptProtectData and CryptUnprotectData) over byte arrays: input is copied
 * into unmanaged memory, the API is called with UI prompts forbidden and no extra entropy, and the
 * result is copied back into a managed array. Protect stores the description string with the
 * ciphertext, and Unprotect compares it ordinally when an expected value is supplied. Unmanaged
 * plaintext buffers (the Protect input and the Unprotect output) are zeroed before being freed,
 * while ciphertext buffers are freed without zeroing. On any platform other than Windows both
 * methods throw PlatformNotSupportedException.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace NorbeVio.Service.Security;


public sealed class WindowsDataProtector : IWindowsDataProtector
{
    /// <summary>
    /// Both native calls pass UiForbidden; LocalMachine is added only when Protect is asked for
    /// machine scope.
    /// </summary>
    private const int UiForbidden = 0x1;
    private const int LocalMachine = 0x4;

    /// <summary>
    /// Native blob layout: a byte count followed by a pointer to the bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DataBlob
    {
        public int Size;
        public IntPtr Data;
    }

    [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CryptProtectData(
        ref DataBlob input,
        string description,
        IntPtr entropy,
        IntPtr reserved,
        IntPtr prompt,
        int flags,
        out DataBlob output);

    [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CryptUnprotectData(
        ref DataBlob input,
        out IntPtr description,
        IntPtr entropy,
        IntPtr reserved,
        IntPtr prompt,
        int flags,
        out DataBlob output);

    /// <summary>
    /// Releases buffers that DPAPI allocates, namely its output blob and the returned description
    /// string.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr memory);

    /// <summary>
    /// Protects plaintext for the current LocalSystem service account.
    /// </summary>
    public byte[] Protect(byte[] plaintext, string description, bool localMachine = false)
    {
        RequireWindows();
        // The input is allocated with AllocHGlobal, so it is zeroed and released with FreeHGlobal
        // (localAllocation false).
        var input = CreateBlob(plaintext);
        try
        {
            if (!CryptProtectData(ref input, description, IntPtr.Zero, IntPtr.Zero,
                    IntPtr.Zero, UiForbidden | (localMachine ? LocalMachine : 0),
                    out var output))
            {
                throw new IOException("Windows could not protect the local secret.");
            }

            try
            {
                return ReadBlob(output);
            }
            finally
            {
                // The ciphertext output is allocated by DPAPI and only needs LocalFree once it has
                // been copied.
                _ = LocalFree(output.Data);
            }
        }
        finally
        {
            ClearAndFree(input, localAllocation: false);
        }
    }

    /// <summary>
    /// Unprotects LocalSystem-owned ciphertext and verifies its protection description when supplied.
    /// </summary>
    public byte[] Unprotect(byte[] ciphertext, string? expectedDescription)
    {
        RequireWindows();
        var input = CreateBlob(ciphertext);
        try
        {
            if (!CryptUnprotectData(ref input, out var description, IntPtr.Zero,
                    IntPtr.Zero, IntPtr.Zero, UiForbidden, out var output))
            {
                throw new IOException(
                    "Windows could not decrypt the local secret. Existing identity was retained; recovery is required.");
            }

            try
            {
                // A null expectedDescription skips the check; on a mismatch the finally still
                // zeroes the decrypted output.
                if (expectedDescription is not null && !string.Equals(
                    Marshal.PtrToStringUni(description), expectedDescription,
                    StringComparison.Ordinal))
                {
                    throw new IOException(
                        "The protected local secret belongs to a different storage purpose.");
                }

                return ReadBlob(output);
            }
            finally
            {
                if (description != IntPtr.Zero) _ = LocalFree(description);
                ClearAndFree(output, localAllocation: true);
            }
        }
        finally
        {
            // This input is ciphertext, so it is freed without zeroing.
            Marshal.FreeHGlobal(input.Data);
        }
    }

    private static void RequireWindows()
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException(
                "Protected Windows secret storage requires Windows DPAPI.");
        }
    }

    private static DataBlob CreateBlob(byte[] bytes)
    {
        var blob = new DataBlob
        {
            Size = bytes.Length,
            Data = Marshal.AllocHGlobal(bytes.Length),
        };
        Marshal.Copy(bytes, 0, blob.Data, bytes.Length);
        return blob;
    }

    private static byte[] ReadBlob(DataBlob blob)
    {
        // A Size of 0 gives an empty array.
        var bytes = new byte[blob.Size];
        Marshal.Copy(blob.Data, bytes, 0, bytes.Length);
        return bytes;
    }

    private static void ClearAndFree(DataBlob blob, bool localAllocation)
    {
        // Overwrites Size bytes one at a time, then picks the free routine that matches how the
        // buffer was allocated.
        for (int index = 0; index < blob.Size; index++)
        {
            Marshal.WriteByte(blob.Data, index, 0);
        }

        if (localAllocation)
        {
            _ = LocalFree(blob.Data);
        }
        else
        {
            Marshal.FreeHGlobal(blob.Data);
        }
    }
}
