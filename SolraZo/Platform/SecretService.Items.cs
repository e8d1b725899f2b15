using System.Collections.Generic;
using System.Linq;
using System.Text;
using Tmds.DBus.Protocol;
using SolraZo.Core.Secrets;
namespace SolraZo.Platform;

// The items themselves: reading, saving, removing and moving one connection's password.
public sealed partial class SecretService
{
    const string ItemInterface = "org.freedesktop.Secret.Item";

    /// <summary>Fills the key list from the "account" attribute of every item this app stored.</summary>
    async Task ReadKeysAsync()
    {
        var (unlocked, locked) = await SearchAsync(null).ConfigureAwait(false);
        var keys = new List<string>();
        // Attributes stay readable on locked items, so no prompt is needed to count them.
        foreach (var item in unlocked.Concat(locked))
        {
            var attributes = await Bus.CallAsync(Service, item, "org.freedesktop.DBus.Properties", "Get", "ss",
                (ref MessageWriter w) => { w.WriteString(ItemInterface); w.WriteString("Attributes"); },
                (Message m, object? _) => m.GetBodyReader().ReadVariantValue()).ConfigureAwait(false);
            if (attributes.GetDictionary<string, string>().TryGetValue("account", out var key)) keys.Add(SecretKeys.Normalize(key));
        }
        lock (_keys) _keys.UnionWith(keys);
    }

    public async Task<string?> GetAsync(string key)
    {
        if (!IsAvailable || key.Length == 0) return null;
        try
        {
            var session = await OpenSessionAsync().ConfigureAwait(false);
            var (unlocked, locked) = await SearchAsync(SecretKeys.Normalize(key)).ConfigureAwait(false);
            // Only a locked item is left: unlocking it may put up the keyring's prompt.
            if (unlocked.Length == 0 && (locked.Length == 0 || !await UnlockAsync(locked).ConfigureAwait(false))) return null;
            var secret = await Bus.CallAsync(Service, unlocked.Length > 0 ? unlocked[0] : locked[0], ItemInterface, "GetSecret", "o",
                (ref MessageWriter w) => w.WriteObjectPath(session),
                (Message m, object? _) =>
                {
                    // The secret struct: session, parameters, value, content type; only the value is kept.
                    var r = m.GetBodyReader();
                    r.AlignStruct();
                    r.ReadObjectPathAsString();
                    r.ReadArrayOfByte();
                    return r.ReadArrayOfByte();
                }).ConfigureAwait(false);
            return Encoding.UTF8.GetString(secret);
        }
        catch (DBusExceptionBase error)
        {
            App.Log(error);
            return null;
        }
    }

    /// <summary>Saves the password under the key, or removes the key's item when the password is null.</summary>
    public async Task<bool> SetAsync(string key, string? password)
    {
        if (!IsAvailable || key.Length == 0) return false;
        key = SecretKeys.Normalize(key);
        try
        {
            if (password is null) return await DeleteAsync(key).ConfigureAwait(false);
            var session = await OpenSessionAsync().ConfigureAwait(false);
            // A locked keyring takes no new item, so it is unlocked first.
            if (!await UnlockAsync([await DefaultCollectionPathAsync().ConfigureAwait(false)]).ConfigureAwait(false)) return false;
            var secret = Encoding.UTF8.GetBytes(password);
            var (_, prompt) = await CreateItemAsync(session, Label(key), Attributes(key), secret).ConfigureAwait(false);
            Array.Clear(secret);
            if (prompt != "/" && !await PromptAsync(prompt).ConfigureAwait(false)) return false;
            lock (_keys) _keys.Add(key);
            return true;
        }
        catch (DBusExceptionBase error)
        {
            App.Log(error);
            return false;
        }
    }

    async Task<bool> DeleteAsync(string key)
    {
        var (unlocked, locked) = await SearchAsync(key).ConfigureAwait(false);
        if (locked.Length > 0 && !await UnlockAsync(locked).ConfigureAwait(false)) return false;
        foreach (var item in unlocked.Concat(locked))
        {
            var prompt = await Bus.CallAsync(Service, item, ItemInterface, "Delete", null, null,
                (Message m, object? _) => m.GetBodyReader().ReadObjectPathAsString()).ConfigureAwait(false);
            if (prompt != "/" && !await PromptAsync(prompt).ConfigureAwait(false)) return false;
        }
        lock (_keys) _keys.Remove(key);
        return true;
    }
}
