/*
 * These tests check which paths AppUpdateStagingPolicy treats as a staged installer. A file is
 * accepted only when the verifier delegate returns an artifact and the file sits directly in the
 * Updates root. Its name must carry the lowercase SHA-256 of its own content, and it must exist.
 * Each test instance uses its own temp directory, removed in Dispose.
 */
using System.Security.Cryptography;
using NorbeVio.Shared.Update;

namespace NorbeVio.Tests.Shared;

public sealed class AppUpdateStagingPolicyTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("norbevio-staging-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// By default the name embeds the content's own hash, so only the argument a case changes can
    /// make it fail.
    /// </summary>
    private string Stage(byte[] content, string? directory = null, string? name = null)
    {
        directory ??= Path.Combine(_root, "Updates");
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, name ?? "NorbeVio-Update-" + Convert.ToHexString(SHA256.HashData(content)).ToLowerInvariant() + ".exe");
        File.WriteAllBytes(path, content);
        return path;
    }

    [Fact]
    public void Only_a_verified_installer_directly_inside_the_staged_root_is_accepted()
    {
        var artifact = new AppUpdateVerifiedArtifact("NorbeVio", "NorbeVio.Momentum-Setup-winx64.exe");
        var policy = new AppUpdateStagingPolicy(_ => artifact, Path.Combine(_root, "Updates"));
        var staged = Stage([1, 2, 3]);

        Assert.True(policy.IsStagedInstaller(staged));
        // A delegate that returns null means no verified artifact, so the same file is refused.
        Assert.False(new AppUpdateStagingPolicy(_ => null, Path.Combine(_root, "Updates")).IsStagedInstaller(staged));
        Assert.False(policy.IsStagedInstaller(Stage([4], Path.Combine(_root, "Other"))));
        Assert.False(policy.IsStagedInstaller(Stage([5], Path.Combine(_root, "Updates", "nested"))));
        Assert.False(policy.IsStagedInstaller(Stage([6], name: "setup.exe")));
        // The digest in the name does not match the SHA-256 of the content.
        Assert.False(policy.IsStagedInstaller(Stage([7], name: "NorbeVio-Update-" + new string('0', 64) + ".exe")));
        // A relative path is refused even though it would lead back to the staged file.
        Assert.False(policy.IsStagedInstaller(Path.Combine(_root, "Updates", "..", "Updates", Path.GetFileName(staged)).Replace(_root, "relative")));
        // This name is well formed, but no such file exists.
        Assert.False(policy.IsStagedInstaller(Path.Combine(_root, "Updates", "NorbeVio-Update-" + new string('a', 64) + ".exe")));
        Assert.False(policy.IsStagedInstaller(""));
    }
}
