using NorbeVio.Shared.Configuration;
using NorbeVio.Service.Configuration;
using Microsoft.Extensions.Options;

namespace NorbeVio.Service.Updates;

public interface IApplicationVersionProvider
{
    string GetCurrentVersion();
}
