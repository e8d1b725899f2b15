using System;
using System.Threading.Tasks;
using SolraZo.Platform;

namespace SolraZo.Tests.Platform;

/// <summary>
/// The private session bus that <c>.ci/servers/keyring.sh</c> starts, with an unlocked gnome-keyring
/// (password <see cref="Password"/>) on it. The app's <see cref="Bus"/> is one connection per
/// process, so every test that needs a session bus connects through here and they all share it.
/// </summary>
internal static class KeyringBus
{
    public const string Address = "unix:path=/var/lib/solrazo-ci/keyring/bus";
    public const string Password = "szkeyring";

    static readonly Lazy<Task> s_connect = new(() =>
    {
        Environment.SetEnvironmentVariable("DBUS_SESSION_BUS_ADDRESS", Address);
        return Bus.ConnectAsync();
    });

    /// <summary>Connects <see cref="Bus"/> once; fails when keyring.sh has not been run as this user.</summary>
    public static Task ConnectAsync() => s_connect.Value;
}
