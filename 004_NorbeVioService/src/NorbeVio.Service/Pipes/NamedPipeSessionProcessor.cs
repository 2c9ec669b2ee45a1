/*
 * Runs one request/response exchange over an already-connected pipe stream and returns a
 * PipeSessionOutcome saying how it ended. It reads one line of JSON under a read deadline,
 * deserializes it as a VpnCommand and hands it to the command executor. Non-mutating commands get
 * an execution deadline, while mutations are bounded only by service shutdown. Parse and
 * processing failures become failure responses. Shutdown, disconnects and expired read deadlines
 * end the session without a reply. The response is written as one line under a write deadline
 * whose expiry disposes the stream so a blocked write cannot hang the session.
 */
using System.Diagnostics;
using System.Text.Json;
using NorbeVio.Service.Vpn;
using NorbeVio.Shared.Ipc;
using NorbeVio.Shared.Models;
using NorbeVio.Shared.Storage;
using Microsoft.Extensions.Logging;

namespace NorbeVio.Service.Pipes;

/// <summary>Processes one bounded request/response exchange on a pipe connection.</summary>
public sealed class NamedPipeSessionProcessor
{
    private readonly IVpnCommandExecutor commandExecutor;
    private readonly VpnIpcTimeoutPolicy timeoutPolicy;
    private readonly ILogger<NamedPipeSessionProcessor> logger;

    public NamedPipeSessionProcessor(
        IVpnCommandExecutor commandExecutor,
        VpnIpcTimeoutPolicy timeoutPolicy,
        ILogger<NamedPipeSessionProcessor> logger)
    {
        this.commandExecutor = commandExecutor;
        this.timeoutPolicy = timeoutPolicy;
        this.logger = logger;
    }

    public async Task<PipeSessionOutcome> ProcessAsync(
        Stream stream,
        VpnCommandExecutionContext executionContext,
        CancellationToken serviceStoppingToken)
    {
        // A fresh 32-hex-digit id ties together every log entry for this exchange, even when the
        // client sends no usable request id.
        var sessionId = Guid.NewGuid().ToString("N");
        var startedAt = Stopwatch.GetTimestamp();
        string? requestId = null;
        VpnCommandType? commandType = null;
        // leaveOpen keeps the caller's stream open when the reader is disposed. AutoFlush on the
        // writer sends each WriteLineAsync to the pipe without a separate flush.
        using var reader = new StreamReader(stream, leaveOpen: true);
        var writer = new StreamWriter(stream, leaveOpen: true) { AutoFlush = true };
        VpnResponse? response = null;

        try
        {
            using var readCancellation = CancellationTokenSource.CreateLinkedTokenSource(serviceStoppingToken);
            // Bounds how long a client may hold the session before sending its request line. The
            // default is 5 seconds.
            readCancellation.CancelAfter(timeoutPolicy.RequestReadTimeout);
            string? requestJson;
            try
            {
                requestJson = await reader.ReadLineAsync(readCancellation.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!serviceStoppingToken.IsCancellationRequested)
            {
                logger.LogWarning("Named pipe session {SessionId} reached its request-read deadline.", sessionId);
                return PipeSessionOutcome.RequestReadTimedOut;
            }
            // A read that finished while the service was stopping is abandoned without dispatching
            // or replying.
            if (serviceStoppingToken.IsCancellationRequested)
            {
                return PipeSessionOutcome.ServiceStopping;
            }

            // ReadLineAsync returns null when the client closes without sending a line, so that
            // case also gets an empty_command reply. No request id is known at this point.
            if (string.IsNullOrWhiteSpace(requestJson))
            {
                response = CreateProtocolFailure("empty_command", "The request payload was empty.");
            }
            else
            {
                // Ambiguous JSON surfaces as AmbiguousSecurityJsonException. A null result becomes
                // InvalidDataException, which the general catch turns into pipe_processing_failed.
                var command = SecurityJson.Deserialize<VpnCommand>(requestJson, VpnJsonSerializer.Options)
                    ?? throw new InvalidDataException("The request payload was invalid.");
                requestId = GetSafeRequestId(command.RequestId);
                commandType = command.Command;
                logger.LogInformation(
                    "Named pipe session {SessionId} accepted command {CommandKind}. RequestId={RequestId}.",
                    sessionId,
                    command.Command,
                    requestId);

                // Mutations run with only the stop token, so once started they are never cut off
                // by a deadline. Every other command is limited to NonMutationCommandTimeout,
                // which defaults to 2 minutes.
                if (VpnMutationOperationCoordinator.IsMutation(command.Command))
                {
                    response = await commandExecutor.ExecuteAsync(
                            command,
                            executionContext,
                            serviceStoppingToken)
                        .ConfigureAwait(false);
                }
                else
                {
                    using var commandCancellation =
                        CancellationTokenSource.CreateLinkedTokenSource(serviceStoppingToken);
                    commandCancellation.CancelAfter(timeoutPolicy.NonMutationCommandTimeout);
                    try
                    {
                        response = await commandExecutor.ExecuteAsync(
                                command,
                                executionContext,
                                commandCancellation.Token)
                            .ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (!serviceStoppingToken.IsCancellationRequested)
                    {
                        // The timeout reply carries the validated request id so the client can
                        // match it to its request.
                        response = CreateProtocolFailure(
                                "command_timeout",
                                "The VPN service command reached its execution deadline.") with
                            {
                                RequestId = requestId,
                            };
                    }
                }
            }
        }
        catch (OperationCanceledException) when (serviceStoppingToken.IsCancellationRequested)
        {
            return PipeSessionOutcome.ServiceStopping;
        }
        catch (AmbiguousSecurityJsonException exception)
        {
            logger.LogWarning(
                exception,
                "Named pipe session {SessionId} rejected ambiguous command JSON before dispatch.",
                sessionId);
            // This exception is raised during deserialization, so requestId is still null and the
            // reply carries no id.
            response = CreateProtocolFailure(
                "ambiguous_security_json",
                "The request contains ambiguous JSON properties and was refused.");
        }
        catch (IOException exception)
        {
            logger.LogInformation(
                exception,
                "Named pipe client disconnected. SessionId={SessionId}; RequestId={RequestId}; CommandKind={CommandKind}.",
                sessionId,
                requestId,
                commandType);
            // A read-side I/O failure means no one is left to receive a reply, so nothing is
            // written.
            return PipeSessionOutcome.ClientDisconnected;
        }
        catch (Exception exception)
        {
            logger.LogWarning(
                exception,
                "Named pipe session processing failed. SessionId={SessionId}; RequestId={RequestId}; CommandKind={CommandKind}.",
                sessionId,
                requestId,
                commandType);
            response = CreateProtocolFailure("pipe_processing_failed", "The VPN service could not complete the request. Please try again.") with
            {
                RequestId = requestId,
            };
        }

        // The fallback covers a null response from the executor, so the client still receives a
        // well-formed failure.
        var responseJson = JsonSerializer.Serialize(
            response ?? CreateProtocolFailure("pipe_processing_failed", "The VPN service could not complete the request. Please try again."),
            VpnJsonSerializer.Options);
        using var writeCancellation = CancellationTokenSource.CreateLinkedTokenSource(serviceStoppingToken);
        writeCancellation.CancelAfter(timeoutPolicy.ResponseWriteTimeout);
        // Disposing the stream unblocks a write that does not observe the token. The registration
        // is disposed when the method exits, so a later cancellation cannot close the caller's
        // stream.
        using var writeRegistration = writeCancellation.Token.Register(static value =>
        {
            // Expiration is handled as an IPC failure; clean service shutdown intentionally
            // propagates the stop token and is not rewritten to a response-write timeout.
            ((Stream)value!).Dispose();
        }, stream);
        try
        {
            await writer.WriteLineAsync(responseJson.AsMemory(), writeCancellation.Token)
                .ConfigureAwait(false);
            logger.LogInformation(
                "Named pipe session {SessionId} completed. RequestId={RequestId}; CommandKind={CommandKind}; Success={Success}; ErrorCode={ErrorCode}; ElapsedMilliseconds={ElapsedMilliseconds}.",
                sessionId,
                GetSafeRequestId(response?.RequestId) ?? requestId,
                commandType,
                response?.Success,
                response?.ErrorCode,
                Stopwatch.GetElapsedTime(startedAt).TotalMilliseconds);
            return PipeSessionOutcome.Completed;
        }
        catch (OperationCanceledException) when (!serviceStoppingToken.IsCancellationRequested)
        {
            logger.LogWarning(
                "Named pipe session {SessionId} reached its response-write deadline. RequestId={RequestId}; CommandKind={CommandKind}.",
                sessionId,
                GetSafeRequestId(response?.RequestId) ?? requestId,
                commandType);
            return PipeSessionOutcome.ResponseWriteTimedOut;
        }
        catch (OperationCanceledException)
        {
            return PipeSessionOutcome.ServiceStopping;
        }
        catch (Exception exception)
            when ((exception is IOException or ObjectDisposedException)
                && writeCancellation.IsCancellationRequested
                && !serviceStoppingToken.IsCancellationRequested)
        {
            logger.LogWarning(
                "Named pipe session {SessionId} aborted a blocked response write at its deadline. RequestId={RequestId}; CommandKind={CommandKind}.",
                sessionId,
                GetSafeRequestId(response?.RequestId) ?? requestId,
                commandType);
            return PipeSessionOutcome.ResponseWriteTimedOut;
        }
        catch (IOException exception)
        {
            logger.LogInformation(
                exception,
                "Named pipe response client disconnected. SessionId={SessionId}; RequestId={RequestId}; CommandKind={CommandKind}.",
                sessionId,
                GetSafeRequestId(response?.RequestId) ?? requestId,
                commandType);
            return PipeSessionOutcome.ClientDisconnected;
        }
        catch (ObjectDisposedException exception)
        {
            logger.LogInformation(
                exception,
                "Named pipe response client disposed its session. SessionId={SessionId}; RequestId={RequestId}; CommandKind={CommandKind}.",
                sessionId,
                GetSafeRequestId(response?.RequestId) ?? requestId,
                commandType);
            return PipeSessionOutcome.ClientDisconnected;
        }
    }

    /// <summary>
    /// Every protocol failure includes a default status snapshot, so failure replies still carry a
    /// Status object.
    /// </summary>
    private static VpnResponse CreateProtocolFailure(string errorCode, string message) =>
        new()
        {
            Success = false,
            ErrorCode = errorCode,
            Message = message,
            Status = VpnStatusSnapshot.CreateDefault(),
        };

    /// <summary>
    /// Only a bare 32-hex-digit GUID is accepted, and it is re-emitted in lowercase. An uppercase
    /// value such as "0A1B…" comes back lowercased. Null, hyphenated or braced forms, or any other
    /// text, yield null, so arbitrary client text never reaches logs.
    /// </summary>
    private static string? GetSafeRequestId(string? requestId) =>
        Guid.TryParseExact(requestId, "N", out var parsed)
        ? parsed.ToString("N")
        : null;
}
