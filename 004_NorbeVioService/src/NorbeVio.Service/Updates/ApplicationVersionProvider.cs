/*
 * Defines the version lookup contract and a reflection-based implementation, which reads the
 * assembly attribute on every call instead of caching it.
 */
using NorbeVio.Shared.Configuration;
using NorbeVio.Service.Configuration;
using Microsoft.Extensions.Options;
using System.Reflection;

namespace NorbeVio.Service.Updates;

public interface IApplicationVersionProvider
{
    string GetCurrentVersion();
}

/// <summary>The running product's version: the Service assembly's informational version without build metadata.</summary>
public sealed class ApplicationVersionProvider : IApplicationVersionProvider
{
    public string GetCurrentVersion()
    {
        var version = typeof(ApplicationVersionProvider).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        // For example, "1.4.2+abc123" yields "1.4.2". When the attribute is missing, the result is
        // an empty string.
        return version?.Split('+')[0] ?? string.Empty;
    }
}
