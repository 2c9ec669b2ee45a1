// Stand-in for identifying a pipe client's process on Windows (GetNamedPipeClientProcessId, the process
// image path and its token elevation), which decides whether the client is the installed, elevated
// update helper. No client is trusted here.
using System.IO.Pipes;
using NorbeVio.Service.Pipes;

namespace NorbeVio.Stubs.WindowsHost;

public sealed class HandoffClientVerifierStandIn : IAppUpdateHandoffClientVerifier
{
    public bool IsTrustedElevatedHelper(NamedPipeServerStream pipe) => false;
}
