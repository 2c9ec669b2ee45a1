/*
 * Result of a quit attempt: disposition, message, optional response and optional failure.
 */
using NorbeVio.Shared.Ipc;

namespace NorbeVio.Tray;

internal sealed record TrayQuitResult(
    TrayQuitDisposition Disposition,
    string Message,
    VpnResponse? Response,
    Exception? Failure = null);
