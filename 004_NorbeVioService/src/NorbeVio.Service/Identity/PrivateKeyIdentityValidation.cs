/*
 * Checks that a stored device identity is complete and holds a canonical, matching 32-byte
 * WireGuard key pair. It returns the record unchanged or throws InvalidDataException; ReadJson
 * just forwards bytes to the shared storage JSON reader.
 */
using System.Linq;
using System.Security.Cryptography;
using StorageSecurityJson = NorbeVio.Shared.Storage.SecurityJson;
using System.Text.Json;
using NorbeVio.Shared.Models;

namespace NorbeVio.Service.Identity;

internal static class PrivateKeyIdentityValidation
{
    public static JsonDocument ReadJson(byte[] bytes)
    { return StorageSecurityJson.Read(bytes); }

    public static DeviceIdentityRecord Validate(DeviceIdentityRecord? identity)
    {
        if (identity is null || string.IsNullOrWhiteSpace(identity.DeviceId) ||
            identity.CreatedAt == default)
        { throw new InvalidDataException("The local device identity is incomplete."); }

        // The decoded private key buffer is wiped in the finally block whether validation passes
        // or throws, including a FormatException from the public key decode.
        var privateKey = Convert.FromBase64String(identity.WireGuardPrivateKey);
        try
        {
            var publicKey = Convert.FromBase64String(identity.WireGuardPublicKey);
            // Re-encoding each key and comparing it to the stored text rejects non-canonical
            // Base64; the derived public key is compared in fixed time.
            if (privateKey.Length != 32 || publicKey.Length != 32 ||
                privateKey.All(static value => value == 0) ||
                Convert.ToBase64String(privateKey) != identity.WireGuardPrivateKey ||
                Convert.ToBase64String(publicKey) != identity.WireGuardPublicKey ||
                !CryptographicOperations.FixedTimeEquals(
                    WireGuardKeyOperations.DerivePublicKey(privateKey),
                    publicKey))
            { throw new InvalidDataException("The local WireGuard key pair is inconsistent."); }
        }
        finally { CryptographicOperations.ZeroMemory(privateKey); }

        return identity;
    }
}
