/*
 * Decides whether Authenticode evidence for an installer matches one pinned signing identity, and
 * compares signed release versions. Evaluate maps each non-Valid inspection status straight to a
 * trust reason. Valid evidence goes to EvaluateVerifiedValid, which parses the encoded chain and
 * then checks, in order: the pinned keys of the last two certificates, extension shape, the
 * signer's subject, EKUs and key usage, and the timestamp. ReadEkus and ReadSubject parse DER
 * strictly and throw on ambiguity, which surfaces as MalformedEvidence.
 */
using System.Formats.Asn1;
using System.Buffers.Binary;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace NorbeVio.Service.Updates;

/// <summary>Single-purpose pinned policy for the external Trusted Signing identity.</summary>
public static class ArtifactSigningTrustPolicy
{
    public const string PolicyId = "cyrafen-artifact-signing-v1";
    public const string Publisher = "Halvard Ekstrand";
    /// <summary>
    /// The signer needs this and PublicTrustEku together, and lacking either gives
    /// IdentityPolicyMismatch. CodeSigningEku is checked first, so a signer missing all three
    /// reports MissingCodeSigningEku.
    /// </summary>
    public const string SubscriberIdentityEku = "1.3.6.1.4.1.311.97.881966938.617459257.296202036.167924195";
    public const string PublicTrustEku = "1.3.6.1.4.1.311.97.1.0";
    public const string CodeSigningEku = "1.3.6.1.5.5.7.3.3";
    /// <summary>
    /// Uppercase hex SHA-256 of the DER SubjectPublicKeyInfo, matching Spki's output. It is
    /// compared ordinally with the last chain certificate, while PcaSpkiSha256 is compared with the
    /// one before it.
    /// </summary>
    public const string RootSpkiSha256 = "DEDB13BCDE2375995A1C37BD68A7C4A82AF5CBB9C4DF821B62D5733009028F07";
    public const string PcaSpkiSha256 = "1D14E03F723BD895865E5F2C83C4E702A8238B67C6A34535A9651559BC2FB1F3";

    /// <summary>
    /// Trailing spaces are trimmed from the signed version only, so a signed version with trailing
    /// spaces matches, but one with leading spaces or different case does not. A null signed
    /// version never matches, and an expected version that fails TryParseCanonicalRelease rejects
    /// everything.
    /// </summary>
    public static bool MatchesReleaseVersion(string signedVersion, string expectedVersion) =>
        SemanticVersion.TryParseCanonicalRelease(expectedVersion, out _)
        && string.Equals(signedVersion?.TrimEnd(' '), expectedVersion, StringComparison.Ordinal);

    public static AppUpdateTrustReason Evaluate(AuthenticodeInspectionResult inspection) =>
        inspection.Status is AuthenticodeSignatureStatus.Unsigned
            ? AppUpdateTrustReason.NotSigned
            : inspection.Status is AuthenticodeSignatureStatus.UntrustedCertificate
                ? AppUpdateTrustReason.ChainMismatch
                : inspection.Status is AuthenticodeSignatureStatus.InvalidSignature
                   ? AppUpdateTrustReason.InvalidAuthenticode
                   : inspection.Status is not AuthenticodeSignatureStatus.Valid
                      ? AppUpdateTrustReason.MalformedEvidence
              : EvaluateVerifiedValid(inspection);

    private static AppUpdateTrustReason EvaluateVerifiedValid(AuthenticodeInspectionResult inspection)
    {
        // Declared outside the try so the finally block disposes every certificate already
        // created, even when a check returns early or parsing throws partway through the chain.
        var certificates = new List<X509Certificate2>();
        try
        {
            var verifiedSigner = inspection.VerifiedSigner;
            var chain = verifiedSigner?.CertificateChain;
            // Accepts 3 to 10 certificates, so a two-certificate chain counts as malformed rather
            // than as a mismatch.
            if (chain is null || chain.Length is < 3 or > 10)
                return AppUpdateTrustReason.MalformedEvidence;
            foreach (var encoded in chain)
            {
                if (encoded is null or { Length: <= 0 or > 1_048_576 })
                    return AppUpdateTrustReason.MalformedEvidence;
                certificates.Add(new X509Certificate2(encoded));
            }
            var signer = certificates[0];
            // The leaf is index 0 and the root is last. In a chain longer than three, the middle
            // certificates before the second-to-last are not pinned.
            if (Spki(certificates[^1]) != RootSpkiSha256 || Spki(certificates[^2]) != PcaSpkiSha256) return AppUpdateTrustReason.ChainMismatch;
            for (var i = 0; i < certificates.Count; i++)
            {
                var extensions = certificates[i].Extensions.Cast<X509Extension>().Select(e => e.Oid?.Value).ToArray();
                // Rejects a certificate that repeats an extension OID, because Distinct collapses
                // the duplicates and the count then falls short.
                if (extensions.Distinct().Count() != certificates[i].Extensions.Count) return AppUpdateTrustReason.MalformedEvidence;
                var basic = certificates[i].Extensions.OfType<X509BasicConstraintsExtension>().SingleOrDefault();
                // Parsed as CertificateAuthority != (i > 0): the leaf must not be a CA and every
                // later certificate must be one. A certificate without basic constraints also
                // fails.
                if (basic is null || basic.CertificateAuthority != i > 0) return AppUpdateTrustReason.ChainMismatch;
            }
            var subject = ReadSubject(signer.SubjectName.RawData);
            // ReadSubject has already thrown on repeated attributes, so common name, organization
            // and country each appear at most once. All three must be present and exact.
            if (!subject.TryGetValue("2.5.4.3", out var cn) || cn != Publisher
                || !subject.TryGetValue("2.5.4.10", out var org) || org != Publisher
                || !subject.TryGetValue("2.5.4.6", out var country) || country != "NO")
                return AppUpdateTrustReason.PublisherMismatch;
            var ekus = ReadEkus(signer);
            if (!ekus.Contains(CodeSigningEku)) return AppUpdateTrustReason.MissingCodeSigningEku;
            if (!ekus.Contains(PublicTrustEku) || !ekus.Contains(SubscriberIdentityEku)) return AppUpdateTrustReason.IdentityPolicyMismatch;
            var usage = signer.Extensions.OfType<X509KeyUsageExtension>().SingleOrDefault();
            // Must be exactly DigitalSignature; an extra flag such as NonRepudiation fails just
            // like a missing extension.
            if (usage is null || usage.KeyUsages != X509KeyUsageFlags.DigitalSignature) return AppUpdateTrustReason.IdentityPolicyMismatch;
            var encodedTimestampCertificate = verifiedSigner?.TimestampCertificate;
            if (encodedTimestampCertificate is null or { Length: <= 0 or > 1_048_576 }
                || verifiedSigner?.VerifiedSigningTimeUtc is not { } verifiedSigningTimeUtc)
                return AppUpdateTrustReason.TimestampInvalid;
            using var timestampCertificate = new X509Certificate2(encodedTimestampCertificate);
            // The timestamp certificate must carry the time-stamping EKU. The verified signing
            // time must also lie within both validity windows, boundaries included, so a time
            // equal to the signer's NotAfter still passes.
            if (!ReadEkus(timestampCertificate).Contains("1.3.6.1.5.5.7.3.8")
                || verifiedSigningTimeUtc < signer.NotBefore.ToUniversalTime() || verifiedSigningTimeUtc > signer.NotAfter.ToUniversalTime()
                || verifiedSigningTimeUtc < timestampCertificate.NotBefore.ToUniversalTime() || verifiedSigningTimeUtc > timestampCertificate.NotAfter.ToUniversalTime())
                return AppUpdateTrustReason.TimestampInvalid;
            return AppUpdateTrustReason.Trusted;
        }
        catch (Exception ex) when (ex is CryptographicException or AsnContentException or ArgumentException or InvalidOperationException)
        {
            // Only these exception types become MalformedEvidence, including the
            // CryptographicException thrown by ReadEkus and ReadSubject; any other exception
            // propagates.
            return AppUpdateTrustReason.MalformedEvidence;
        }
        finally
        {
            foreach (var certificate in certificates) certificate.Dispose();
        }
    }

    /// <summary>
    /// Hashes only the public key info, so a reissued certificate with the same key still matches.
    /// Convert.ToHexString yields uppercase hex, as the constants expect.
    /// </summary>
    private static string Spki(X509Certificate2 certificate) =>
        Convert.ToHexString(SHA256.HashData(certificate.PublicKey.ExportSubjectPublicKeyInfo()));

    /// <summary>
    /// Returns an empty set when no EKU extension exists, which callers treat as missing EKUs. Two
    /// EKU extensions, or a repeated OID inside one, throw.
    /// </summary>
    private static HashSet<string> ReadEkus(X509Certificate2 certificate)
    {
        var ekus = certificate.Extensions.Cast<X509Extension>().Where(e => e.Oid?.Value == "2.5.29.37").ToArray();
        if (ekus.Length == 0) return new(StringComparer.Ordinal);
        if (ekus.Length != 1) throw new CryptographicException("Ambiguous EKU extension.");
        var outer = new AsnReader(ekus[0].RawData, AsnEncodingRules.DER);
        var sequence = outer.ReadSequence();
        var result = new HashSet<string>(StringComparer.Ordinal);
        while (sequence.HasData)
            if (!result.Add(sequence.ReadObjectIdentifier())) throw new CryptographicException("Duplicate EKU.");
        outer.ThrowIfNotEmpty();
        return result;
    }

    /// <summary>
    /// Flattens every RDN into one map keyed by attribute OID. A subject that repeats an attribute
    /// type, even across different RDNs, therefore throws instead of letting one value shadow
    /// another.
    /// </summary>
    private static Dictionary<string, string> ReadSubject(byte[] raw)
    {
        var outer = new AsnReader(raw, AsnEncodingRules.DER);
        var sequence = outer.ReadSequence();
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        while (sequence.HasData)
        {
            var set = sequence.ReadSetOf();
            if (!set.HasData) throw new CryptographicException("Empty subject RDN.");
            while (set.HasData)
            {
                var reader = set.ReadSequence();
                var oid = reader.ReadObjectIdentifier();
                var tag = reader.PeekTag();
                // Accepts only universal UTF8String (12), PrintableString (19) and BMPString (30)
                // values; any other string type rejects the whole subject.
                if (tag.TagClass != TagClass.Universal || tag.TagValue is not (12 or 19 or 30))
                    throw new CryptographicException("Unsupported subject encoding.");
                var value = reader.ReadCharacterString((UniversalTagNumber)tag.TagValue).Normalize(NormalizationForm.FormC);
                reader.ThrowIfNotEmpty();
                if (!values.TryAdd(oid, value)) throw new CryptographicException("Ambiguous subject identity.");
            }
        }
        outer.ThrowIfNotEmpty();
        return values;
    }
}
