namespace NorbeVio.Tray;

internal enum TrayUpdateAttentionLevel
{
    None,
    Optional,
    Required
}

internal enum TrayUpdateObservationSource
{
    Background,
    Manual
}

internal enum TrayUpdatePresentationAction
{
    None,
    Hide,
    Show,
    ShowDeferred
}
