namespace SolraZo.Core.Secrets
{
    public interface ISecretStore
    {
        bool IsAvailable { get; }

        bool Has(string key);

        /// <returns>null when nothing was saved or the store is unavailable</returns>
        Task<string?> GetAsync(string key);

        /// <returns>true on success</returns>
        Task<bool> SetAsync(string key, string password);
    }
}

namespace SolraZo.Core.Sessions
{
    /// <summary>
    /// Once trusts the certificate for this connection only. Always keeps trusting it.
    /// </summary>
    public enum CertificateTrust { Cancel, Always, Once }

    public enum SessionStatus { Connecting, Connected, Ended }
}
