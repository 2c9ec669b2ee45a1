using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorbeVio.Shared.Models;

/// <summary>
/// Reads an <see cref="AppUpdateState"/> from legacy numeric or string JSON, falling back to
/// <see cref="AppUpdateState.Unknown"/> for values the client no longer recognizes.
/// </summary>
public sealed class AppUpdateStateJsonConverter : JsonConverter<AppUpdateState>
{
    public override AppUpdateState Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Enum.TryParse also accepts numeric strings such as "42" and comma-joined names, so the
        // IsDefined check turns undefined numbers and combined names into Unknown instead of
        // passing them through.
        if (reader.TokenType == JsonTokenType.String
            && Enum.TryParse<AppUpdateState>(reader.GetString(), ignoreCase: true, out var value)
            && Enum.IsDefined(value))
        {
            return value;
        }

        // Covers the legacy numeric form. Numbers that do not fit an Int32, or do not match a
        // defined member, fall through to Unknown.
        if (reader.TokenType == JsonTokenType.Number
            && reader.TryGetInt32(out var numericValue)
            && Enum.IsDefined(typeof(AppUpdateState), numericValue))
        {
            return (AppUpdateState)numericValue;
        }

        // Null, boolean and any other unmatched token also map here, so reading never throws on an
        // unrecognised state.
        return AppUpdateState.Unknown;
    }

    public override void Write(Utf8JsonWriter writer, AppUpdateState value, JsonSerializerOptions options)
    {
        // Always writes the member name, never its number, so written output reads back through
        // the string branch. Undefined values are written as "Unknown".
        writer.WriteStringValue(Enum.IsDefined(value) ? value.ToString() : AppUpdateState.Unknown.ToString());
    }
}

/// <summary>
/// Reads an <see cref="AppUpdateInstallationState"/> from legacy numeric or string JSON,
/// falling back to <see cref="AppUpdateInstallationState.Unknown"/> for values the client no longer
/// recognizes.
/// </summary>
public sealed class AppUpdateInstallationStateJsonConverter : JsonConverter<AppUpdateInstallationState>
{
    public override AppUpdateInstallationState Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Same rules as AppUpdateStateJsonConverter.Read: a defined name or a defined Int32,
        // otherwise Unknown.
        if (reader.TokenType == JsonTokenType.String
            && Enum.TryParse<AppUpdateInstallationState>(reader.GetString(), ignoreCase: true, out var value)
            && Enum.IsDefined(value))
        {
            return value;
        }

        if (reader.TokenType == JsonTokenType.Number
            && reader.TryGetInt32(out var numericValue)
            && Enum.IsDefined(typeof(AppUpdateInstallationState), numericValue))
        {
            return (AppUpdateInstallationState)numericValue;
        }

        return AppUpdateInstallationState.Unknown;
    }

    public override void Write(Utf8JsonWriter writer, AppUpdateInstallationState value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(Enum.IsDefined(value) ? value.ToString() : AppUpdateInstallationState.Unknown.ToString());
    }
}

/// <summary>
/// Reads an <see cref="AppVersionSupportState"/> from legacy numeric or string JSON, falling back
/// to <see cref="AppVersionSupportState.Unknown"/> for values the client no longer recognizes.
/// </summary>
public sealed class AppVersionSupportStateJsonConverter : JsonConverter<AppVersionSupportState>
{
    public override AppVersionSupportState Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Same rules as AppUpdateStateJsonConverter.Read: a defined name or a defined Int32,
        // otherwise Unknown.
        if (reader.TokenType == JsonTokenType.String
            && Enum.TryParse<AppVersionSupportState>(reader.GetString(), ignoreCase: true, out var value)
            && Enum.IsDefined(value))
        {
            return value;
        }

        if (reader.TokenType == JsonTokenType.Number
            && reader.TryGetInt32(out var numericValue)
            && Enum.IsDefined(typeof(AppVersionSupportState), numericValue))
        {
            return (AppVersionSupportState)numericValue;
        }

        return AppVersionSupportState.Unknown;
    }

    public override void Write(Utf8JsonWriter writer, AppVersionSupportState value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(Enum.IsDefined(value) ? value.ToString() : AppVersionSupportState.Unknown.ToString());
    }
}
