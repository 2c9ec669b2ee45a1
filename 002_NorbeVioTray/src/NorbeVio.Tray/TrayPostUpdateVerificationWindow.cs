using NorbeVio.Shared.Models;

namespace NorbeVio.Tray;

/// <summary>
/// After a launch with --cyrafen-post-update, waits for the Service to report how the installation ended and
/// reports a failure once if no outcome arrives in time.
/// </summary>
internal sealed class TrayPostUpdateVerificationWindow
{
    private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(2);
    private readonly DateTimeOffset _deadlineUtc;
    private bool _settled;

    public TrayPostUpdateVerificationWindow(DateTimeOffset startedAtUtc)
    {
        _deadlineUtc = startedAtUtc + Timeout;
    }

    public void Observe(AppUpdateInstallationInfo installation)
    {
        if (installation.HasValidShape() &&
            installation.State is AppUpdateInstallationState.Succeeded or AppUpdateInstallationState.Failed)
        {
            _settled = true;
        }
    }

    public bool ShouldReportFailure(DateTimeOffset nowUtc)
    {
        if (_settled || nowUtc < _deadlineUtc)
        {
            return false;
        }

        _settled = true;
        return true;
    }
}
