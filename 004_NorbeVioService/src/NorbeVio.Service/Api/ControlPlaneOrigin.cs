/*
 * Turns the configured control-plane host into the single HTTPS origin. NormalizeHost trims spaces
 * and trailing dots, rejects anything that is not a DNS name (IP literals included), maps
 * international names to ASCII and lowercases, so ' Api.Example.COM. ' becomes 'api.example.com'.
 * Validate then puts that host on https, port 443, path '/'.
 */
using System.Globalization;
using NorbeVio.Service.Configuration;

namespace NorbeVio.Service.Api;

/// <summary>
/// The one HTTPS origin of the Cyrafen control plane: https://{NorbeVio:ControlPlaneHost}/ on port 443.
/// </summary>
public static class ControlPlaneOrigin
{
    public static string NormalizeHost(string? host)
    {
        var trimmed = host?.Trim().TrimEnd('.');
        if (string.IsNullOrEmpty(trimmed) || Uri.CheckHostName(trimmed) != UriHostNameType.Dns)
        {
            throw new InvalidOperationException("NorbeVio:ControlPlaneHost must be a DNS host name.");
        }

        return new IdnMapping().GetAscii(trimmed).ToLowerInvariant();
    }

    public static Uri Validate(NorbeVioOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        return new UriBuilder(Uri.UriSchemeHttps, NormalizeHost(options.ControlPlaneHost), 443, "/").Uri;
    }
}
