using System;
using System.Threading.Tasks;
using SolraZo.Core.Secrets;
using SolraZo.Platform;
using Tmds.DBus.Protocol;

namespace SolraZo.Tests.Platform;

/// <summary>Saved passwords in a real gnome-keyring, on the bus from <see cref="KeyringBus"/>.</summary>
public class SecretServiceTests
{
    const string Service = "org.freedesktop.secrets";
    const string Login = "/org/freedesktop/secrets/collection/login";

    static async Task<SecretService> ConnectAsync()
    {
        await KeyringBus.ConnectAsync();
        var store = await SecretService.ConnectAsync();
        Assert.True(store.IsAvailable);
        return store;
    }

    static string NewKey() => $"Alex.{Guid.NewGuid():N}@Switch.example.com";

    [Fact]
    public async Task APasswordIsSavedReadRenamedAndRemoved()
    {
        ISecretStore store = await ConnectAsync();
        var key = NewKey();
        Assert.True(await store.SetAsync(key, "pässwort 1"));
        // Keys match however they are spelled, and a store opened later finds the key.
        Assert.Equal("pässwort 1", await store.GetAsync(key.ToUpperInvariant()));
        Assert.True((await SecretService.ConnectAsync()).Has(key.ToLowerInvariant()));

        var renamed = NewKey();
        await store.RenameAsync(key, renamed);
        Assert.Null(await store.GetAsync(key));
        Assert.False(store.Has(key));
        Assert.Equal("pässwort 1", await store.GetAsync(renamed));
        // A rename that only changes case keeps the one item rather than deleting it.
        await store.RenameAsync(renamed, renamed.ToUpperInvariant());
        Assert.Equal("pässwort 1", await store.GetAsync(renamed));

        Assert.True(await store.SetAsync(renamed, null));
        Assert.False(store.Has(renamed));
        Assert.Null(await store.GetAsync(renamed));
    }

    /// <summary>
    /// A locked keyring asks for its prompt, which nobody can answer here: the keyring dismisses it,
    /// and the save fails and the read finds nothing, rather than waiting.
    /// </summary>
    [Fact]
    public async Task ALockedKeyringWhosePromptIsDismissedSavesAndReadsNothing()
    {
        var store = await ConnectAsync();
        var key = NewKey();
        Assert.True(await store.SetAsync(key, "kept"));
        await Bus.CallAsync(Service, "/org/freedesktop/secrets", "org.freedesktop.Secret.Service", "Lock", "ao",
            (ref MessageWriter w) => w.WriteArray(new[] { new ObjectPath(Login) }));
        try
        {
            // Attributes stay readable while locked, so the key still counts.
            Assert.True((await SecretService.ConnectAsync()).Has(key));
            Assert.Null(await store.GetAsync(key).WaitAsync(TimeSpan.FromSeconds(30)));
            Assert.False(await store.SetAsync(NewKey(), "refused").WaitAsync(TimeSpan.FromSeconds(30)));
        }
        finally { await UnlockAsync(); }
        Assert.Equal("kept", await store.GetAsync(key));
        Assert.True(await store.SetAsync(key, null));
    }

    /// <summary>gnome-keyring's own way to unlock with the password, no prompt involved.</summary>
    static async Task UnlockAsync()
    {
        var session = await Bus.CallAsync(Service, "/org/freedesktop/secrets", "org.freedesktop.Secret.Service", "OpenSession", "sv",
            (ref MessageWriter w) => { w.WriteString("plain"); w.WriteVariantString(""); },
            (Message m, object? _) => { var r = m.GetBodyReader(); r.ReadVariantValue(); return r.ReadObjectPathAsString(); });
        await Bus.CallAsync(Service, "/org/freedesktop/secrets", "org.gnome.keyring.InternalUnsupportedGuiltRiddenInterface",
            "UnlockWithMasterPassword", "o(oayays)", (ref MessageWriter w) =>
            {
                w.WriteObjectPath(Login);
                w.WriteStructureStart();
                w.WriteObjectPath(session);
                w.WriteArray(Array.Empty<byte>());
                w.WriteArray(System.Text.Encoding.UTF8.GetBytes(KeyringBus.Password));
                w.WriteString("text/plain");
            });
    }
}
