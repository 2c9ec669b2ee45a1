/*
 * Defines an error-response record whose unrecognised JSON members are collected into Extensions,
 * and a converter that reads a user role as a string from JSON holding either a string, a numeric
 * enum value or null, and always writes the role back as a JSON string.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorbeVio.Shared.Models;

public sealed record ApiProblemDetails
{
    public string? Title { get; init; }

    public int? Status { get; init; }

    public string? Detail { get; init; }

    [JsonExtensionData]
    public IDictionary<string, object?> Extensions { get; init; } = new Dictionary<string, object?>();
}

internal sealed class ApiUserRoleJsonConverter : JsonConverter<string>
{
    public override string Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Null becomes an empty string, so Read never returns null. The numbers 0 and 1 map to
        // role names. Any other integer, any number outside Int32 range, and any other token kind
        // throw JsonException; an out-of-range number fails the TryGetInt32 guard and falls
        // through to the final throwing arm.
        return reader.TokenType switch
        {
            JsonTokenType.String => reader.GetString() ?? string.Empty,
            JsonTokenType.Number when reader.TryGetInt32(out var numericRole) =>
                numericRole switch
                {
                    0 => "User",
                    1 => "Admin",
                    _ => throw new JsonException($"Unknown numeric Cyrafen user role '{numericRole}'.")
                },
            JsonTokenType.Null => string.Empty,
            _ => throw new JsonException("Expected Cyrafen user role to be a string or numeric enum value.")
        };
    }

    public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(value);
    }
}
