using NorbeVio.Shared.Storage;

namespace NorbeVio.Service.Configuration;

/// <summary>
/// Binds a Service runtime directory for the duration of an operation. On Windows the binding is
/// <see cref="WindowsFixedStorage.BindRuntimeDirectory"/>, which holds the protected directory
/// against replacement; elsewhere there is no fixed storage admission and only the directory itself.
/// </summary>
public static class FixedProductionStorage
{
    public static IDisposable BindRuntimeDirectory(string? directory, bool createIfMissing = false)
    {
        if (string.IsNullOrWhiteSpace(directory))
        {
            throw new IOException("A Service runtime directory is required.");
        }

        if (createIfMissing)
        {
            Directory.CreateDirectory(directory);
        }

        return OperatingSystem.IsWindows()
            ? WindowsFixedStorage.BindRuntimeDirectory(directory)
            : new UnboundDirectory();
    }

    private sealed class UnboundDirectory : IDisposable
    {
        public void Dispose()
        {
        }
    }
}
