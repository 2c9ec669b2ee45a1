/*
 * Carries one VpnCommand to the Service over a named pipe and returns its VpnResponse. SendAsync
 * connects, writes the command as a single UTF-8 JSON line, reads one reply line and parses it.
 * Nothing is kept between calls except the server and pipe names. Cancellation at any stage
 * surfaces as OperationCanceledException, and a missing or unparsable reply surfaces as
 * InvalidDataException.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using NorbeVio.Shared.Storage;

namespace NorbeVio.Shared.Ipc;

/// <summary>
/// Sends one command to the Service per pipe connection: one JSON line out, one JSON line back.
/// Calls may run concurrently; each opens its own connection.
/// </summary>
public sealed class NamedPipeVpnClient : IVpnPipeClient
{
    public const string DefaultPipeName = "norbevio-service";

    /// <summary>
    /// If the connect has not succeeded within five seconds, ConnectAsync throws TimeoutException,
    /// and that exception propagates unchanged.
    /// </summary>
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Emits no preamble. The reader below still recognises and skips one if the reply starts with
    /// it.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(encoderShouldEmitUTF8Identifier: false);

    private readonly string _serverName;
    private readonly string _pipeName;

    /// <summary>
    /// "." addresses the local machine. A blank server or pipe name throws here, so SendAsync can
    /// rely on both.
    /// </summary>
    public NamedPipeVpnClient(string serverName = ".", string pipeName = DefaultPipeName, bool debugCommandsEnabled = false)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(serverName);
        ArgumentException.ThrowIfNullOrWhiteSpace(pipeName);
        _serverName = serverName;
        _pipeName = pipeName;
        DebugCommandsEnabled = debugCommandsEnabled;
    }

    /// <summary>No debug-only command exists in this protocol version; the elevated helper keeps it off.</summary>
    public bool DebugCommandsEnabled { get; }

    public async Task<VpnResponse> SendAsync(VpnCommand command, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(command);
        // A token that is already cancelled fails before any pipe is created.
        cancellationToken.ThrowIfCancellationRequested();

        using var pipe = new NamedPipeClientStream(_serverName, _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        // Reads without a token cannot be cancelled on every runtime, so cancellation closes the pipe.
        using var registration = cancellationToken.Register(() => pipe.Dispose());
        try
        {
            await pipe.ConnectAsync((int)ConnectTimeout.TotalMilliseconds, cancellationToken).ConfigureAwait(false);

            // The appended newline ends the request line. The flush hands the whole request to the
            // pipe before the reply is awaited.
            var request = Utf8.GetBytes(JsonSerializer.Serialize(command, VpnJsonSerializer.Options) + "\n");
            await pipe.WriteAsync(request, 0, request.Length, cancellationToken).ConfigureAwait(false);
            await pipe.FlushAsync(cancellationToken).ConfigureAwait(false);

            // leaveOpen stops the reader's disposal from closing the pipe, which its own using
            // statement disposes.
            using var reader = new StreamReader(pipe, Utf8, detectEncodingFromByteOrderMarks: true, bufferSize: 4096, leaveOpen: true);
            var line = await reader.ReadLineAsync().ConfigureAwait(false);
            // A line that completed just as the token fired is discarded, so the caller sees
            // cancellation rather than a late result.
            cancellationToken.ThrowIfCancellationRequested();
            // A null line means the pipe closed before a full line arrived. A blank line is
            // treated the same way.
            if (string.IsNullOrWhiteSpace(line))
            {
                throw new InvalidDataException("The VPN service closed the connection without a response.");
            }

            return SecurityJson.Deserialize<VpnResponse>(line!, VpnJsonSerializer.Options)
                ?? throw new InvalidDataException("The VPN service sent an empty response.");
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("The VPN service sent a malformed response.", exception);
        }
        catch (ObjectDisposedException) when (cancellationToken.IsCancellationRequested)
        {
            throw new OperationCanceledException(cancellationToken);
        }
        catch (IOException) when (cancellationToken.IsCancellationRequested)
        {
            throw new OperationCanceledException(cancellationToken);
        }
    }
}
