/*
 * Defines the message records for a command and its response and one shared set of JSON serializer
 * options for them. The options use web defaults, so property names are written in camelCase and
 * read case-insensitively. Properties marked with an explicit name keep that name instead, so the
 * JSON mixes camelCase and snake_case keys.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using NorbeVio.Shared.Models;

namespace NorbeVio.Shared.Ipc;

public sealed record VpnCommand
{
    public VpnCommandType Command { get; init; }

    /// <summary>
    /// The explicit name overrides the camelCase policy, so this key is written as "request_id"
    /// rather than "requestId".
    /// </summary>
    [JsonPropertyName("request_id")]
    public string? RequestId { get; init; }

    public string? RequestedBy { get; init; }

    [JsonPropertyName("server_id")]
    public string? ServerId { get; init; }

    public string? Email { get; init; }

    public string? Password { get; init; }

    public string? DeviceName { get; init; }

    public string? DeviceId { get; init; }

    [JsonPropertyName("app_update_candidate_id")]
    public string? AppUpdateCandidateId { get; init; }

    [JsonPropertyName("app_update_install_authorization_id")]
    public string? AppUpdateInstallAuthorizationId { get; init; }

    [JsonPropertyName("app_update_installer_exit_code")]
    public int? AppUpdateInstallerExitCode { get; init; }

    /// <summary>
    /// Set to the current time when the record is constructed; deserialization or an initializer
    /// replaces it.
    /// </summary>
    public DateTimeOffset SentAtUtc { get; init; } = DateTimeOffset.UtcNow;
}

public sealed record VpnResponse
{
    public bool Success { get; init; }

    [JsonPropertyName("request_id")]
    public string? RequestId { get; init; }

    public VpnOperationSnapshot? Operation { get; init; }

    public string Message { get; init; } = string.Empty;

    public string? ErrorCode { get; init; }

    /// <summary>
    /// When the JSON has no status, the default snapshot stays, so Status is not null after
    /// deserialization.
    /// </summary>
    public VpnStatusSnapshot Status { get; init; } = VpnStatusSnapshot.CreateDefault();

    public DeviceRegistrationResponse? Registration { get; init; }

    public AppUpdateInfo? AppUpdate { get; init; }

    public AppUpdateInstallationInfo? AppUpdateInstallation { get; init; }

    public VpnProfileInfo? VpnProfile { get; init; }

    public AccountStatusSnapshot? Account { get; init; }

    public IReadOnlyList<ServerEndpoint> Servers { get; init; } = [];

    public string? SelectedServerId { get; init; }

    public ServerEndpoint? SelectedServer { get; init; }
}

public static class VpnJsonSerializer
{
    private static JsonSerializerOptions CreateOptions()
    {
        return new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            WriteIndented = false,
            Converters = { new JsonStringEnumConverter() }
        };
    }

    /// <summary>
    /// Built once and reused for every call, so the serializer does not rebuild its type metadata
    /// on each call.
    /// </summary>
    public static readonly JsonSerializerOptions Options = CreateOptions();
}
