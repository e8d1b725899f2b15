namespace SolraZo.Core.Secrets;

/// <summary>Keys as the stores compare them: trimmed and lower case.</summary>
public static class SecretKeys
{
    public static string Normalize(string key) => key.Trim().ToLowerInvariant();
}

/// <summary>
/// Passwords kept in memory for as long as the app runs. A store that is not persistent stands in
/// for a keyring that could not be reached, so it reports itself unavailable.
/// </summary>
public sealed class MemorySecretStore(bool persistent) : ISecretStore
{
    readonly Dictionary<string, string> _passwords = new();

    public bool IsAvailable => persistent;

    public bool Has(string key) { lock (_passwords) return _passwords.ContainsKey(SecretKeys.Normalize(key)); }

    public string? Get(string key) { lock (_passwords) return _passwords.GetValueOrDefault(SecretKeys.Normalize(key)); }

    /// <summary>A null password removes the key.</summary>
    public void Set(string key, string? password)
    {
        lock (_passwords)
        {
            if (password is null) _passwords.Remove(SecretKeys.Normalize(key));
            else _passwords[SecretKeys.Normalize(key)] = password;
        }
    }

    public Task<string?> GetAsync(string key) => Task.FromResult(Get(key));

    public Task<bool> SetAsync(string key, string? password)
    {
        Set(key, password);
        return Task.FromResult(true);
    }
}
