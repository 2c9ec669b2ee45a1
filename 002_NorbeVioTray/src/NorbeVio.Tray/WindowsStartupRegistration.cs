/*
 * Manages the current-user Run registry entry that starts the installed tray at logon.
 * WindowsStartupRegistration classifies the entry by comparing the stored command with the quoted
 * canonical Program Files path. Enable and Disable each observe the state, write or delete through
 * the store, then observe again to verify the change. Registry access and path lookup sit behind
 * interfaces, so the logic can run against substitutes. Each operation logs every phase and
 * returns the final state, an effective enabled value (null when unknown) and a failure reason.
 */
namespace NorbeVio.Tray;

using Microsoft.Win32;
using System.Linq;

/// <summary>
/// Holds the raw command and its registry kind. Kind Other marks any value that is not a plain
/// REG_SZ, and GetState treats such a value as stale.
/// </summary>
internal sealed record StartupRegistrationValue(
    string Command,
    StartupRegistrationValueKind Kind);

/// <summary>
/// CanonicalExecutablePath can be empty and TargetExists false in a Failed state if the failure
/// happened before the path was resolved.
/// </summary>
internal sealed record StartupRegistrationState(
    StartupRegistrationStateKind Kind,
    string CanonicalExecutablePath,
    bool TargetExists)
{
    public bool IsEnabledCorrect => Kind == StartupRegistrationStateKind.EnabledCorrect;
    /// <summary>
    /// Only Failed counts as unknown; Missing and Stale are known states that mean not enabled.
    /// </summary>
    public bool IsKnown => Kind != StartupRegistrationStateKind.Failed;

    /// <summary>
    /// TargetExists is fixed to true here because GetState picks EnabledCorrect only when the
    /// installed file exists.
    /// </summary>
    public static StartupRegistrationState EnabledCorrect(
        string canonicalExecutablePath) =>
        new(StartupRegistrationStateKind.EnabledCorrect, canonicalExecutablePath, true);

    public static StartupRegistrationState Missing(
        string canonicalExecutablePath,
        bool targetExists) =>
        new(StartupRegistrationStateKind.Missing, canonicalExecutablePath, targetExists);

    public static StartupRegistrationState Stale(
        string canonicalExecutablePath,
        bool targetExists) =>
        new(StartupRegistrationStateKind.Stale, canonicalExecutablePath, targetExists);

    public static StartupRegistrationState Failed(
        string canonicalExecutablePath,
        bool targetExists) =>
        new(StartupRegistrationStateKind.Failed, canonicalExecutablePath, targetExists);
}

/// <summary>
/// A null EffectiveEnabled tells TrayStartupSettingsPolicy.Apply to keep the previous setting and
/// not save.
/// </summary>
internal sealed record StartupRegistrationOperationResult(
    bool Succeeded,
    StartupRegistrationState State,
    bool? EffectiveEnabled,
    StartupRegistrationFailure Failure);

internal interface IStartupRegistrationStore
{
    StartupRegistrationValue? Read();
    void Write(StartupRegistrationValue value);
    void Delete();
}

internal interface IInstalledTrayPathProvider
{
    string GetCanonicalInstalledTrayPath();
    string GetRunningTrayPath();
    bool FileExists(string path);
}

internal interface IStartupRegistrationLog
{
    void Info(string message);
    void Error(string message, Exception? exception = null);
}

internal sealed class WindowsCurrentUserStartupRegistrationStore :
    IStartupRegistrationStore
{
    private const string RunKeyPath =
        @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "NorbeVio";

    public StartupRegistrationValue? Read()
    {
        // Opens the key read-only and matches the value name case-insensitively, as registry names
        // are. A missing key or value returns null, which GetState reports as Missing.
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: false);
        if (key is null || !key.GetValueNames().Contains(ValueName, StringComparer.OrdinalIgnoreCase))
        {
            return null;
        }

        // DoNotExpandEnvironmentNames returns %VAR% text exactly as stored, so it is compared
        // literally. Data that is not a string becomes an empty command.
        var rawValue = key.GetValue(
            ValueName,
            defaultValue: null,
            RegistryValueOptions.DoNotExpandEnvironmentNames);
        // Only REG_SZ counts as String; REG_EXPAND_SZ and every other kind become Other.
        var kind = key.GetValueKind(ValueName) == RegistryValueKind.String
            ? StartupRegistrationValueKind.String
            : StartupRegistrationValueKind.Other;
        return new StartupRegistrationValue(rawValue as string ?? string.Empty, kind);
    }

    public void Write(StartupRegistrationValue value)
    {
        // Rejects any kind other than String, so only REG_SZ is ever written.
        if (value.Kind != StartupRegistrationValueKind.String)
        {
            throw new InvalidOperationException(
                "The Cyrafen startup value must be a string.");
        }

        // CreateSubKey creates the Run key if it does not exist, so a first-time enable still
        // works.
        using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true)
            ?? throw new InvalidOperationException(
                "The current-user Run key could not be opened.");
        key.SetValue(ValueName, value.Command, RegistryValueKind.String);
    }

    public void Delete()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
        // A missing key or value is a no-op, so Delete can be called more than once safely.
        key?.DeleteValue(ValueName, throwOnMissingValue: false);
    }
}

internal sealed class WindowsInstalledTrayPathProvider :
    IInstalledTrayPathProvider
{
    private const string ProductDirectoryName = "NorbeVio";
    private const string TrayDirectoryName = "tray";
    private const string TrayExecutableName = "NorbeVio.Tray.exe";

    public string GetCanonicalInstalledTrayPath()
    {
        var programFiles = Environment.GetFolderPath(
            Environment.SpecialFolder.ProgramFiles);
        if (string.IsNullOrWhiteSpace(programFiles))
        {
            throw new InvalidOperationException("The Program Files directory is unavailable.");
        }

        // Builds ProgramFiles\NorbeVio\tray\NorbeVio.Tray.exe and normalises it with GetFullPath,
        // so string comparisons elsewhere see one canonical form.
        return Path.GetFullPath(Path.Combine(
            programFiles,
            ProductDirectoryName,
            TrayDirectoryName,
            TrayExecutableName));
    }

    public string GetRunningTrayPath()
    {
        // Environment.ProcessPath can be null. The exception thrown here is caught by Enable and
        // reported as RequiresInstalledTray.
        if (string.IsNullOrWhiteSpace(Environment.ProcessPath))
        {
            throw new InvalidOperationException(
                "The running Tray executable path is unavailable.");
        }

        return Path.GetFullPath(Environment.ProcessPath);
    }

    public bool FileExists(string path) => File.Exists(path);
}

internal sealed class WindowsStartupRegistration
{
    private readonly IStartupRegistrationStore _store;
    private readonly IInstalledTrayPathProvider _pathProvider;
    private readonly IStartupRegistrationLog _logger;

    public WindowsStartupRegistration(
        IStartupRegistrationStore store,
        IInstalledTrayPathProvider pathProvider,
        IStartupRegistrationLog logger)
    {
        _store = store;
        _pathProvider = pathProvider;
        _logger = logger;
    }

    public StartupRegistrationState GetState()
    {
        // These are set before the try block so a Failed state reports whatever was resolved
        // before the exception. If Read throws, the path and its existence are real; if path
        // lookup throws, they stay empty and false.
        var targetPath = string.Empty;
        var targetExists = false;
        try
        {
            targetPath = _pathProvider.GetCanonicalInstalledTrayPath();
            targetExists = _pathProvider.FileExists(targetPath);
            var value = _store.Read();
            // With no value the state is Missing. It is EnabledCorrect only when the value is
            // REG_SZ, the installed exe exists, and the command equals the quoted path ignoring
            // case. An unquoted path, a different folder or a missing exe gives Stale. An invalid
            // path makes QuoteExecutablePath throw, which ends up as Failed.
            var state =
                value is null
                    ? StartupRegistrationState.Missing(targetPath, targetExists)
                    : value.Kind == StartupRegistrationValueKind.String &&
                      targetExists &&
                      string.Equals(
                          value.Command,
                          QuoteExecutablePath(targetPath),
                          StringComparison.OrdinalIgnoreCase)
                        ? StartupRegistrationState.EnabledCorrect(targetPath)
                        : StartupRegistrationState.Stale(targetPath, targetExists);
            LogState("observed", state);
            return state;
        }
        catch (Exception error)
        {
            _logger.Error("Unable to read Windows startup registration.", error);
            var failed = StartupRegistrationState.Failed(targetPath, targetExists);
            LogState("observed", failed);
            return failed;
        }
    }

    public StartupRegistrationOperationResult Enable()
    {
        _logger.Info("Start with Windows enable requested.");
        var observed = GetState();
        LogState("before enable", observed);
        // An unreadable state gives a null effective value, so the caller keeps its previous
        // setting.
        if (!observed.IsKnown)
        {
            return Failure(
                "enable",
                StartupRegistrationFailure.ObservationFailed,
                observed,
                null);
        }
        // The effective value here is always false, because EnabledCorrect requires the target
        // file to exist.
        if (!observed.TargetExists)
        {
            return Failure(
                "enable",
                StartupRegistrationFailure.InstalledTrayMissing,
                observed,
                EffectiveEnabled(observed));
        }
        try
        {
            // Only a tray running from the canonical installed path may enable startup. A copy in
            // any other folder is rejected, and an exception while reading the running path is
            // handled the same way.
            var runningPath = _pathProvider.GetRunningTrayPath();
            if (!string.Equals(
                runningPath,
                observed.CanonicalExecutablePath,
                StringComparison.OrdinalIgnoreCase))
            {
                _logger.Info(
                    "Start with Windows enable rejected because the running Tray is not the installed Tray. " +
                    $"CanonicalPath={observed.CanonicalExecutablePath}; " +
                    $"TargetExists={observed.TargetExists}.");
                return Failure(
                    "enable",
                    StartupRegistrationFailure.RequiresInstalledTray,
                    observed,
                    EffectiveEnabled(observed));
            }
        }
        catch (Exception error)
        {
            _logger.Error(
                "Unable to verify that Start with Windows was requested by the installed Tray.",
                error);
            return Failure(
                "enable",
                StartupRegistrationFailure.RequiresInstalledTray,
                observed,
                EffectiveEnabled(observed));
        }
        // This check comes after the running-path check, so an already-correct entry still yields
        // RequiresInstalledTray when called from another copy; otherwise it succeeds without
        // writing.
        if (observed.IsEnabledCorrect)
        {
            return Success("enable", observed);
        }

        try
        {
            // Overwrites a Missing or Stale entry with the quoted canonical path.
            _store.Write(new StartupRegistrationValue(
                QuoteExecutablePath(observed.CanonicalExecutablePath),
                StartupRegistrationValueKind.String));
        }
        catch (Exception error)
        {
            _logger.Error("Unable to write Windows startup registration.", error);
            // Re-reads the state after the failed write. If that re-read also fails, the effective
            // value falls back to the observation taken before the write.
            var afterFailure = GetState();
            return Failure(
                "enable",
                StartupRegistrationFailure.WriteFailed,
                afterFailure,
                EffectiveEnabled(afterFailure) ?? EffectiveEnabled(observed));
        }

        // Success is reported only after a fresh read confirms EnabledCorrect, so a write that did
        // not take effect reports ValidationFailed.
        var after = GetState();
        if (!after.IsKnown || !after.IsEnabledCorrect)
        {
            return Failure(
                "enable",
                StartupRegistrationFailure.ValidationFailed,
                after,
                EffectiveEnabled(after) ?? EffectiveEnabled(observed));
        }

        return Success("enable", after);
    }

    /// <summary>
    /// Unlike Enable, this needs neither the installed file nor a matching running path, and it
    /// removes stale and correct entries alike.
    /// </summary>
    public StartupRegistrationOperationResult Disable()
    {
        _logger.Info("Start with Windows disable requested.");
        var observed = GetState();
        LogState("before disable", observed);
        if (!observed.IsKnown)
        {
            return Failure(
                "disable",
                StartupRegistrationFailure.ObservationFailed,
                observed,
                null);
        }
        // When no entry exists, this returns success without touching the registry.
        if (observed.Kind == StartupRegistrationStateKind.Missing)
        {
            return Success("disable", observed);
        }

        try
        {
            _store.Delete();
        }
        catch (Exception error)
        {
            _logger.Error("Unable to delete Windows startup registration.", error);
            var afterFailure = GetState();
            return Failure(
                "disable",
                StartupRegistrationFailure.DeleteFailed,
                afterFailure,
                EffectiveEnabled(afterFailure) ?? EffectiveEnabled(observed));
        }

        var after = GetState();
        // Disable succeeds only if the re-read shows Missing; a value still present afterwards is
        // reported as ValidationFailed.
        if (!after.IsKnown || after.Kind != StartupRegistrationStateKind.Missing)
        {
            return Failure(
                "disable",
                StartupRegistrationFailure.ValidationFailed,
                after,
                EffectiveEnabled(after) ?? EffectiveEnabled(observed));
        }

        return Success("disable", after);
    }

    /// <summary>
    /// Wraps the path in double quotes so that a path with spaces, such as one under Program Files,
    /// is read as one command token. Empty paths and paths containing a quote are rejected.
    /// GetState also uses this method to build the expected command, so writing and comparing stay
    /// consistent.
    /// </summary>
    internal static string QuoteExecutablePath(string executablePath)
    {
        if (string.IsNullOrWhiteSpace(executablePath) ||
            executablePath.Contains('"', StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "The canonical installed Tray path is invalid.");
        }

        return $"\"{executablePath}\"";
    }

    /// <summary>
    /// Takes its effective value from the final state, so a success always reports true or false
    /// and never null.
    /// </summary>
    private StartupRegistrationOperationResult Success(
        string operation,
        StartupRegistrationState state)
    {
        LogState($"after {operation}", state);
        _logger.Info(
            $"Start with Windows {operation} succeeded. State={state.Kind}; " +
            $"CanonicalPath={state.CanonicalExecutablePath}; " +
            $"TargetExists={state.TargetExists}.");
        return new StartupRegistrationOperationResult(
            true,
            state,
            EffectiveEnabled(state),
            StartupRegistrationFailure.None);
    }

    /// <summary>
    /// The caller supplies effectiveEnabled because it may come from an earlier observation rather
    /// than the reported state.
    /// </summary>
    private StartupRegistrationOperationResult Failure(
        string operation,
        StartupRegistrationFailure failure,
        StartupRegistrationState state,
        bool? effectiveEnabled)
    {
        LogState($"after failed {operation}", state);
        _logger.Error(
            $"Start with Windows {operation} failed. Failure={failure}; " +
            $"State={state.Kind}; CanonicalPath={state.CanonicalExecutablePath}; " +
            $"TargetExists={state.TargetExists}.");
        return new StartupRegistrationOperationResult(
            false,
            state,
            effectiveEnabled,
            failure);
    }

    private void LogState(string phase, StartupRegistrationState state)
    {
        _logger.Info(
            $"Windows startup registration {phase}. State={state.Kind}; " +
            $"CanonicalPath={state.CanonicalExecutablePath}; " +
            $"TargetExists={state.TargetExists}.");
    }

    /// <summary>
    /// Failed maps to null, EnabledCorrect to true, and Missing or Stale to false.
    /// </summary>
    private static bool? EffectiveEnabled(StartupRegistrationState state) =>
        state.IsKnown ? state.IsEnabledCorrect : null;
}
