/*
 * Decides whether the client on a server-side named pipe is a trusted elevated helper.
 */
using System.IO.Pipes;

namespace NorbeVio.Service.Pipes;

public interface IAppUpdateHandoffClientVerifier
{
    bool IsTrustedElevatedHelper(NamedPipeServerStream pipe);
}
