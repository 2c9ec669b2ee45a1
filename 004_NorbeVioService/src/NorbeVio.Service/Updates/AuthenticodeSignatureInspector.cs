/*
 * Declares the outcome values of an Authenticode signature check and the async contract that
 * inspects a file by path and returns an inspection result.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace NorbeVio.Service.Updates;

public enum AuthenticodeSignatureStatus
{
    Unsigned,
    Valid,
    InvalidSignature,
    UntrustedCertificate,
    VerificationFailed
}

public interface IAuthenticodeSignatureInspector
{
    Task<AuthenticodeInspectionResult> InspectAsync(string filePath, CancellationToken cancellationToken = default);
}
