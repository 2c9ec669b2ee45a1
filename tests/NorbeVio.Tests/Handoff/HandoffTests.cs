/*
 * Tests for the update handoff program: how it parses its arguments, whether an installer counts
 * as staged, how the installer process is started, the calls it makes to the service over the
 * pipe, and how it exits when run off Windows. Parsing and start-info tests call static methods
 * directly. The service test drives a ServiceHarness shared through the test collection. The run
 * test launches the built handoff executable and reads only the lines it appends to the lifecycle
 * log.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using NorbeVio.Shared.Ipc;
using NorbeVio.Shared.Update;
using NorbeVio.Tests.Support;
using NorbeVio.Tests.Updates;
using NorbeVio.UpdateHandoff;
using HandoffProgram = NorbeVio.UpdateHandoff.Program;

namespace NorbeVio.Tests.Handoff;

public sealed class HandoffArgumentTests
{
    /// <summary>
    /// Thirty-two hex characters in mixed case. The refused rows below use 16 characters and a
    /// trailing 'g', so both the length and the hex alphabet are enforced.
    /// </summary>
    private const string Id = "0123456789abcdef0123456789ABCDEF";

    [Fact]
    public void The_launchers_arguments_are_read_in_either_order()
    {
        // The same tuple comes back in both orders, so the parser matches flag names rather than
        // positions.
        Assert.Equal((Id, "/data/setup.exe"), HandoffProgram.ParseArguments(["--authorization-id", Id, "--setup-path", "/data/setup.exe"]));
        Assert.Equal((Id, "/data/setup.exe"), HandoffProgram.ParseArguments(["--setup-path", "/data/setup.exe", "--authorization-id", Id]));
    }

    /// <summary>
    /// Each row breaks one rule: no arguments, a missing setup path, an extra token, a repeated
    /// flag, an unknown flag name, a short id, a non-hex id, and a relative setup path.
    /// </summary>
    [Theory]
    [InlineData()]
    [InlineData("--authorization-id", Id)]
    [InlineData("--authorization-id", Id, "--setup-path", "/data/setup.exe", "--extra")]
    [InlineData("--authorization-id", Id, "--authorization-id", Id)]
    [InlineData("--authorization-id", Id, "--setup", "/data/setup.exe")]
    [InlineData("--authorization-id", "0123456789abcdef", "--setup-path", "/data/setup.exe")]
    [InlineData("--authorization-id", "0123456789abcdef0123456789abcdeg", "--setup-path", "/data/setup.exe")]
    [InlineData("--authorization-id", Id, "--setup-path", "setup.exe")]
    public void Anything_else_is_refused_with_a_message(params string[] args)
    {
        var error = Assert.Throws<ArgumentException>(() => HandoffProgram.ParseArguments(args));
        // Only a non-blank message is required, not its wording.
        Assert.False(string.IsNullOrWhiteSpace(error.Message));
    }

    [Fact]
    public void An_installer_outside_the_services_staged_root_is_refused()
    {
        var directory = Directory.CreateTempSubdirectory("norbevio-handoff-").FullName;
        try
        {
            byte[] content = [1, 2, 3];
            // The name embeds the uppercase hex SHA-256 of the content, so the name and the hash
            // agree. The refusal must therefore come from the temp directory lying outside the
            // staged root.
            var path = Path.Combine(directory, "NorbeVio-Update-" + Convert.ToHexString(SHA256.HashData(content)) + ".exe");
            File.WriteAllBytes(path, content);

            // The artifact delegate ignores its input and returns a fixed artifact, so the check
            // still fails even when an artifact lookup succeeds.
            Assert.False(new AppUpdateStagingPolicy(_ => new AppUpdateVerifiedArtifact("NorbeVio", "setup.exe")).IsStagedInstaller(path));
        }
        finally
        {
            Directory.Delete(directory, recursive: true);
        }
    }
}

public sealed class HandoffInstallerStartTests
{
    /// <summary>
    /// The refused rows below show that log paths under /tmp or relative log paths fail the policy.
    /// </summary>
    private static readonly string LogPath = Path.Combine(AppUpdateLifecycleLogger.GetLogDirectory(), "setup-update-1.log");

    [Fact]
    public void The_installer_starts_with_the_inno_switches_and_its_log_under_the_logs_directory()
    {
        // The working directory becomes the installer's own folder. UseShellExecute is off so that
        // ArgumentList is used, and Assert.Equal checks the switches in order, with /LOG= last.
        var start = AppUpdateInstallerProcessPolicy.CreateStartInfo("/data/Updates/setup.exe", LogPath);

        Assert.Equal("/data/Updates/setup.exe", start.FileName);
        Assert.Equal("/data/Updates", start.WorkingDirectory);
        Assert.False(start.UseShellExecute);
        Assert.Equal(
            ["/CYRAFENUPDATE", "/NOCLOSEAPPLICATIONS", "/NOFORCECLOSEAPPLICATIONS", "/NORESTARTAPPLICATIONS", "/LOGCLOSEAPPLICATIONS", "/LOG=" + LogPath],
            start.ArgumentList);
    }

    /// <summary>
    /// A null logPath uses the valid LogPath, so only the installer path is wrong in those rows: it
    /// is relative, contains "..", or is not an .exe.
    /// </summary>
    [Theory]
    [InlineData("setup.exe", null)]
    [InlineData("/data/Updates/../Updates/setup.exe", null)]
    [InlineData("/data/Updates/setup.msi", null)]
    [InlineData("/data/Updates/setup.exe", "/tmp/setup-update-1.log")]
    [InlineData("/data/Updates/setup.exe", "setup-update-1.log")]
    public void An_installer_or_log_path_outside_the_policy_is_refused(string installerPath, string? logPath)
    {
        Assert.Throws<InvalidOperationException>(() => AppUpdateInstallerProcessPolicy.CreateStartInfo(installerPath, logPath ?? LogPath));
    }
}

[Collection(ServiceCollection.Name)]
public sealed class HandoffServiceTests
{
    [Fact]
    public async Task The_handoffs_calls_reach_the_service_over_its_pipe()
    {
        await using var harness = await ServiceHarness.StartAsync();
        var client = (NamedPipeVpnClient)harness.Client;
        var authorized = await AppUpdateSteps.AuthorizeAsync(harness);

        // Launch preparation is refused as coming from an untrusted client, while the exit report
        // with code 0 still succeeds.
        var launch = await HandoffProgram.TryNotifyServiceAsync(client, VpnCommandType.PrepareAppUpdateInstallLaunch, authorized.AuthorizationId);
        var exited = await HandoffProgram.TryNotifyServiceAsync(client, VpnCommandType.ReportAppUpdateInstallerExited, authorized.AuthorizationId, 0);
        var healthy = await AppUpdateServiceHealthProbe.ProbeAsync(client, CancellationToken.None);
        await harness.StopServiceAsync();

        Assert.Equal("app_update_handoff_client_untrusted", launch!.ErrorCode);
        Assert.True(exited!.Success, exited.Message);
        Assert.True(healthy);
        // Once the service is stopped, the probe returns false and TryNotifyServiceAsync returns
        // null instead of throwing.
        Assert.False(await AppUpdateServiceHealthProbe.ProbeAsync(client, CancellationToken.None));
        Assert.Null(await HandoffProgram.TryNotifyServiceAsync(client, VpnCommandType.ReportAppUpdateInstallerExited, authorized.AuthorizationId, 0));
    }
}

public sealed class HandoffRunTests
{
    [Fact]
    public async Task Off_windows_it_exits_11_after_writing_the_started_and_failed_lifecycle_lines()
    {
        var log = Path.Combine(AppUpdateLifecycleLogger.GetLogDirectory(), "update-lifecycle.log");
        // A missing log counts as length 0. Only text appended after this offset is read back.
        var before = File.Exists(log) ? new FileInfo(log).Length : 0;
        // The arguments are valid, so exit code 11 comes from the platform check, not from
        // parsing.
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "NorbeVio.UpdateHandoff"))
        {
            ArgumentList = { "--authorization-id", new string('a', 32), "--setup-path", "/tmp/setup.exe" },
            RedirectStandardError = true
        };

        using var handoff = Process.Start(start)!;
        var error = await handoff.StandardError.ReadToEndAsync();
        await handoff.WaitForExitAsync();

        Assert.Equal(11, handoff.ExitCode);
        Assert.Contains("available only on Windows", error);
        // FileShare.ReadWrite lets the log be opened while another handle may still be writing to
        // it.
        await using var stream = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        stream.Seek(before, SeekOrigin.Begin);
        var lines = (await new StreamReader(stream).ReadToEndAsync()).Split('\n', StringSplitOptions.RemoveEmptyEntries);
        // After empty entries are removed, the last two lines must be the started transition
        // followed by the failure carrying the exit code.
        Assert.EndsWith("transition=updater-started", lines[^2]);
        Assert.EndsWith("transition=failed installer_exit_code=11", lines[^1]);
    }
}
