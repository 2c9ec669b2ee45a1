/*
 * Decides, for each update status report, whether the tray's update dialog is shown, shown as
 * deferred, hidden or left alone, and what attention to raise. Observe routes manual checks and
 * background reports by effective state, and Defer records a user's postponement. A candidate is
 * identified by its normalized version, installer URL, hash, signature and release notes. The
 * policy remembers the active candidate, the deferrals made for it and the last presentation, so a
 * repeated identical background report returns no change. Seeing a different candidate discards
 * every deferral.
 */
using NorbeVio.Shared.Models;

namespace NorbeVio.Tray;

/// <summary>
/// Owns Tray update-modal presentation decisions without depending on Windows Forms.
/// </summary>
internal sealed class TrayUpdatePresentationPolicy
{
    /// <summary>
    /// Maps each deferred candidate to whether it was required when deferred. It only ever holds
    /// the active candidate's key, because SetActiveCandidate runs before every insert and clears
    /// the map when the key changes.
    /// </summary>
    private readonly Dictionary<CandidateKey, bool> _deferredCandidates = new();
    private CandidateKey? _activeCandidateKey;
    private bool _activeCandidateRequired;
    private CandidateKey? _lastPresentedCandidateKey;
    private AppUpdateState _lastPresentedState;
    /// <summary>
    /// Together with _lastPresentedCandidateKey and _lastPresentedState, this forms the signature
    /// that IsSamePresentation compares against.
    /// </summary>
    private bool _lastPresentationWasDeferred;

    public TrayUpdatePresentationDecision Observe(AppUpdateInfo update, TrayUpdateObservationSource source)
    {
        ArgumentNullException.ThrowIfNull(update);

        var state = update.GetEffectiveState();
        if (source == TrayUpdateObservationSource.Manual)
        {
            return ObserveManual(update, state);
        }

        // Background failures and unknown states leave the dialog untouched, while up-to-date and
        // any unlisted state hide it and forget all candidate history.
        return state switch
        {
            AppUpdateState.Unknown or AppUpdateState.CheckFailed => NoChange(),
            AppUpdateState.UpToDate => HideAndReset(),
            AppUpdateState.UpdateAvailable or AppUpdateState.RequiredUpdateAvailable => ObserveBackgroundCandidate(update, state),
            AppUpdateState.Downloading or
            AppUpdateState.ReadyToInstall => ObserveBackgroundProgress(update, state),
            _ => HideAndReset()
        };
    }

    public TrayUpdatePresentationDecision Defer(AppUpdateInfo update)
    {
        ArgumentNullException.ThrowIfNull(update);

        var state = update.GetEffectiveState();
        // This rejects RequiredUpdateAvailable and Downloading, as well as any update flagged
        // mandatory.
        if ((state is not AppUpdateState.UpdateAvailable and not AppUpdateState.ReadyToInstall) || update.Mandatory)
        {
            throw new InvalidOperationException("Only an optional app update can be deferred before installation.");
        }

        // Called only for its throw: a blank candidate id rejects the deferral before any state is
        // changed.
        GetRequiredCandidateId(update);
        var candidateKey = GetCandidateKey(update);
        var isRequired = IsRequired(update, state);
        SetActiveCandidate(candidateKey, isRequired);
        // isRequired is always false here, because the checks above exclude required states. A
        // later required report for the same candidate therefore finds false and lifts the
        // deferral.
        _deferredCandidates[candidateKey] = isRequired;
        RecordPresentation(state, candidateKey, wasDeferred: true);

        return new TrayUpdatePresentationDecision(
            TrayUpdatePresentationAction.ShowDeferred,
            TrayUpdateAttentionLevel.None);
    }

    private TrayUpdatePresentationDecision ObserveManual(AppUpdateInfo update, AppUpdateState state)
    {
        // A manual check returns Show for every state except Unknown, including CheckFailed, so
        // the user always sees the result of asking.
        if (state is AppUpdateState.Unknown)
        {
            return HideAndReset();
        }

        var candidateId = NormalizeCandidateId(update.CandidateId);
        CandidateKey? candidateKey = null;
        if (candidateId is not null)
        {
            candidateKey = GetCandidateKey(update);
            SetActiveCandidate(candidateKey, IsRequired(update, state));
            // An explicit check is the user's resume action for a deferred
            // optional candidate.
            _deferredCandidates.Remove(candidateKey);
        }
        else if (state is AppUpdateState.UpToDate)
        {
            // Up-to-date with no id forgets the active candidate and its deferrals, and the last
            // presentation is still overwritten below.
            ResetCandidateLifecycle();
        }

        RecordPresentation(state, candidateKey, wasDeferred: false);
        return new TrayUpdatePresentationDecision(TrayUpdatePresentationAction.Show, TrayUpdateAttentionLevel.None);
    }

    private TrayUpdatePresentationDecision ObserveBackgroundCandidate(AppUpdateInfo update, AppUpdateState state)
    {
        var candidateId = NormalizeCandidateId(update.CandidateId);
        if (candidateId is null)
        {
            return NoChange();
        }

        var candidateKey = GetCandidateKey(update);
        var isRequired = IsRequired(update, state);
        // Record equality means two keys match only when all five normalized fields match, so a
        // changed release note alone makes a new candidate.
        var isNewCandidate = _activeCandidateKey != candidateKey;
        // Computed before SetActiveCandidate, which overwrites _activeCandidateRequired.
        var didTransitionToRequired = !isNewCandidate && isRequired && !_activeCandidateRequired;

        SetActiveCandidate(candidateKey, isRequired);
        if (_deferredCandidates.TryGetValue(candidateKey, out var deferredIsRequired))
        {
            // A deferral made while optional is dropped once the same candidate is required. The
            // code then falls through to a Show with Required attention.
            if (isRequired && !deferredIsRequired)
            {
                _deferredCandidates.Remove(candidateKey);
                didTransitionToRequired = true;
            }
            else
            {
                // Example: after Defer records (UpdateAvailable, key, deferred), a background
                // UpdateAvailable report for that key returns None, while a ReadyToInstall report
                // returns ShowDeferred once.
                if (IsSamePresentation(state, candidateKey, wasDeferred: true))
                {
                    return NoChange();
                }

                RecordPresentation(state, candidateKey, wasDeferred: true);
                return new TrayUpdatePresentationDecision(
                    TrayUpdatePresentationAction.ShowDeferred,
                    TrayUpdateAttentionLevel.None);
            }
        }

        if (!isNewCandidate && !didTransitionToRequired && IsSamePresentation(state, candidateKey, wasDeferred: false))
        {
            return NoChange();
        }

        RecordPresentation(state, candidateKey, wasDeferred: false);
        // Attention is raised only for a newly seen candidate or an escalation to required; a
        // state change on a known candidate shows the dialog without attention.
        var attentionLevel = (isNewCandidate || didTransitionToRequired)
            ? (isRequired ? TrayUpdateAttentionLevel.Required : TrayUpdateAttentionLevel.Available)
            : TrayUpdateAttentionLevel.None;

        return new TrayUpdatePresentationDecision(
            TrayUpdatePresentationAction.Show,
            attentionLevel);
    }

    private TrayUpdatePresentationDecision ObserveBackgroundProgress(AppUpdateInfo update, AppUpdateState state)
    {
        var candidateId = NormalizeCandidateId(update.CandidateId);
        CandidateKey? candidateKey = null;
        if (candidateId is not null)
        {
            candidateKey = GetCandidateKey(update);
            SetActiveCandidate(candidateKey, IsRequired(update, state));
            // A mandatory update ignores any stored deferral and is shown normally.
            if (!update.Mandatory && _deferredCandidates.ContainsKey(candidateKey))
            {
                if (IsSamePresentation(state, candidateKey, wasDeferred: true))
                {
                    return NoChange();
                }

                RecordPresentation(state, candidateKey, wasDeferred: true);
                return new TrayUpdatePresentationDecision(
                    TrayUpdatePresentationAction.ShowDeferred,
                    TrayUpdateAttentionLevel.None);
            }
        }

        // With no id the key stays null, so consecutive id-less progress reports in the same state
        // compare equal and return None.
        if (IsSamePresentation(state, candidateKey, wasDeferred: false))
        {
            return NoChange();
        }

        RecordPresentation(state, candidateKey, wasDeferred: false);
        return new TrayUpdatePresentationDecision(TrayUpdatePresentationAction.Show, TrayUpdateAttentionLevel.None);
    }

    private TrayUpdatePresentationDecision HideAndReset()
    {
        ResetCandidateLifecycle();
        // Setting the last presentation to Unknown with no key makes the next non-Unknown report
        // differ from it, so that report is not treated as a repeat.
        _lastPresentedCandidateKey = null;
        _lastPresentedState = AppUpdateState.Unknown;
        _lastPresentationWasDeferred = false;
        return new TrayUpdatePresentationDecision(TrayUpdatePresentationAction.Hide, TrayUpdateAttentionLevel.None);
    }

    private static TrayUpdatePresentationDecision NoChange()
    {
        return new TrayUpdatePresentationDecision(
            TrayUpdatePresentationAction.None,
            TrayUpdateAttentionLevel.None);
    }

    private bool IsSamePresentation(
        AppUpdateState state,
        CandidateKey? candidateKey,
        bool wasDeferred)
    {
        return _lastPresentedCandidateKey == candidateKey
            && _lastPresentedState == state
            && _lastPresentationWasDeferred == wasDeferred;
    }

    private void RecordPresentation(AppUpdateState state, CandidateKey? candidateKey, bool wasDeferred)
    {
        _lastPresentedCandidateKey = candidateKey;
        _lastPresentedState = state;
        _lastPresentationWasDeferred = wasDeferred;
    }

    private void SetActiveCandidate(CandidateKey candidateKey, bool isRequired)
    {
        // The previous key is compared before it is overwritten, which lets a refresh of the same
        // candidate keep its deferral.
        if (_activeCandidateKey != candidateKey)
        {
            _deferredCandidates.Clear();
        }

        _activeCandidateKey = candidateKey;
        _activeCandidateRequired = isRequired;
    }

    private void ResetCandidateLifecycle()
    {
        _activeCandidateKey = null;
        _activeCandidateRequired = false;
        _deferredCandidates.Clear();
    }

    private static bool IsRequired(AppUpdateInfo update, AppUpdateState state)
    {
        // A candidate counts as required when the state says so, or when the update is flagged
        // mandatory even if the state is only UpdateAvailable.
        return state == AppUpdateState.RequiredUpdateAvailable || update.Mandatory;
    }

    private static string GetRequiredCandidateId(AppUpdateInfo update)
    {
        return NormalizeCandidateId(update.CandidateId)
            ?? throw new InvalidOperationException("An available app update must have a candidate id.");
    }

    private static CandidateKey GetCandidateKey(AppUpdateInfo update)
    {
        return new CandidateKey(
            NormalizeCandidateValue(update.LatestVersion),
            NormalizeCandidateValue(update.InstallerUrl),
            NormalizeCandidateValue(update.Sha256),
            NormalizeCandidateValue(update.Signature),
            NormalizeCandidateValue(update.ReleaseNotes));
    }

    private static string NormalizeCandidateValue(string? value)
    {
        // Null, empty and whitespace fields all normalize alike, and surrounding spaces are
        // trimmed, so formatting differences don't produce a new key.
        return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
    }

    private static string? NormalizeCandidateId(string? candidateId)
    {
        // Returns null for blank ids so callers can treat a missing id as having no candidate.
        return string.IsNullOrWhiteSpace(candidateId) ? null : candidateId.Trim();
    }

    /// <summary>
    /// The candidate id is not part of the key; identity comes only from these five fields.
    /// </summary>
    private sealed record CandidateKey(
        string LatestVersion,
        string InstallerUrl,
        string Sha256,
        string Signature,
        string ReleaseNotes);
}
