namespace SolraZo.Core.Secrets
{
    public interface ISecretStore
    {
        bool IsAvailable { get; }

        bool Has(string key);

        /// <returns>null when nothing was saved or the store is unavailable</returns>
        Task<string?> GetAsync(string key);

        /// <param name="password">null removes the saved password</param>
        /// <returns>true on success</returns>
        Task<bool> SetAsync(string key, string? password);

        /// <summary>Moves a saved password to another key; nothing happens when none is saved.</summary>
        async Task RenameAsync(string oldKey, string newKey)
        {
            // Keys that differ only in case or spaces are one key already.
            if (SecretKeys.Normalize(oldKey) == SecretKeys.Normalize(newKey)) return;
            if (await GetAsync(oldKey).ConfigureAwait(false) is { } password && await SetAsync(newKey, password).ConfigureAwait(false))
                await SetAsync(oldKey, null).ConfigureAwait(false);
        }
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
