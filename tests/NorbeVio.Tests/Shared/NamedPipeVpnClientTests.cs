/*
 * These tests run NamedPipeVpnClient against the Service's real NamedPipeSessionProcessor on a
 * pipe name unique to each test instance. EchoExecutor answers after a delay by echoing the
 * command and server id. ServeAsync opens one server instance per expected session and swallows
 * IOException when a client leaves early. ServeRawAsync speaks the line protocol by hand to feed
 * the client a missing, invalid or ambiguous reply.
 */
using System.IO.Pipes;
using Microsoft.Extensions.Logging.Abstractions;
using NorbeVio.Service.Pipes;
using NorbeVio.Service.Vpn;
using NorbeVio.Shared.Ipc;
using NorbeVio.Shared.Models;
using NorbeVio.Shared.Storage;

namespace NorbeVio.Tests.Shared;

/// <summary>The client against the Service's own session processor, one session per connection.</summary>
public sealed class NamedPipeVpnClientTests
{
    /// <summary>
    /// A fresh GUID keeps concurrent test classes and instances from sharing a pipe.
    /// </summary>
    private readonly string _pipeName = "norbevio-test-" + Guid.NewGuid().ToString("N");

    /// <summary>
    /// The delay observes the token, so a cancelled session stops waiting. The message is
    /// "Command:ServerId", which is "Status:" when no server id is set.
    /// </summary>
    private sealed class EchoExecutor(TimeSpan delay) : IVpnCommandExecutor
    {
        public async Task<VpnResponse> ExecuteAsync(VpnCommand command, VpnCommandExecutionContext executionContext, CancellationToken cancellationToken)
        {
            await Task.Delay(delay, cancellationToken);
            return new VpnResponse
            {
                Success = true,
                RequestId = command.RequestId,
                Message = command.Command + ":" + command.ServerId,
                Status = VpnStatusSnapshot.CreateDefault() with { State = VpnConnectionState.Disconnected }
            };
        }
    }

    private async Task ServeAsync(int sessions, TimeSpan delay = default)
    {
        var processor = new NamedPipeSessionProcessor(new EchoExecutor(delay), VpnIpcTimeoutPolicy.Default, NullLogger<NamedPipeSessionProcessor>.Instance);
        await Task.WhenAll(Enumerable.Range(0, sessions).Select(async _ =>
        {
            // Allowing "sessions" server instances lets every session's instance exist at once.
            await using var pipe = new NamedPipeServerStream(_pipeName, PipeDirection.InOut, sessions, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            await pipe.WaitForConnectionAsync();
            try
            {
                // The Untrusted context passes straight through to the executor, which ignores it.
                await processor.ProcessAsync(pipe, VpnCommandExecutionContext.Untrusted, CancellationToken.None);
            }
            catch (IOException)
            {
                // The client went away before the reply; the Service's accept loop sees the same.
            }
        }));
    }

    [Fact]
    public async Task Concurrent_commands_each_go_out_as_one_json_line_and_read_back_their_response()
    {
        // The 200 ms delay keeps both commands in flight together, and each must read back its own
        // reply.
        var server = ServeAsync(sessions: 2, TimeSpan.FromMilliseconds(200));
        var client = new NamedPipeVpnClient(".", _pipeName);
        var requestId = Guid.NewGuid().ToString("N");

        var responses = await Task.WhenAll(
            client.SendAsync(new VpnCommand { Command = VpnCommandType.SelectServer, ServerId = "oslo", RequestId = requestId }),
            client.SendAsync(new VpnCommand { Command = VpnCommandType.Status }));
        await server;

        Assert.Equal("SelectServer:oslo", responses[0].Message);
        // The RequestId given by the caller comes back unchanged.
        Assert.Equal(requestId, responses[0].RequestId);
        Assert.Equal(VpnConnectionState.Disconnected, responses[0].Status.State);
        Assert.Equal("Status:", responses[1].Message);
    }

    /// <summary>
    /// This reads exactly one request line, then writes the given reply, or nothing before closing
    /// when the reply is null.
    /// </summary>
    private async Task ServeRawAsync(string? reply)
    {
        await using var pipe = new NamedPipeServerStream(_pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        await pipe.WaitForConnectionAsync();
        using var reader = new StreamReader(pipe);
        await using var writer = new StreamWriter(pipe) { AutoFlush = true };
        await reader.ReadLineAsync();
        if (reply is not null)
        {
            await writer.WriteLineAsync(reply);
        }
    }

    [Fact]
    public async Task Failures_surface_as_the_exceptions_callers_catch()
    {
        var client = new NamedPipeVpnClient(".", _pipeName);

        // The server closes without replying, and the client reports this as InvalidDataException.
        var silent = ServeRawAsync(null);
        await Assert.ThrowsAsync<InvalidDataException>(() => client.SendAsync(new VpnCommand()));
        await silent;

        var garbage = ServeRawAsync("not json");
        await Assert.ThrowsAsync<InvalidDataException>(() => client.SendAsync(new VpnCommand()));
        await garbage;

        // Keys that differ only in case make the reply ambiguous, raising
        // AmbiguousSecurityJsonException.
        var ambiguous = ServeRawAsync("""{"success":true,"Success":false}""");
        await Assert.ThrowsAsync<AmbiguousSecurityJsonException>(() => client.SendAsync(new VpnCommand()));
        await ambiguous;

        // No server ever listens on this pipe name, so the connect ends in TimeoutException.
        await Assert.ThrowsAsync<TimeoutException>(() => new NamedPipeVpnClient(".", _pipeName + "-absent").SendAsync(new VpnCommand()));
    }

    [Fact]
    public async Task The_callers_token_cancels_a_call_waiting_for_its_reply()
    {
        // The server waits 2 seconds and the caller's token fires after 300 ms, so the call is
        // cancelled. Awaiting the server afterwards relies on its IOException handling.
        var server = ServeAsync(sessions: 1, TimeSpan.FromSeconds(2));
        using var timeout = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new NamedPipeVpnClient(".", _pipeName).SendAsync(new VpnCommand(), timeout.Token));
        await server;
    }
}
