/*
 * A versioned list of server endpoints, stamped with the UTC time it was created.
 */
namespace NorbeVio.Shared.Models;

public sealed record ServerCatalog
{
    public string Version { get; init; } = "mvp";
    public DateTimeOffset RetrievedAtUtc { get; init; } = DateTimeOffset.UtcNow;
    public IReadOnlyList<ServerEndpoint> Servers { get; init; } = Array.Empty<ServerEndpoint>();
}
