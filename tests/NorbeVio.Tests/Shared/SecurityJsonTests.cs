/*
 * Checks the strict JSON readers used for IPC commands. A property name repeated at any depth,
 * compared without regard to case, must throw AmbiguousSecurityJsonException from both the typed
 * reader and the document reader. A leading UTF-8 byte order mark must still parse, and an unknown
 * command name must fail as a JsonException.
 */
using System.Text;
using System.Text.Json;
using NorbeVio.Shared.Ipc;
using NorbeVio.Shared.Storage;

namespace NorbeVio.Tests.Shared;

public sealed class SecurityJsonTests
{
    [Theory]
    [InlineData("""{"command":"Status","Command":"Login"}""")]
    [InlineData("""{"command":"Status","status":{"message":"a","MESSAGE":"b"}}""")]
    [InlineData("""[{"a":1},{"b":1,"B":2}]""")]
    public void Duplicate_property_names_in_any_case_or_depth_are_refused(string json)
    {
        // Both the typed path and the JsonDocument path are checked, so a duplicate caught by only
        // one of them still fails the test. Dispose is reached only if Read returns.
        Assert.Throws<AmbiguousSecurityJsonException>(() => SecurityJson.Deserialize<VpnCommand>(json, VpnJsonSerializer.Options));
        Assert.Throws<AmbiguousSecurityJsonException>(() => SecurityJson.Read(Encoding.UTF8.GetBytes(json)).Dispose());
    }

    [Fact]
    public async Task A_utf8_byte_order_mark_is_tolerated_and_unique_names_are_read()
    {
        // GetPreamble supplies the UTF-8 byte order mark, which goes ahead of the JSON text and is
        // fed to both readers below.
        var bytes = Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes("""{"command":"Login","email":"a@b.c"}""")).ToArray();

        using var document = SecurityJson.Read(bytes);
        var command = await SecurityJson.DeserializeAsync<VpnCommand>(new MemoryStream(bytes), VpnJsonSerializer.Options, default);

        Assert.Equal("a@b.c", document.RootElement.GetProperty("email").GetString());
        Assert.Equal(VpnCommandType.Login, command!.Command);
    }

    [Fact]
    public void An_unknown_command_name_is_a_json_error()
    {
        Assert.ThrowsAny<JsonException>(() => SecurityJson.Deserialize<VpnCommand>("""{"command":"Teleport"}""", VpnJsonSerializer.Options));
    }
}
