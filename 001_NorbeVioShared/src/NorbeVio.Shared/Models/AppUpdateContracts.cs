/*
 * Models the client's view of an app update: its lifecycle state, the candidate release's metadata
 * and the authenticity result for the candidate. AppUpdateInfo records whether State was ever
 * assigned, and GetEffectiveState uses that to infer a state from the flag properties when it was
 * not. HasValidStateShape checks that each state carries exactly the fields it requires.
 * ForCandidate builds candidate records and rejects any that fail that check, while the other
 * factories build non-candidate states directly. The authenticity converter maps unrecognised
 * input to NotChecked instead of failing.
 */
using System.Text.Json.Serialization;

namespace NorbeVio.Shared.Models;

public sealed class AppUpdateAuthenticityStateJsonConverter : JsonConverter<AppUpdateAuthenticityState>
{
    public override AppUpdateAuthenticityState Read(
        ref System.Text.Json.Utf8JsonReader reader,
        Type typeToConvert,
        System.Text.Json.JsonSerializerOptions options)
    {
        // The name match ignores case. The IsDefined check is needed because Enum.TryParse also
        // accepts numeric text such as "42" and yields an undefined value, which must not get
        // through.
        if (reader.TokenType == System.Text.Json.JsonTokenType.String &&
            Enum.TryParse<AppUpdateAuthenticityState>(reader.GetString(), true, out var parsedState) &&
            Enum.IsDefined(parsedState))
        {
            return parsedState;
        }

        if (reader.TokenType == System.Text.Json.JsonTokenType.Number &&
            reader.TryGetInt32(out var stateValue) &&
            Enum.IsDefined(typeof(AppUpdateAuthenticityState), stateValue))
        {
            return (AppUpdateAuthenticityState)stateValue;
        }

        // Unknown names, undefined numbers and null all read as NotChecked, so bad input degrades
        // to "not checked" rather than throwing.
        return AppUpdateAuthenticityState.NotChecked;
    }

    public override void Write(
        System.Text.Json.Utf8JsonWriter writer,
        AppUpdateAuthenticityState value,
        System.Text.Json.JsonSerializerOptions options)
    {
        // Undefined values are written as "NotChecked", so whatever this writes can be read back
        // by Read.
        writer.WriteStringValue(
            Enum.IsDefined(value)
                ? value.ToString()
                : AppUpdateAuthenticityState.NotChecked.ToString());
    }
}

public sealed record AppUpdateInfo
{
    private AppUpdateState _state;
    /// <summary>
    /// Set only by State's init accessor. A JSON payload without "state" never calls it and leaves
    /// this false. A `with` copy carries the flag over along with the other fields.
    /// </summary>
    private bool _hasExplicitState;

    [JsonPropertyName("state")]
    [JsonConverter(typeof(AppUpdateStateJsonConverter))]
    public AppUpdateState State
    {
        get => _state;
        init
        {
            _state = value;
            _hasExplicitState = true;
        }
    }

    [JsonPropertyName("candidate_id")]
    public string? CandidateId { get; init; }

    [JsonPropertyName("current_version")]
    public string CurrentVersion { get; init; } = string.Empty;

    [JsonPropertyName("latest_version")]
    public string LatestVersion { get; init; } = string.Empty;

    [JsonPropertyName("is_update_available")]
    public bool IsUpdateAvailable { get; init; }

    [JsonPropertyName("is_downloaded")]
    public bool IsDownloaded { get; init; }

    [JsonPropertyName("installer_url")]
    public string? InstallerUrl { get; init; }

    [JsonPropertyName("downloaded_file_path")]
    public string? DownloadedFilePath { get; init; }

    [JsonPropertyName("sha256")]
    public string? Sha256 { get; init; }

    [JsonPropertyName("signature")]
    public string? Signature { get; init; }

    [JsonPropertyName("authenticity_state")]
    [JsonConverter(typeof(AppUpdateAuthenticityStateJsonConverter))]
    public AppUpdateAuthenticityState AuthenticityState { get; init; } = AppUpdateAuthenticityState.NotChecked;

    [JsonPropertyName("mandatory")]
    public bool Mandatory { get; init; }

    [JsonPropertyName("release_notes")]
    public string? ReleaseNotes { get; init; }

    /// <summary>
    /// Preserves compatibility with records created or deserialized by an older
    /// contract revision that lacked an explicit lifecycle state.
    /// </summary>
    public AppUpdateState GetEffectiveState()
    {
        // Without an explicit state, the value is inferred from the flags in this order. For
        // example, {is_update_available: true, mandatory: true} gives RequiredUpdateAvailable,
        // {current_version: "1.2"} gives UpToDate, and an empty object gives Unknown. IsDownloaded
        // wins over every other flag.
        if (_hasExplicitState)
            return State;

        if (IsDownloaded)
            return AppUpdateState.ReadyToInstall;

        if (IsUpdateAvailable)
            return Mandatory
                ? AppUpdateState.RequiredUpdateAvailable
                : AppUpdateState.UpdateAvailable;

        return string.IsNullOrWhiteSpace(CurrentVersion)
            ? AppUpdateState.Unknown
            : AppUpdateState.UpToDate;
    }

    /// <summary>
    /// Validates the required invariants for the selected state.  Display code
    /// can rely on this one predicate instead of reconstructing state from the
    /// individual booleans at every call site.
    /// </summary>
    public bool HasValidStateShape()
    {
        var hasCandidateId = !string.IsNullOrWhiteSpace(CandidateId);
        // The installer URL must be absolute and use https; relative or http URLs fail.
        var hasInstallerUrl =
            Uri.TryCreate(InstallerUrl, UriKind.Absolute, out var installerUri) &&
            installerUri.Scheme == Uri.UriSchemeHttps;
        // Exactly 64 hex digits of either case; a null hash compares null with 64 and is false.
        var hasHash = Sha256?.Length == 64 &&
                      Sha256.All(Uri.IsHexDigit);
        var hasCandidateMetadata =
            !string.IsNullOrWhiteSpace(CurrentVersion) &&
            !string.IsNullOrWhiteSpace(LatestVersion) &&
            hasInstallerUrl &&
            hasHash;
        var hasPreparedArtifact = !string.IsNullOrWhiteSpace(DownloadedFilePath);
        var isAcceptedAuthenticity =
            AuthenticityState == AppUpdateAuthenticityState.Verified ||
            AuthenticityState == AppUpdateAuthenticityState.NotRequired;
        var isFailedAuthenticity =
            AuthenticityState is
                AppUpdateAuthenticityState.MissingSignature or
                AppUpdateAuthenticityState.MissingPublicKey or
                AppUpdateAuthenticityState.SignatureMismatch or
                AppUpdateAuthenticityState.InvalidSignature or
                AppUpdateAuthenticityState.UntrustedPublicKey;
        // CurrentVersion is left out of this check, so Checking and CheckFailed may carry a
        // current version while Unknown requires it to be blank.
        var isEmptyCheckShape =
            !hasCandidateId &&
            string.IsNullOrWhiteSpace(LatestVersion) &&
            string.IsNullOrWhiteSpace(InstallerUrl) &&
            string.IsNullOrWhiteSpace(Sha256) &&
            string.IsNullOrWhiteSpace(Signature) &&
            !Mandatory &&
            string.IsNullOrWhiteSpace(ReleaseNotes) &&
            !hasPreparedArtifact &&
            AuthenticityState == AppUpdateAuthenticityState.NotChecked;

        // Switches on the stored State, not GetEffectiveState, so a record deserialized without a
        // state is judged against the enum's default value. Candidate states all need an id and
        // full metadata. Only ReadyToInstall may hold a downloaded file path, and it needs an
        // accepted authenticity. VerificationFailed needs a failed one, and the pre-download
        // candidate states need NotChecked. UpdateAvailable and RequiredUpdateAvailable differ
        // only in Mandatory; Downloading and DownloadFailed accept either value. Unlisted enum
        // values are invalid.
        return State switch
        {
            AppUpdateState.Unknown =>
                string.IsNullOrWhiteSpace(CurrentVersion) &&
                isEmptyCheckShape &&
                !IsUpdateAvailable &&
                !IsDownloaded,

            AppUpdateState.Checking or AppUpdateState.CheckFailed =>
                isEmptyCheckShape &&
                !IsUpdateAvailable &&
                !IsDownloaded,

            AppUpdateState.UpToDate =>
                !hasCandidateId &&
                !string.IsNullOrWhiteSpace(CurrentVersion) &&
                !string.IsNullOrWhiteSpace(LatestVersion) &&
                string.IsNullOrWhiteSpace(InstallerUrl) &&
                string.IsNullOrWhiteSpace(Sha256) &&
                string.IsNullOrWhiteSpace(Signature) &&
                !Mandatory &&
                string.IsNullOrWhiteSpace(ReleaseNotes) &&
                !IsUpdateAvailable &&
                !IsDownloaded &&
                !hasPreparedArtifact &&
                AuthenticityState == AppUpdateAuthenticityState.NotChecked,

            AppUpdateState.UpdateAvailable =>
                hasCandidateId &&
                hasCandidateMetadata &&
                !Mandatory &&
                IsUpdateAvailable &&
                !IsDownloaded &&
                !hasPreparedArtifact &&
                AuthenticityState == AppUpdateAuthenticityState.NotChecked,

            AppUpdateState.RequiredUpdateAvailable =>
                hasCandidateId &&
                hasCandidateMetadata &&
                Mandatory &&
                IsUpdateAvailable &&
                !IsDownloaded &&
                !hasPreparedArtifact &&
                AuthenticityState == AppUpdateAuthenticityState.NotChecked,

            AppUpdateState.Downloading or AppUpdateState.DownloadFailed =>
                hasCandidateId &&
                hasCandidateMetadata &&
                IsUpdateAvailable &&
                !IsDownloaded &&
                !hasPreparedArtifact &&
                AuthenticityState == AppUpdateAuthenticityState.NotChecked,

            AppUpdateState.ReadyToInstall =>
                hasCandidateId &&
                hasCandidateMetadata &&
                IsUpdateAvailable &&
                IsDownloaded &&
                hasPreparedArtifact &&
                isAcceptedAuthenticity,

            AppUpdateState.VerificationFailed =>
                hasCandidateId &&
                hasCandidateMetadata &&
                IsUpdateAvailable &&
                !IsDownloaded &&
                !hasPreparedArtifact &&
                isFailedAuthenticity,

            _ => false
        };
    }

    /// <summary>
    /// Same test as the accepted-authenticity check inside HasValidStateShape, but it ignores
    /// State, so it can be true for a record in any state.
    /// </summary>
    public bool HasAcceptedAuthenticity()
    {
        return AuthenticityState is
            AppUpdateAuthenticityState.Verified or
            AppUpdateAuthenticityState.NotRequired;
    }

    public static AppUpdateInfo Unknown() => new() { State = AppUpdateState.Unknown };

    /// <summary>
    /// The current version is trimmed and null becomes empty. Unlike ForCandidate, these
    /// non-candidate factories do not call HasValidStateShape; for instance, UpToDate with a blank
    /// latestVersion yields a record that fails that check.
    /// </summary>
    public static AppUpdateInfo Checking(string? currentVersion = null) => new()
    {
        State = AppUpdateState.Checking,
        CurrentVersion = currentVersion?.Trim() ?? string.Empty
    };

    public static AppUpdateInfo CheckFailed(string? currentVersion = null) => new()
    {
        State = AppUpdateState.CheckFailed,
        CurrentVersion = currentVersion?.Trim() ?? string.Empty
    };

    public static AppUpdateInfo UpToDate(string currentVersion, string latestVersion) => new()
    {
        State = AppUpdateState.UpToDate,
        CurrentVersion = currentVersion,
        LatestVersion = latestVersion
    };

    /// <summary>
    /// Creates a candidate in an explicit transfer state.  Candidate-only states
    /// require this factory so callers cannot forget the stable candidate id.
    /// </summary>
    public static AppUpdateInfo ForCandidate(
        AppUpdateState state,
        string candidateId,
        string currentVersion,
        string latestVersion,
        string installerUrl,
        string? sha256,
        string? signature,
        bool mandatory,
        string? releaseNotes,
        string? downloadedFilePath = null,
        AppUpdateAuthenticityState authenticityState = AppUpdateAuthenticityState.NotChecked)
    {
        // Only the six candidate states are accepted. Any other state throws
        // ArgumentOutOfRangeException before a record is built.
        var isCandidateState = state is
            AppUpdateState.UpdateAvailable or
            AppUpdateState.RequiredUpdateAvailable or
            AppUpdateState.Downloading or
            AppUpdateState.DownloadFailed or
            AppUpdateState.ReadyToInstall or
            AppUpdateState.VerificationFailed;

        if (!isCandidateState)
            throw new ArgumentOutOfRangeException(nameof(state), state, "The state does not represent an update candidate.");

        // IsUpdateAvailable is always true here, and IsDownloaded is derived from the state, so
        // callers cannot pass conflicting flags. For example, ReadyToInstall still needs a
        // downloadedFilePath and a Verified or NotRequired authenticity. UpdateAvailable with
        // mandatory true fails the next check, because the mandatory case must use
        // RequiredUpdateAvailable.
        var information = new AppUpdateInfo
        {
            State = state,
            CandidateId = candidateId,
            CurrentVersion = currentVersion,
            LatestVersion = latestVersion,
            IsUpdateAvailable = true,
            IsDownloaded = state == AppUpdateState.ReadyToInstall,
            InstallerUrl = installerUrl,
            DownloadedFilePath = downloadedFilePath,
            Sha256 = sha256,
            Signature = signature,
            AuthenticityState = authenticityState,
            Mandatory = mandatory,
            ReleaseNotes = releaseNotes
        };

        // Any mismatch between the arguments and the state's required shape is reported as an
        // ArgumentException naming the state parameter.
        if (!information.HasValidStateShape())
            throw new ArgumentException("The app update candidate does not match the requested state.", nameof(state));

        return information;
    }
}
