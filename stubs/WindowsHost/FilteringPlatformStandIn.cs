// Stand-in for the Windows Filtering Platform engine (fwpuclnt: FwpmEngineOpen0, FwpmFilterAdd0,
// FwpmFilterDeleteByKey0, ...). It holds the Service's filters in memory and enforces nothing.
using NorbeVio.Service.Vpn;

namespace NorbeVio.Stubs.WindowsHost;

public sealed class FilteringPlatformStandIn : IWindowsFilteringPlatform
{
    private readonly object _lock = new();
    private readonly Dictionary<Guid, (WfpFilterDefinition Definition, ManagedWfpFilterRecord Record)> _filters = [];
    private ulong _nextFilterId = 1;

    public IReadOnlyList<WfpFilterDefinition> Filters
    {
        get
        {
            lock (_lock)
            {
                return _filters.Values.Select(filter => filter.Definition).ToArray();
            }
        }
    }

    public Task<IReadOnlyList<ManagedWfpFilterRecord>> AddAsync(IReadOnlyList<WfpFilterDefinition> definitions, CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            return Task.FromResult(Add(definitions));
        }
    }

    public Task RemoveAsync(IReadOnlyList<Guid> filterKeys, CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            foreach (var key in filterKeys)
            {
                // A key that is not installed is skipped silently here, whereas
                // FwpmFilterDeleteByKey0 reports FWP_E_FILTER_NOT_FOUND.
                _filters.Remove(key);
            }
        }

        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<ManagedWfpFilterRecord>> ReplaceAsync(IReadOnlyList<WfpFilterDefinition> definitions, CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            _filters.Clear();
            return Task.FromResult(Add(definitions));
        }
    }

    public Task RemoveAllOwnedAsync(CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            _filters.Clear();
        }

        return Task.CompletedTask;
    }

    private IReadOnlyList<ManagedWfpFilterRecord> Add(IReadOnlyList<WfpFilterDefinition> definitions)
    {
        if (definitions.Select(definition => definition.Key).Distinct().Count() != definitions.Count
            || definitions.Any(definition => _filters.ContainsKey(definition.Key)))
        {
            throw new IOException("A filter with the same key is already installed.");
        }

        return definitions.Select(definition =>
        {
            // Filter IDs here count up from 1 for each instance, while the real engine assigns its
            // own runtime IDs.
            var record = new ManagedWfpFilterRecord { Key = definition.Key, Purpose = definition.Purpose, FilterId = _nextFilterId++ };
            _filters[definition.Key] = (definition, record);
            return record;
        }).ToArray();
    }
}
