/*
 * These tests start the real Service through ServiceHarness and talk to its named pipe. They send
 * both well-formed commands and raw text lines. The malformed cases check that each bad line gets
 * its own error code and that the Service keeps answering Status afterwards.
 */
using System.IO.Pipes;
using System.Text;
using NorbeVio.Shared.Ipc;
using NorbeVio.Shared.Models;
using NorbeVio.Shared.Storage;
using NorbeVio.Tests.Support;

namespace NorbeVio.Tests.Service;

[Collection(ServiceCollection.Name)]
public sealed class ServiceHostTests
{
    [Fact]
    public async Task The_started_service_answers_status_over_its_pipe()
    {
        await using var harness = await ServiceHarness.StartAsync();

        var response = await harness.SendAsync(VpnCommandType.Status);

        Assert.True(response.Success);
        Assert.Equal(VpnConnectionState.Disconnected, response.Status.State);
        Assert.Equal(AccountConnectionState.LoggedOut, response.Status.Account.State);
        Assert.NotEqual(default, response.Status.LastUpdatedUtc);
        Assert.NotNull(response.Status.ServiceInstanceId);
    }

    /// <summary>
    /// The four bad lines are: an empty line, text that is not JSON, a key repeated in a different
    /// case, and an unknown command name.
    /// </summary>
    [Theory]
    [InlineData("", "empty_command")]
    [InlineData("this is not json", "pipe_processing_failed")]
    [InlineData("""{"command":"Status","COMMAND":"Connect"}""", "ambiguous_security_json")]
    [InlineData("""{"command":"Teleport"}""", "pipe_processing_failed")]
    public async Task A_malformed_request_gets_the_processors_failure_and_the_service_goes_on(string line, string errorCode)
    {
        await using var harness = await ServiceHarness.StartAsync();

        var response = await SendRawLineAsync(harness, line);
        var next = await harness.SendAsync(VpnCommandType.Status);

        Assert.False(response.Success);
        Assert.Equal(errorCode, response.ErrorCode);
        Assert.True(next.Success);
    }

    /// <summary>
    /// This bypasses the client to write one raw line. The pipe name comes from the Service's
    /// registered VpnIpcTimeoutPolicy.
    /// </summary>
    private static async Task<VpnResponse> SendRawLineAsync(ServiceHarness harness, string line)
    {
        var pipeName = harness.Get<NorbeVio.Service.Pipes.VpnIpcTimeoutPolicy>().PipeName;
        await using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        // The connect times out after 5000 milliseconds.
        await pipe.ConnectAsync(5000);
        // The trailing newline ends the single request line the processor reads.
        await pipe.WriteAsync(Encoding.UTF8.GetBytes(line + "\n"));
        using var reader = new StreamReader(pipe);
        return SecurityJson.Deserialize<VpnResponse>((await reader.ReadLineAsync())!, VpnJsonSerializer.Options)!;
    }
}
