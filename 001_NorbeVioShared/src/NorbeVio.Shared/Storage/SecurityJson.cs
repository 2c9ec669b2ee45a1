/*
 * Parses JSON into a JsonDocument first and walks it, rejecting any object, at any depth, whose
 * property names repeat when compared ignoring case, before deserializing it to T or handing the
 * document back. Strings, streams and raw bytes each take this path; the byte form also skips a
 * leading UTF-8 byte order mark.
 */
using System.Text.Json;

namespace NorbeVio.Shared.Storage;

public static class SecurityJson
{
    public static T? Deserialize<T>(string json, JsonSerializerOptions options)
    {
        using var document = JsonDocument.Parse(json);
        RequireUnique(document.RootElement);
        return JsonSerializer.Deserialize<T>(document.RootElement, options);
    }

    public static JsonDocument Read(byte[] bytes)
    {
        var span = bytes.AsSpan();
        var utf8 = span.Length >= 3 && span[0] == 0xEF && span[1] == 0xBB && span[2] == 0xBF;
        var document = JsonDocument.Parse(bytes.AsMemory(utf8 ? 3 : 0));
        // On a duplicate the document is disposed before rethrowing, since the caller never
        // receives it; on success the caller owns the document and must dispose it.
        try { RequireUnique(document.RootElement); return document; }
        catch { document.Dispose(); throw; }
    }

    public static async Task<T?> DeserializeAsync<T>(Stream stream, JsonSerializerOptions options, CancellationToken cancellationToken)
    {
        using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
        RequireUnique(document.RootElement);
        return JsonSerializer.Deserialize<T>(document.RootElement, options);
    }

    public static void RequireUnique(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            // Ordinal ignore-case comparison makes {"a":1,"A":2} throw, not only exact repeats
            // such as {"a":1,"a":2}.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var property in element.EnumerateObject())
            {
                if (!names.Add(property.Name)) throw new AmbiguousSecurityJsonException();
                RequireUnique(property.Value);
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
            foreach (var item in element.EnumerateArray()) RequireUnique(item);
    }
}

public sealed class AmbiguousSecurityJsonException() : IOException("Ambiguous security or recovery JSON. Existing evidence was retained.");
