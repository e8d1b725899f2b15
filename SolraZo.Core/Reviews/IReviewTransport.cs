/*
 * A disposable transport that posts JSON and returns the response status and body.
 */
namespace SolraZo.Core.Reviews;

public interface IReviewTransport : IDisposable
{
    Task<(int Status, string Body)> PostJsonAsync(Uri url, string json, CancellationToken cancellation);
}
