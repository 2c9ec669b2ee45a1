/*
 * Summarizes a server catalog by its version, server count and retrieval time.
 */
namespace NorbeVio.Shared.Models;

public sealed record ServerCatalogInfo
{
    public string Version { get; init; } = "unavailable";
    public int ServerCount { get; init; }
    public DateTimeOffset? RetrievedAtUtc { get; init; }

    /// <summary>
    /// Returns version "unavailable", zero servers and a null retrieval time.
    /// </summary>
    public static ServerCatalogInfo Empty()
    {
        return new ServerCatalogInfo();
    }

    /// <summary>
    /// Copies the catalog's version and timestamp and counts its servers, so three endpoints give a
    /// ServerCount of 3.
    /// </summary>
    public static ServerCatalogInfo FromCatalog(ServerCatalog catalog)
    {
        return new ServerCatalogInfo
        {
            Version = catalog.Version,
            ServerCount = catalog.Servers.Count,
            RetrievedAtUtc = catalog.RetrievedAtUtc
        };
    }
}
