/*
 * Positional record bundling servers, empty-list text, selected index and two refresh flags.
 */
using NorbeVio.Shared.Models;

namespace NorbeVio.Tray;

internal sealed record TrayServerListUpdate(
    IReadOnlyList<ServerEndpoint> Servers,
    string EmptyText,
    int SelectedIndex,
    bool RebuildCatalog,
    bool ResetSelection);
