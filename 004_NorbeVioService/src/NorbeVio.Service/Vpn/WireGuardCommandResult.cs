namespace NorbeVio.Service.Vpn;

public sealed record WireGuardCommandResult(int ExitCode, string StandardOutput, string StandardError)
{
    public bool Succeeded => ExitCode == 0;
}

/// <summary>An external WireGuard tool did not finish within its deadline and was stopped.</summary>
public sealed class ExternalProcessTimeoutException(string fileName, TimeSpan timeout)
    : TimeoutException($"'{Path.GetFileName(fileName)}' did not finish within {timeout.TotalSeconds:0} seconds.");

/// <summary>How provisioning picks the server: keep the one an existing identity is bound to, or use the selection.</summary>
internal enum ProvisioningRequestMode
{
    ExistingIdentityReconciliation,
    SelectedServerDefault
}
