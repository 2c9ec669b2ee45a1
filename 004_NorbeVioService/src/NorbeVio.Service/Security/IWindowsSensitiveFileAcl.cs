/*
 * Async contract that restricts access to a file path, given a label for the file's kind.
 */
namespace NorbeVio.Service.Security;

public interface IWindowsSensitiveFileAcl
{
    Task RestrictAsync(string path, string fileKind, CancellationToken cancellationToken = default);
}
