using NorbeVio.Shared.Ipc;

namespace NorbeVio.Service.Pipes;

public static class VpnPipeName
{
    public const string ServiceName = NamedPipeVpnClient.DefaultPipeName;

    /// <summary>The Tray's status polls, its outstanding mutation and the elevated helper may be connected at once.</summary>
    public const int MaximumServerInstances = 4;
}
