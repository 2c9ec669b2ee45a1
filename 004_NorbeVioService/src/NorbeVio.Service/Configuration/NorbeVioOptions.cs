/*
 * Settings bound from configuration. Strings start empty and numbers at zero until bound, and
 * Program rewrites a blank DataDirectory to the default data root after binding.
 */
namespace NorbeVio.Service.Configuration;

/// <summary>
/// The Service's settings, bound from the <c>NorbeVio</c> configuration section.
/// </summary>
public sealed class NorbeVioOptions
{
    public const string SectionName = "NorbeVio";

    public string DataDirectory { get; set; } = string.Empty;
    public string DeviceIdentityFileName { get; set; } = string.Empty;
    public string ClientIdentityFileName { get; set; } = string.Empty;
    public string? NetworkPolicyFileName { get; set; }
    public string AppSupportPolicyFileName { get; set; } = string.Empty;
    public int AppSupportPolicyMaximumAgeHours { get; set; }
    public string AppUpdateManifestUrl { get; set; } = string.Empty;
    public string AppUpdateTrustedDownloadBaseUrl { get; set; } = string.Empty;
    public long AppUpdateMaximumInstallerBytes { get; set; }
    public int AppUpdateMaximumRedirects { get; set; }
    public int AppUpdateDownloadTimeoutSeconds { get; set; }
    public AppUpdateAuthenticityPolicy AppUpdateAuthenticityPolicy { get; set; }
    /// <summary>
    /// Checked and normalized by ControlPlaneOrigin, which throws if it is not a DNS host name.
    /// </summary>
    public string ControlPlaneHost { get; set; } = string.Empty;
    public int ControlPlaneConnectTimeoutSeconds { get; set; }
    public int ControlPlaneRequestTimeoutSeconds { get; set; }
    /// <summary>
    /// The resolver gives snapshots a lifetime of max(1, refresh) plus max(0, overlap) minutes, so
    /// 5 and 2 give 7 minutes, and 0 and -3 give 1 minute.
    /// </summary>
    public int ControlPlaneAddressRefreshMinutes { get; set; }
    public int ControlPlaneAddressOverlapMinutes { get; set; }
    public string WireGuardToolsDirectory { get; set; } = string.Empty;
}
