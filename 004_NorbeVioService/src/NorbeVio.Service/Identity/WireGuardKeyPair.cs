using System.Security.Cryptography;
using Org.BouncyCastle.Math.EC.Rfc7748;

namespace NorbeVio.Service.Identity;

/// <summary>A WireGuard key pair as canonical base64 of 32 bytes each.</summary>
public sealed record WireGuardKeyPair(string PrivateKey, string PublicKey)
{
    /// <summary>
    /// A record's default ToString would list both properties. This override keeps the private key
    /// out of logs and interpolated strings.
    /// </summary>
    public override string ToString() => "WireGuardKeyPair { private key redacted }";
}

/// <summary>X25519 key operations, as `wg genkey` and `wg pubkey` do them.</summary>
internal static class WireGuardKeyOperations
{
    public static byte[] DerivePublicKey(byte[] privateKey)
    {
        // X25519 scalars are exactly 32 bytes, so any other length is rejected before
        // multiplication.
        if (privateKey.Length != X25519.ScalarSize)
        {
            throw new InvalidDataException("A WireGuard private key is 32 bytes.");
        }

        var publicKey = new byte[X25519.PointSize];
        X25519.ScalarMultBase(privateKey, 0, publicKey, 0);
        return publicKey;
    }
}

public sealed class WireGuardKeyPairGenerator : IWireGuardKeyPairGenerator
{
    public WireGuardKeyPair Generate()
    {
        var privateKey = RandomNumberGenerator.GetBytes(X25519.ScalarSize);
        try
        {
            // X25519 clamping clears the low three bits. For example, a first byte of 0xFF becomes
            // 0xF8.
            privateKey[0] &= 248;
            // This clears the top bit and sets the next one. For example, a last byte of 0xFF
            // becomes 0x7F and 0x00 becomes 0x40.
            privateKey[31] = (byte)((privateKey[31] & 127) | 64);
            return new WireGuardKeyPair(
                Convert.ToBase64String(privateKey),
                Convert.ToBase64String(WireGuardKeyOperations.DerivePublicKey(privateKey)));
        }
        finally
        {
            // The raw scalar is wiped even if derivation throws. Only the base64 strings outlive
            // this method.
            CryptographicOperations.ZeroMemory(privateKey);
        }
    }
}
