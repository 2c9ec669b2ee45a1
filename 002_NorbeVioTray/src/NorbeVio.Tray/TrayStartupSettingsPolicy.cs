/*
 * Reconciles saved tray settings with the observed Windows startup registration, and builds the
 * settings to keep after an enable or disable attempt. Both methods return language-validated
 * settings plus a flag telling the caller whether to save them.
 */
namespace NorbeVio.Tray;

internal sealed record TrayStartupSettingsReconciliation(
    TraySettings Settings,
    bool ShouldPersist);

internal static class TrayStartupSettingsPolicy
{
    public static TrayStartupSettingsReconciliation Reconcile(
        TraySettings persistedSettings,
        StartupRegistrationState registrationState)
    {
        // StartWithWindows follows the registry: only EnabledCorrect counts as on, so Missing,
        // Stale and Failed all show off. The settings are saved only when the state is known and
        // differs from the stored value, so a Failed observation never rewrites the stored value.
        var correctState = registrationState.IsEnabledCorrect;
        return new TrayStartupSettingsReconciliation(
            persistedSettings.WithValidatedLanguage() with
            {
                StartWithWindows = correctState,
            },
            registrationState.IsKnown &&
                persistedSettings.StartWithWindows != correctState);
    }

    public static TrayStartupSettingsReconciliation Apply(
        TraySettings previousSettings,
        TraySettings requestedSettings,
        StartupRegistrationOperationResult operationResult)
    {
        // A null EffectiveEnabled means the outcome was not observed, so the previous value is
        // kept and nothing is saved. Otherwise the observed value wins, even over a request for
        // the opposite.
        var effectiveEnabled = operationResult.EffectiveEnabled ??
            previousSettings.StartWithWindows;
        return new TrayStartupSettingsReconciliation(
            requestedSettings.WithValidatedLanguage() with
            {
                StartWithWindows = effectiveEnabled,
            },
            operationResult.EffectiveEnabled.HasValue);
    }
}
