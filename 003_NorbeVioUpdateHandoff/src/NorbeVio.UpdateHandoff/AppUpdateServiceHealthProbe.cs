using NorbeVio.Shared.Ipc;

namespace NorbeVio.UpdateHandoff;

internal static class AppUpdateServiceHealthProbe
{
    /// <summary>
    /// Performs an immutable, non-observing query against the live Service instance to
    /// prove that the pipe handler is still responsive. It neither changes the
    /// connection state nor waits for external connectivity dependencies.
    /// </summary>
    public static async Task<bool> ProbeAsync(IVpnPipeClient client, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(client);

        try
        {
            var response = await client.SendAsync(new VpnCommand
            {
                Command = VpnCommandType.Status,
                RequestedBy = "NorbeVio.UpdateHandoff.exe"
            }, cancellationToken).ConfigureAwait(false);
            return response.Success && response.Status.LastUpdatedUtc != default;
        }
        catch (Exception ex)
            when (ex is IOException
                or InvalidDataException
                or UnauthorizedAccessException
                or TimeoutException
                or OperationCanceledException)
        {
            return false;
        }
    }
}
