/*
 * Loads, saves and deletes one JSON file of type T in the Service data directory, binding that
 * directory (creating it if absent) for the length of each call. Load returns null when the file
 * does not exist and reports bad JSON as InvalidDataException. Save writes a fresh temporary file
 * and moves it over the target, so readers find either the old or the new content.
 */
using System.Text.Json;
using NorbeVio.Shared.Ipc;
using NorbeVio.Shared.Storage;
using Microsoft.Extensions.Options;

namespace NorbeVio.Service.Configuration;

/// <summary>
/// A small JSON state file in the Service data directory, replaced atomically on save.
/// </summary>
internal sealed class JsonStateFile<T>(IOptions<NorbeVioOptions> options, string fileName)
    where T : class
{
    private readonly string _directory = NorbeVioPathDefaults.NormalizeDataDirectory(options.Value.DataDirectory);

    /// <summary>
    /// Qualified in full because this property's own name hides System.IO.Path inside the class.
    /// </summary>
    private string Path => System.IO.Path.Combine(_directory, fileName);

    public async Task<T?> LoadAsync(CancellationToken cancellationToken)
    {
        using var binding = FixedProductionStorage.BindRuntimeDirectory(_directory, createIfMissing: true);
        if (!File.Exists(Path))
        {
            return null;
        }

        try
        {
            await using var stream = new FileStream(Path, FileMode.Open, FileAccess.Read, FileShare.Read);
            return await SecurityJson.DeserializeAsync<T>(stream, VpnJsonSerializer.Options, cancellationToken).ConfigureAwait(false);
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException($"The Service state file {fileName} is malformed.", exception);
        }
    }

    public async Task SaveAsync(T value, CancellationToken cancellationToken)
    {
        using var binding = FixedProductionStorage.BindRuntimeDirectory(_directory, createIfMissing: true);
        // The temporary file sits beside the target so the move stays in one directory. The random
        // suffix and CreateNew keep two concurrent saves from sharing a file.
        var temporary = Path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // The inner using closes the stream before the move, which needs the file closed.
            await using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                await JsonSerializer.SerializeAsync(stream, value, VpnJsonSerializer.Options, cancellationToken).ConfigureAwait(false);
            }

            File.Move(temporary, Path, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file no longer exists, and File.Delete of a
            // missing file does nothing; after a failure this removes the partial file.
            File.Delete(temporary);
        }
    }

    public void Delete()
    {
        using var binding = FixedProductionStorage.BindRuntimeDirectory(_directory, createIfMissing: true);
        File.Delete(Path);
    }
}
