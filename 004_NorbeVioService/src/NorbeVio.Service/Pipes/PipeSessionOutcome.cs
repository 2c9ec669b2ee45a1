/*
 * Ways a pipe session can end: completion, a read or write timeout, a client disconnect, or
 * service shutdown.
 */
namespace NorbeVio.Service.Pipes;

public enum PipeSessionOutcome
{
    Completed,
    RequestReadTimedOut,
    ResponseWriteTimedOut,
    ClientDisconnected,
    ServiceStopping
}
