using System.IO.Pipes;
using System.Text.Json;
using NorbeVio.Shared.Ipc;
using NorbeVio.Shared.Models;
using NorbeVio.Shared.Storage;

namespace NorbeVio.Tests.Shared;

/// <summary>Until the Service builds, a plain pipe server answers by the processor's rules: one line in, one line out.</summary>
public sealed class NamedPipeVpnClientTests
{
    private readonly string _pipeName = "norbevio-test-" + Guid.NewGuid().ToString("N");

    private async Task ServeOnceAsync(Func<string?, string?> answer)
    {
        using var server = new NamedPipeServerStream(_pipeName, PipeDirection.InOut, 4, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        await server.WaitForConnectionAsync();
        using var reader = new StreamReader(server);
        using var writer = new StreamWriter(server) { AutoFlush = true };
        var reply = answer(await reader.ReadLineAsync());
        if (reply is not null)
        {
            await writer.WriteLineAsync(reply);
        }
    }

    [Fact]
    public async Task A_command_goes_out_as_one_json_line_and_the_response_comes_back()
    {
        var client = new NamedPipeVpnClient(".", _pipeName);
        var server = ServeOnceAsync(line =>
        {
            var command = SecurityJson.Deserialize<VpnCommand>(line!, VpnJsonSerializer.Options)!;
            return JsonSerializer.Serialize(new VpnResponse
            {
                Success = true,
                RequestId = command.RequestId,
                Message = command.Command + ":" + command.ServerId,
                Status = VpnStatusSnapshot.CreateDefault() with { State = VpnConnectionState.Disconnected }
            }, VpnJsonSerializer.Options);
        });

        var response = await client.SendAsync(new VpnCommand { Command = VpnCommandType.SelectServer, ServerId = "oslo", RequestId = "r1" });
        await server;

        Assert.True(response.Success);
        Assert.Equal("r1", response.RequestId);
        Assert.Equal("SelectServer:oslo", response.Message);
        Assert.Equal(VpnConnectionState.Disconnected, response.Status.State);
    }

    [Fact]
    public async Task Failures_surface_as_the_exceptions_callers_catch()
    {
        var client = new NamedPipeVpnClient(".", _pipeName);

        var silent = ServeOnceAsync(_ => null);
        await Assert.ThrowsAsync<InvalidDataException>(() => client.SendAsync(new VpnCommand()));
        await silent;

        var garbage = ServeOnceAsync(_ => "not json");
        await Assert.ThrowsAsync<InvalidDataException>(() => client.SendAsync(new VpnCommand()));
        await garbage;

        var ambiguous = ServeOnceAsync(_ => """{"success":true,"Success":false}""");
        await Assert.ThrowsAsync<AmbiguousSecurityJsonException>(() => client.SendAsync(new VpnCommand()));
        await ambiguous;

        await Assert.ThrowsAsync<TimeoutException>(() => new NamedPipeVpnClient(".", _pipeName + "-absent").SendAsync(new VpnCommand()));
    }

    [Fact]
    public async Task The_callers_token_cancels_a_call_waiting_for_its_reply()
    {
        using var server = new NamedPipeServerStream(_pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var accept = server.WaitForConnectionAsync();
        using var timeout = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new NamedPipeVpnClient(".", _pipeName).SendAsync(new VpnCommand(), timeout.Token));
        await accept;
    }
}
