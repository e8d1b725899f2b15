namespace SolraZo.Core.Reviews;

/// <summary>How the service took a review.</summary>
public abstract record ReviewResult
{
    public sealed record Sent : ReviewResult;

    /// <summary>This installation had already sent one.</summary>
    public sealed record AlreadyReviewed : ReviewResult;

    /// <summary>The service refused a field; <see cref="Known"/> is null for one this version does not know.</summary>
    public sealed record Invalid(string Field, ReviewField? Known) : ReviewResult;

    /// <summary>The service could not be reached or could not take it now.</summary>
    public sealed record TryLater(string Detail) : ReviewResult;
}
