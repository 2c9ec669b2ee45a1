namespace NorbeVio.Shared.Ipc;

/// <summary>
/// The commands the Service's dispatcher handles. Sent by name on the pipe.
/// </summary>
public enum VpnCommandType
{
    Status,
    Connect,
    Disconnect,
    CheckForAppUpdate,
    ListServers,
    SelectServer,
    GetSelectedServer,
    UpdateServers,
    RegisterDevice,
    Login,
    Logout,
    ApplicationQuit,
    GetAccount,
    ProvisionVpnProfile,
    GetVpnProfile,
    RevokeDevice,
    DownloadAppUpdate,
    InstallAppUpdate,
    ConfirmAppUpdateInstallStarted,
    ReleaseAppUpdateInstall,
    ReleaseAppUpdateInstallLaunchFailure,
    ReportAppUpdateInstallerExited,
    PrepareAppUpdateInstallLaunch
}
