/*
 * Protects and unprotects byte arrays with a description tag, optionally at machine scope.
 */
namespace NorbeVio.Service.Security;

public interface IWindowsDataProtector
{
    byte[] Protect(byte[] plaintext, string description, bool localMachine = false);
    byte[] Unprotect(byte[] ciphertext, string expectedDescription);
}
