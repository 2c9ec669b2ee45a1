/*
 * Filtering-platform contract. AddAsync and ReplaceAsync take filter definitions and return
 * managed records, and RemoveAsync takes filter key GUIDs. RemoveAllOwnedAsync takes no arguments,
 * and every call is async.
 */
using System.Runtime.InteropServices;

namespace NorbeVio.Service.Vpn;

public interface IWindowsFilteringPlatform
{
    Task<IReadOnlyList<ManagedWfpFilterRecord>> AddAsync(
        IReadOnlyList<WfpFilterDefinition> definitions,
        CancellationToken cancellationToken = default);
    Task RemoveAsync(IReadOnlyList<Guid> filterKeys, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ManagedWfpFilterRecord>> ReplaceAsync(
        IReadOnlyList<WfpFilterDefinition> definitions,
        CancellationToken cancellationToken = default);

    Task RemoveAllOwnedAsync(CancellationToken cancellationToken = default);
}
