/*
 * Wraps an update action and attention level with derived flags. Apply is true unless the action
 * is None. Show is true for Show or ShowDeferred. Deferred is true only for ShowDeferred.
 * Attention is true unless the level is None.
 */
namespace NorbeVio.Tray;

internal sealed record TrayUpdatePresentationDecision(
    TrayUpdatePresentationAction Action,
    TrayUpdateAttentionLevel Attention)
{
    public bool ShouldApply => Action != TrayUpdatePresentationAction.None;

    public bool ShouldShow => Action is TrayUpdatePresentationAction.Show or TrayUpdatePresentationAction.ShowDeferred;

    public bool IsDeferred => Action == TrayUpdatePresentationAction.ShowDeferred;

    public bool ShouldRequestAttention => Attention != TrayUpdateAttentionLevel.None;
}
