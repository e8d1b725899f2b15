/*
 * Posts a JSON body through one HttpClient with a 30-second timeout and returns only the numeric
 * HTTP status code, never the response body.
 */
using System.Text;

namespace SolraZo.Core.Reviews;

public sealed class HttpInstallCountTransport : IInstallCountTransport
{
    readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public async Task<int> PostJsonAsync(Uri address, string json, CancellationToken cancel)
    {
        using var response = await _http.PostAsync(address, new StringContent(json, Encoding.UTF8, "application/json"), cancel);
        return (int)response.StatusCode;
    }
}
