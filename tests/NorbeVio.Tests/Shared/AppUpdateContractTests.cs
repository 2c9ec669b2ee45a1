/*
 * These tests check the update records shared over IPC. Factories must refuse shapes that break a
 * state's rules, and HasValidStateShape and HasValidShape must catch records altered with "with".
 * JSON without a state must take its state from the legacy flags, and enum converters must absorb
 * unknown or numeric values. Installation records must follow their lifecycle.
 */
using System.Text.Json;
using NorbeVio.Shared.Ipc;
using NorbeVio.Shared.Models;

namespace NorbeVio.Tests.Shared;

public sealed class AppUpdateContractTests
{
    /// <summary>
    /// This well-formed digest is shared by every candidate. The "xyz" value further down is its
    /// malformed contrast.
    /// </summary>
    private const string Sha = "ab12ab12ab12ab12ab12ab12ab12ab12ab12ab12ab12ab12ab12ab12ab12ab12";

    /// <summary>
    /// The id, versions, https installer URL and digest are fixed. The test varies only the state,
    /// the mandatory flag, the downloaded path and the authenticity.
    /// </summary>
    private static AppUpdateInfo Candidate(
        AppUpdateState state,
        bool mandatory = false,
        string? path = null,
        AppUpdateAuthenticityState authenticity = AppUpdateAuthenticityState.NotChecked)
        => AppUpdateInfo.ForCandidate(state, "c1", "1.0.0", "1.1.0", "https://updates.example/NorbeVio.exe", Sha, null, mandatory, null, path, authenticity);

    [Fact]
    public void Factories_produce_the_shape_of_their_state()
    {
        Assert.True(AppUpdateInfo.Unknown().HasValidStateShape());
        Assert.True(AppUpdateInfo.Checking("1.0.0").HasValidStateShape());
        Assert.True(AppUpdateInfo.CheckFailed().HasValidStateShape());
        Assert.True(AppUpdateInfo.UpToDate("1.0.0", "1.0.0").HasValidStateShape());
        Assert.True(Candidate(AppUpdateState.UpdateAvailable).HasValidStateShape());
        Assert.True(Candidate(AppUpdateState.RequiredUpdateAvailable, mandatory: true).HasValidStateShape());
        Assert.True(Candidate(AppUpdateState.Downloading).HasValidStateShape());
        Assert.True(Candidate(AppUpdateState.DownloadFailed).HasValidStateShape());
        // ReadyToInstall needs both a downloaded path and Verified authenticity.
        var ready = Candidate(AppUpdateState.ReadyToInstall, path: "/data/Updates/x.exe", authenticity: AppUpdateAuthenticityState.Verified);
        Assert.True(ready.IsDownloaded && ready.HasAcceptedAuthenticity());
        Assert.True(Candidate(AppUpdateState.VerificationFailed, authenticity: AppUpdateAuthenticityState.UntrustedPublicKey).HasValidStateShape());
    }

    /// <summary>
    /// Each case breaks one rule. UpToDate is not a candidate state, which throws
    /// ArgumentOutOfRangeException. Mandatory must match RequiredUpdateAvailable. Verified only
    /// fits a downloaded file. ReadyToInstall refuses an invalid signature or a missing path.
    /// VerificationFailed needs a checked authenticity. A plain http URL is refused. The digest
    /// must be well formed.
    /// </summary>
    [Fact]
    public void Candidates_that_break_their_state_rules_are_refused()
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => Candidate(AppUpdateState.UpToDate));
        Assert.Throws<ArgumentException>(() => Candidate(AppUpdateState.UpdateAvailable, mandatory: true));
        Assert.Throws<ArgumentException>(() => Candidate(AppUpdateState.RequiredUpdateAvailable, mandatory: false));
        Assert.Throws<ArgumentException>(() => Candidate(AppUpdateState.UpdateAvailable, authenticity: AppUpdateAuthenticityState.Verified));
        Assert.Throws<ArgumentException>(() => Candidate(AppUpdateState.ReadyToInstall, path: "/x.exe", authenticity: AppUpdateAuthenticityState.InvalidSignature));
        Assert.Throws<ArgumentException>(() => Candidate(AppUpdateState.ReadyToInstall, authenticity: AppUpdateAuthenticityState.Verified));
        Assert.Throws<ArgumentException>(() => Candidate(AppUpdateState.VerificationFailed, authenticity: AppUpdateAuthenticityState.NotChecked));
        Assert.Throws<ArgumentException>(() => AppUpdateInfo.ForCandidate(AppUpdateState.UpdateAvailable, "c1", "1.0.0", "1.1.0", "http://plain.example/a.exe", Sha, null, false, null));
        Assert.Throws<ArgumentException>(() => AppUpdateInfo.ForCandidate(AppUpdateState.UpdateAvailable, "c1", "1.0.0", "1.1.0", "https://a.example/a.exe", "xyz", null, false, null));
        // "with" bypasses the factories, so HasValidStateShape must catch fields that the state
        // should not carry.
        Assert.False((AppUpdateInfo.UpToDate("1.0.0", "1.0.0") with { InstallerUrl = "https://a.example/a.exe" }).HasValidStateShape());
        Assert.False((AppUpdateInfo.Unknown() with { CurrentVersion = "1.0.0" }).HasValidStateShape());
    }

    /// <summary>
    /// For example, a record with current_version and is_update_available but no state gives
    /// UpdateAvailable. Adding mandatory gives RequiredUpdateAvailable. The last row shows that an
    /// explicit state wins over is_downloaded.
    /// </summary>
    [Theory]
    [InlineData("""{"current_version":"1.0.0","is_update_available":true,"is_downloaded":true}""", AppUpdateState.ReadyToInstall)]
    [InlineData("""{"current_version":"1.0.0","is_update_available":true,"mandatory":true}""", AppUpdateState.RequiredUpdateAvailable)]
    [InlineData("""{"current_version":"1.0.0","is_update_available":true}""", AppUpdateState.UpdateAvailable)]
    [InlineData("""{"current_version":"1.0.0"}""", AppUpdateState.UpToDate)]
    [InlineData("""{}""", AppUpdateState.Unknown)]
    [InlineData("""{"state":"Checking","is_downloaded":true}""", AppUpdateState.Checking)]
    public void A_record_without_a_state_takes_its_state_from_the_legacy_flags(string json, AppUpdateState expected)
    {
        var update = JsonSerializer.Deserialize<AppUpdateInfo>(json, VpnJsonSerializer.Options)!;

        Assert.Equal(expected, update.GetEffectiveState());
    }

    /// <summary>
    /// Unknown names and out-of-range numbers fall back to Unknown and NotChecked. Names match
    /// regardless of case. In-range numbers map to their enum members.
    /// </summary>
    [Theory]
    [InlineData("""{"state":"Retired","authenticity_state":"Legacy"}""", AppUpdateState.Unknown, AppUpdateAuthenticityState.NotChecked)]
    [InlineData("""{"state":"readytoinstall","authenticity_state":"verified"}""", AppUpdateState.ReadyToInstall, AppUpdateAuthenticityState.Verified)]
    [InlineData("""{"state":3,"authenticity_state":2}""", AppUpdateState.UpToDate, AppUpdateAuthenticityState.NotRequired)]
    [InlineData("""{"state":99,"authenticity_state":99}""", AppUpdateState.Unknown, AppUpdateAuthenticityState.NotChecked)]
    public void The_enum_converters_tolerate_unknown_and_numeric_values(string json, AppUpdateState state, AppUpdateAuthenticityState authenticity)
    {
        var update = JsonSerializer.Deserialize<AppUpdateInfo>(json, VpnJsonSerializer.Options)!;

        Assert.Equal(state, update.State);
        Assert.Equal(authenticity, update.AuthenticityState);
        // Serializing writes the state by name, so a numeric input comes back out as text.
        Assert.Contains("\"state\":\"" + state + "\"", JsonSerializer.Serialize(update, VpnJsonSerializer.Options));
    }

    [Fact]
    public void The_support_state_converter_falls_back_to_unknown()
    {
        var status = JsonSerializer.Deserialize<VpnStatusSnapshot>("""{"appVersionSupport":"Deprecated"}""", VpnJsonSerializer.Options)!;

        Assert.Equal(AppVersionSupportState.Unknown, status.AppVersionSupport);
    }

    /// <summary>
    /// Authorized carries an expiry. Launching adds an absolute installer path. Starting and
    /// Succeeded must drop the expiry. The shape is refused for a relative path, a path while still
    /// Authorized, the all-'z' authorization id, a blank expected version or the Unknown state.
    /// </summary>
    [Fact]
    public void Installation_shapes_follow_the_handoff_lifecycle()
    {
        var authorized = new AppUpdateInstallationInfo
        {
            State = AppUpdateInstallationState.Authorized,
            AuthorizationId = new string('a', 32),
            CandidateId = "c1",
            ExpectedVersion = "1.1.0",
            ExpiresAtUtc = DateTimeOffset.UtcNow
        };
        var launching = authorized with { State = AppUpdateInstallationState.Launching, InstallerFilePath = Path.GetFullPath("NorbeVio-Update.exe") };

        Assert.True(authorized.HasValidShape());
        Assert.True(launching.HasValidShape());
        Assert.True((authorized with { State = AppUpdateInstallationState.Starting, ExpiresAtUtc = null }).HasValidShape());
        Assert.True((authorized with { State = AppUpdateInstallationState.Succeeded, ExpiresAtUtc = null }).HasValidShape());
        Assert.False((authorized with { State = AppUpdateInstallationState.Starting }).HasValidShape());
        Assert.False((launching with { InstallerFilePath = "relative/setup.exe" }).HasValidShape());
        Assert.False((authorized with { InstallerFilePath = launching.InstallerFilePath }).HasValidShape());
        Assert.False((authorized with { AuthorizationId = new string('z', 32) }).HasValidShape());
        Assert.False((authorized with { ExpectedVersion = " " }).HasValidShape());
        Assert.False((authorized with { State = AppUpdateInstallationState.Unknown }).HasValidShape());
    }
}
