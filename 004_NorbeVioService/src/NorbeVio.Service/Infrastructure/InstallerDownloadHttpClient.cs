namespace NorbeVio.Service.Infrastructure;

/// <summary>
/// The HTTP client for installer downloads. It never follows redirects itself, so the update client
/// applies its trusted-origin policy to every hop.
/// </summary>
public sealed class InstallerDownloadHttpClient(HttpClient httpClient)
{
    public Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
        httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
}
