using System.Text.Json;

namespace SolraZo.Core.Reviews;

/// <summary>Sends a review and reads the service's answer.
///
/// 2xx is sent, 409 means this installation already sent one, 400 or 422 name the refused field
/// as {"field": "name"}, and anything else, a service that doesn't answer included, is worth
/// another try later.</summary>
public sealed class ReviewClient(IReviewTransport transport)
{
    public async Task<ReviewResult> SendAsync(ReviewRequest request)
    {
        int status;
        string body;
        try
        {
            (status, body) = await transport.PostJsonAsync(ServiceAddress.For("reviews"), request.ToJson(), CancellationToken.None);
        }
        catch (Exception error) when (error is HttpRequestException or OperationCanceledException)
        {
            return new ReviewResult.TryLater(error.Message);
        }
        switch (status)
        {
            case >= 200 and < 300:
                return new ReviewResult.Sent();
            case 409:
                return new ReviewResult.AlreadyReviewed();
            case 400 or 422 when Field(body) is { } field:
                return new ReviewResult.Invalid(field, Enum.TryParse<ReviewField>(field, true, out var known) ? known : null);
            default:
                return new ReviewResult.TryLater($"HTTP {status}: {body}");
        }
    }

    static string? Field(string body)
    {
        try
        {
            using var answer = JsonDocument.Parse(body);
            return answer.RootElement.TryGetProperty("field", out var field) ? field.GetString() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
