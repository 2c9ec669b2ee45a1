namespace NorbeVio.Service.Security;

/// <summary>
/// The fixed-storage admission record kept in HKLM\SYSTEM\NorbeVioFixedStorageV1 (value <c>Record</c>),
/// in the shape WindowsFixedStorage checks.
/// </summary>
internal sealed record FixedMigrationRecord(int Schema, string Phase, IReadOnlyList<string> DirectoryIds, string RootId);
