namespace NorbeVio.Service.Updates;

/// <summary>
/// Exposes Authenticode evidence only. Callers must still apply a signer policy before accepting an update.
/// </summary>
public sealed record AuthenticodeInspectionResult(
    AuthenticodeSignatureStatus Status,
    string? SigningPublicKeySha256 = null,
    AuthenticodeVerifiedSigner? VerifiedSigner = null,
    string? SignedProductVersion = null);
