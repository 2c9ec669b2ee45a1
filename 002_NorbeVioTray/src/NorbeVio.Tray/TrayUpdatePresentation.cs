/*
 * Update attention levels, observation sources and presentation actions; each type's first member
 * is its zero default.
 */
namespace NorbeVio.Tray;

internal enum TrayUpdateAttentionLevel
{
    None,
    Available,
    Required
}

internal enum TrayUpdateObservationSource
{
    Background,
    BackgroundCandidate,
    Manual
}

internal enum TrayUpdatePresentationAction
{
    None,
    Hide,
    Show,
    ShowDeferred
}
