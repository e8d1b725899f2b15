using System;
using System.Threading.Tasks;
using SolraZo.Core.Secrets;

namespace SolraZo.Shell;

/// <summary>
/// The secret store, whenever it's ready.
///
/// The connection to the user's keyring is a session-bus round trip that can take a while. None of
/// that belongs in the window's startup path. The app hands this out as the store and gets on with
/// painting; the bus connects on the thread pool, and until then every async call waits on it.
///
/// Until it arrives, the quick checks say no. A keyring that fails to connect is replaced by one
/// kept in memory.
/// </summary>
public sealed class LazySecretStore : ISecretStore
{
    private readonly Task<ISecretStore> _connect;
    private ISecretStore? _store;

    /// <summary>Fires through the given poster once the keyring has connected.</summary>
    public event Action? Ready;

    public LazySecretStore(Task<ISecretStore> connect, Action<Action> post)
    {
        _connect = connect;
        // This runs on faulted and cancelled tasks too, on the thread pool, never on the UI
        // thread.
        _ = connect.ContinueWith(task =>
        {
            // A keyring that won't open leaves the app with one in memory, it has to stay
            // usable without one. The exception is observed here instead of going unobserved.
            _store = task.Status == TaskStatus.RanToCompletion
                ? task.Result
                : new MemorySecretStore(persistent: false);
            // Ready fires even when the memory store was substituted.
            post(() => Ready?.Invoke());
        }, TaskScheduler.Default);
    }

    /// <summary>
    /// Until the store arrives this reports true, while Has reports false.
    /// </summary>
    public bool IsAvailable => _store?.IsAvailable ?? true;

    public bool Has(string key) => _store?.Has(key) ?? false;

    private async Task<ISecretStore> StoreAsync()
    {
        // The field is read once, so a concurrent assignment can't change the store between the
        // check and the return.
        var store = _store;
        if (store is not null)
            return store;
        try
        {
            return await _connect.ConfigureAwait(false);
        }
        catch (Exception)
        {
            // The continuation's fallback is used when it has already been set, so callers share
            // one memory store.
            return _store ?? new MemorySecretStore(persistent: false);
        }
    }

    public async Task<string?> GetAsync(string key) => await (await StoreAsync().ConfigureAwait(false)).GetAsync(key).ConfigureAwait(false);

    public async Task<bool> SetAsync(string key, string? password) => await (await StoreAsync().ConfigureAwait(false)).SetAsync(key, password).ConfigureAwait(false);
}
