// Stand-in for Windows Authenticode inspection (WinVerifyTrust and the signer, countersignature and
// version evidence it yields). It reads the file's PE header: a file with no certificate table is
// Unsigned; an embedded signature cannot be verified here, so it is reported as VerificationFailed.
using NorbeVio.Service.Updates;

namespace NorbeVio.Stubs.WindowsHost;

public sealed class AuthenticodeInspectorStandIn : IAuthenticodeSignatureInspector
{
    private const int CertificateTableDirectory = 4;

    public async Task<AuthenticodeInspectionResult> InspectAsync(string filePath, CancellationToken cancellationToken = default)
    {
        var bytes = await File.ReadAllBytesAsync(filePath, cancellationToken).ConfigureAwait(false);
        return new AuthenticodeInspectionResult(HasCertificateTable(bytes)
            ? AuthenticodeSignatureStatus.VerificationFailed
            : AuthenticodeSignatureStatus.Unsigned);
    }

    private static bool HasCertificateTable(byte[] file)
    {
        if (file.Length < 0x40 || file[0] != 'M' || file[1] != 'Z')
        {
            return false;
        }

        var header = BitConverter.ToInt32(file, 0x3C);
        if (header < 0 || header + 24 > file.Length || BitConverter.ToUInt32(file, header) != 0x00004550)
        {
            return false;
        }

        var optionalHeader = header + 24;
        var directories = BitConverter.ToUInt16(file, optionalHeader) == 0x20B ? optionalHeader + 112 : optionalHeader + 96;
        var entry = directories + CertificateTableDirectory * 8;
        return entry + 8 <= file.Length && BitConverter.ToUInt32(file, entry + 4) != 0;
    }
}
