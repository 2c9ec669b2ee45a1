/*
 * Two small stores built on JsonStateFile. SelectedServerStore keeps the chosen server id, wrapped
 * in a record, in selected-server.json. ServerUpdater keeps the last server catalogue in
 * server-catalog.json.
 */
using NorbeVio.Service.Configuration;
using NorbeVio.Shared.Models;
using Microsoft.Extensions.Options;

namespace NorbeVio.Service.Servers;

/// <summary>The server the user picked, kept across Service restarts.</summary>
public sealed class SelectedServerStore(IOptions<NorbeVioOptions> options) : ISelectedServerStore
{
    private readonly JsonStateFile<SelectedServerRecord> _file = new(options, "selected-server.json");

    /// <summary>
    /// Returns null both when no file exists and when the saved id is null.
    /// </summary>
    public async Task<string?> LoadAsync(CancellationToken cancellationToken = default) =>
        (await _file.LoadAsync(cancellationToken).ConfigureAwait(false))?.ServerId;

    public Task SaveAsync(string? serverId, CancellationToken cancellationToken = default) =>
        _file.SaveAsync(new SelectedServerRecord(serverId), cancellationToken);

    /// <summary>
    /// Wrapping the id in a record gives JsonStateFile the class type it requires and lets a null
    /// id be saved.
    /// </summary>
    private sealed record SelectedServerRecord(string? ServerId);
}

/// <summary>The last server catalogue downloaded from the control plane, kept across Service restarts.</summary>
public sealed class ServerUpdater(IOptions<NorbeVioOptions> options) : IServerUpdater
{
    /// <summary>
    /// Loads return null until a catalogue has been saved once.
    /// </summary>
    private readonly JsonStateFile<ServerCatalog> _file = new(options, "server-catalog.json");

    public Task<ServerCatalog?> LoadCachedAsync(CancellationToken cancellationToken = default) =>
        _file.LoadAsync(cancellationToken);

    public Task SaveCachedAsync(ServerCatalog catalog, CancellationToken cancellationToken = default) =>
        _file.SaveAsync(catalog, cancellationToken);
}
