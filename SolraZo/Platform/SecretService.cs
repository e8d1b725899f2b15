using System.Collections.Generic;
using Tmds.DBus.Protocol;
using SolraZo.Core.Secrets;
namespace SolraZo.Platform;

/// <summary>
/// The user's Secret Service keyring (GNOME Keyring, KWallet, or anything else that speaks D-Bus's
/// Secret Service).  One secret per connection, keyed by the connection key; the item carries an
/// <c>account</c> attribute with the key so a read or a delete finds it again.  The D-Bus protocol
/// is spoken for real: sessions, collections, and the prompt a locked keyring puts up.
/// </summary>
public sealed partial class SecretService : ISecretStore
{
    const string Service = "org.freedesktop.secrets";
    const string ServicePath = "/org/freedesktop/secrets";
    const string ServiceInterface = "org.freedesktop.Secret.Service";
    const string DefaultCollection = "/org/freedesktop/secrets/aliases/default";
    public const string AttributeService = "SolraZo Connections";

    readonly HashSet<string> _keys = new();
    string? _session;
    public static string Label(string key) => $"SolraZo Connections: {key}";

    /// <summary>False when no keyring is available on this machine.</summary>
    public bool IsAvailable { get; private set; }

    /// <summary>How many keys currently have a saved password, for the connection count.</summary>
    public int Count { get { lock (_keys) return _keys.Count; } }

    /// <summary>
    /// Connects and reads which keys have passwords.  A failure to connect leaves the store unavailable:
    /// the app says "couldn't save this password" when one is needed, rather than failing to start.
    /// </summary>
    public static async Task<SecretService> ConnectAsync()
    {
        var store = new SecretService();
        try
        {
            // The store counts as available once a session opens, so a failure while reading keys
            // below still leaves passwords savable.
            await store.OpenSessionAsync().ConfigureAwait(false);
            store.IsAvailable = true;
            await store.ReadKeysAsync().ConfigureAwait(false);
        }
        catch (Exception error)
        {
            Console.Error.WriteLine($"No secret store ({error.Message}): passwords cannot be saved.");
        }
        return store;
    }
    async Task<string> OpenSessionAsync()
    {
        // One session is opened per store and reused by every later call.
        if (_session != null) return _session;
        // The "plain" algorithm takes an empty input and sends secrets unencrypted within the
        // session.
        var session = await Bus.CallAsync(Service, ServicePath, ServiceInterface, "OpenSession", "sv",
            (ref MessageWriter w) => { w.WriteString("plain"); w.WriteVariantString(""); },
            (Message m, object? _) =>
            {
                var r = m.GetBodyReader();
                // The first reply value is the algorithm's output, which "plain" leaves unused;
                // only the session path is kept.
                r.ReadVariantValue();
                return r.ReadObjectPathAsString();
            }).ConfigureAwait(false);
        return _session = session;
    }

    /// <summary>The attributes an item is stored and found by.</summary>
    static Dictionary<string, string> Attributes(string? key)
    {
        // A null key leaves out "account", so these attributes match every item this app stored
        // rather than one connection.
        var attributes = new Dictionary<string, string> { ["service"] = AttributeService };
        if (key != null) attributes["account"] = key;
        return attributes;
    }
    static Task<(string[] unlocked, string[] locked)> SearchAsync(string? key) =>
        Bus.CallAsync(Service, ServicePath, ServiceInterface, "SearchItems", "a{ss}",
            (ref MessageWriter w) => WriteStrings(ref w, Attributes(key)),
            (Message m, object? _) =>
            {
                var r = m.GetBodyReader();
                // SearchItems answers unlocked paths first, then locked ones; C# evaluates tuple
                // elements left to right, so the reads keep that order.
                return (ReadPaths(ref r), ReadPaths(ref r));
            });
    /// <summary>Writes a string-to-string dictionary, the shape Secret Service uses for attributes.</summary>
    static void WriteStrings(ref MessageWriter writer, Dictionary<string, string> values)
    {
        var start = writer.WriteDictionaryStart();
        foreach (var (name, value) in values)
        {
            writer.WriteDictionaryEntryStart();
            writer.WriteString(name);
            writer.WriteString(value);
        }
        writer.WriteDictionaryEnd(start);
    }
    static string[] ReadPaths(ref Reader reader)
    {
        var paths = new List<string>();
        // Reads until the array's end marker; an empty array gives an empty result.
        var end = reader.ReadArrayStart(DBusType.ObjectPath);
        while (reader.HasNext(end)) paths.Add(reader.ReadObjectPathAsString());
        return paths.ToArray();
    }
    /// <summary>
    /// An empty key never has a password; the key is normalized so it matches however the caller
    /// spelled it.
    /// </summary>
    public bool Has(string key) { lock (_keys) return key.Length > 0 && _keys.Contains(SecretKeys.Normalize(key)); }

    /// <summary>The default collection's path, per the alias Secret Service keeps for it.</summary>
    static async Task<string> DefaultCollectionPathAsync()
    {
        var path = await Bus.CallAsync(Service, ServicePath, ServiceInterface, "ReadAlias", "s",
            (ref MessageWriter w) => w.WriteString("default"),
            (Message m, object? _) => m.GetBodyReader().ReadObjectPathAsString()).ConfigureAwait(false);
        // ReadAlias answers "/" when no default alias is set; anything that short falls back to
        // the fixed alias path.
        return path != null && path.Length > 1 ? path : DefaultCollection;
    }

    /// <summary>Creates an item, returning the item path and a prompt that must be completed first.</summary>
    static Task<(string item, string prompt)> CreateItemAsync(string session, string label,
        Dictionary<string, string> attributes, byte[] secret) =>
        Bus.CallAsync(Service, DefaultCollection, "org.freedesktop.Secret.Collection", "CreateItem", "a{sv}(oayays)b",
            (ref MessageWriter w) =>
            {
                // The item's properties form an a{sv} dictionary.
                var properties = w.WriteDictionaryStart();
                // The item's label, then its attributes: readable back from the item as "account".
                w.WriteDictionaryEntryStart();
                w.WriteString("org.freedesktop.Secret.Item.Label");
                w.WriteVariantString(label);
                w.WriteDictionaryEntryStart();
                w.WriteString("org.freedesktop.Secret.Item.Attributes");
                // The attributes travel as a variant, so their signature is written by hand before
                // the dictionary itself.
                w.WriteSignature("a{ss}");
                WriteStrings(ref w, attributes);
                w.WriteDictionaryEnd(properties);
                // The secret: session, parameters, value, content type.
                w.WriteStructureStart();
                w.WriteObjectPath(session);
                // Empty parameters, because the "plain" algorithm takes none.
                w.WriteArray(Array.Empty<byte>());
                w.WriteArray(secret);
                w.WriteString("text/plain; charset=utf8");
                w.WriteBool(true); // replace an item with the same attributes
            },
            (Message m, object? _) =>
            {
                var r = m.GetBodyReader();
                // The reply is the item path, then a prompt path that is "/" when no prompt is
                // needed.
                return (r.ReadObjectPathAsString(), r.ReadObjectPathAsString());
            });

    /// <summary>
    /// Unlocks the given objects, showing the keyring's prompt when it asks for one.  Returns false
    /// when the person dismisses it or the keyring cannot be unlocked from here.
    /// </summary>
    static async Task<bool> UnlockAsync(string[] items)
    {
        var result = await Bus.CallAsync(Service, ServicePath, ServiceInterface, "Unlock", "ao",
            (ref MessageWriter w) =>
            {
                var start = w.WriteArrayStart(DBusType.ObjectPath);
                foreach (var path in items) w.WriteObjectPath(path);
                w.WriteArrayEnd(start);
            },
            (Message m, object? _) =>
            {
                var r = m.GetBodyReader();
                // The objects already unlocked are skipped; only the prompt path matters here.
                ReadPaths(ref r);
                return r.ReadObjectPathAsString();
            }).ConfigureAwait(false);
        // A "/" prompt means everything was unlocked without asking.
        if (result != "/") return await PromptAsync(result).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Runs a Secret Service prompt and waits for it to finish.  GNOME Keyring raises a dialog and
    /// satisfies our request when the person answers it; other keyrings complete it without one.
    /// </summary>
    static async Task<bool> PromptAsync(string prompt)
    {
        // Continuations run asynchronously, so the awaiting code never runs inline inside the
        // D-Bus signal callback.
        var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Subscribe before asking for the prompt, so a completion that arrives at once is not lost.
        var watch = await Bus.Session.WatchSignalAsync<bool>(
            null,
            prompt,
            "org.freedesktop.Secret.Prompt",
            "Completed",
            (Message m, object? _) => m.GetBodyReader().ReadBool(),
            (error, dismissed) =>
            {
                // Completed carries a "dismissed" flag, so the result is true only when the person
                // did not dismiss the dialog.
                if (error != null) done.TrySetException(error);
                else done.TrySetResult(!dismissed);
            },
            null,
            false,
            ObserverFlags.None).ConfigureAwait(false);
        try
        {
            // The window-id argument is empty, so the prompt has no parent window.
            await Bus.CallAsync(Service, prompt, "org.freedesktop.Secret.Prompt", "Prompt", "s",
                (ref MessageWriter w) => w.WriteString("")).ConfigureAwait(false);
            // After five minutes this gives up and returns false; the watch is disposed below, so
            // a later Completed is ignored, while a failed signal rethrows here.
            return await Task.WhenAny(done.Task, Task.Delay(TimeSpan.FromMinutes(5))).ConfigureAwait(false) == done.Task
                   && await done.Task.ConfigureAwait(false);
        }
        finally { watch?.Dispose(); }
    }
}
