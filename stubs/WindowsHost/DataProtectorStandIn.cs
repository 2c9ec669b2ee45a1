// Stand-in for Windows DPAPI (CryptProtectData / CryptUnprotectData), which WindowsDataProtector
// calls on Windows. Off Windows the Service protects its secrets with AES-GCM under a machine key kept
// in a root-only file; the purpose string is bound to each blob as DPAPI binds its description.
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using NorbeVio.Service.Security;

namespace NorbeVio.Stubs.WindowsHost;

[UnsupportedOSPlatform("windows")]
public sealed class DataProtectorStandIn(string keyPath) : IWindowsDataProtector
{
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private readonly Lazy<byte[]> _key = new(() => LoadOrCreateKey(keyPath));

    /// <summary>
    /// localMachine is ignored here, and every blob uses the one key file. With DPAPI, that flag
    /// decides whether any user on the machine can unprotect the blob or only the user who
    /// protected it.
    /// </summary>
    public byte[] Protect(byte[] plaintext, string description, bool localMachine = false)
    {
        var blob = new byte[NonceSize + TagSize + plaintext.Length];
        var nonce = blob.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(_key.Value, TagSize);
        aes.Encrypt(nonce, plaintext, blob.AsSpan(NonceSize + TagSize), blob.AsSpan(NonceSize, TagSize), Encoding.UTF8.GetBytes(description));
        return blob;
    }

    public byte[] Unprotect(byte[] ciphertext, string expectedDescription)
    {
        if (ciphertext.Length < NonceSize + TagSize)
        {
            throw new IOException("The protected local secret is damaged.");
        }

        var plaintext = new byte[ciphertext.Length - NonceSize - TagSize];
        try
        {
            using var aes = new AesGcm(_key.Value, TagSize);
            aes.Decrypt(
                ciphertext.AsSpan(0, NonceSize),
                ciphertext.AsSpan(NonceSize + TagSize),
                ciphertext.AsSpan(NonceSize, TagSize),
                plaintext,
                Encoding.UTF8.GetBytes(expectedDescription));
            return plaintext;
        }
        catch (CryptographicException exception)
        {
            throw new IOException("The protected local secret belongs to a different storage purpose or machine.", exception);
        }
    }

    private static byte[] LoadOrCreateKey(string path)
    {
        if (File.Exists(path))
        {
            return File.ReadAllBytes(path);
        }

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var key = RandomNumberGenerator.GetBytes(32);
        using (var stream = new FileStream(path, new FileStreamOptions
               {
                   Mode = FileMode.CreateNew,
                   Access = FileAccess.Write,
                   UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite
               }))
        {
            stream.Write(key);
        }

        return key;
    }
}
