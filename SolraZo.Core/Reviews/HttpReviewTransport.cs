/*
 * Posts JSON through one HttpClient with a 30-second timeout and returns the numeric status
 * together with the response body read as text. Disposing the transport disposes that client.
 */
using System.Text;

namespace SolraZo.Core.Reviews;

public sealed class HttpReviewTransport : IReviewTransport
{
    readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public async Task<(int Status, string Body)> PostJsonAsync(Uri url, string json, CancellationToken cancellation)
    {
        using var response = await _http.PostAsync(url, new StringContent(json, Encoding.UTF8, "application/json"), cancellation);
        return ((int)response.StatusCode, await response.Content.ReadAsStringAsync(cancellation));
    }

    public void Dispose() => _http.Dispose();
}
