namespace SolraZo.Core.Reviews;

/// <summary>Where the maker's services answer: the install count, reviews and the update feed.
/// BELSAREL_SERVICES points all of them at another address, such as a local stand-in.</summary>
public static class ServiceAddress
{
    const string Default = "https://services.belsarel.example/";

    /// <summary>Whether BELSAREL_SERVICES replaces the maker's own address.</summary>
    public static bool Replaced => !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("BELSAREL_SERVICES"));

    /// <summary>A service's address, for example "reviews" under the base.</summary>
    public static Uri For(string path)
    {
        var root = Replaced ? Environment.GetEnvironmentVariable("BELSAREL_SERVICES")! : Default;
        // Without the trailing slash the base's last segment would be replaced rather than kept.
        return new Uri(new Uri(root.EndsWith('/') ? root : root + "/"), path);
    }
}
