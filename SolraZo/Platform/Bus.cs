using Tmds.DBus.Protocol;
namespace SolraZo.Platform;

/// <summary>Writes a method call's arguments, in the order its signature lists them.</summary>
public delegate void WriteBody(ref MessageWriter writer);

/// <summary>
/// The session bus, one connection for the whole process: the single-instance name, the keyring and
/// the appearance portal all go through it.
/// </summary>
public static class Bus
{
    static DBusConnection? s_session;

    /// <summary>The connected session bus; throws until <see cref="ConnectAsync"/> has succeeded.</summary>
    public static DBusConnection Session => s_session ?? throw new InvalidOperationException("Not connected to the session bus.");

    /// <summary>Connects once; a later call keeps the first connection.  Throws when there is no session bus.</summary>
    public static async Task ConnectAsync()
    {
        if (s_session is not null) return;
        var address = DBusAddress.Session;
        if (string.IsNullOrEmpty(address)) throw new InvalidOperationException("DBUS_SESSION_BUS_ADDRESS is not set.");
        var connection = new DBusConnection(address);
        try { await connection.ConnectAsync().ConfigureAwait(false); }
        catch { connection.Dispose(); throw; }
        s_session = connection;
    }

    /// <summary>Calls a method that answers nothing worth reading; an error reply throws.</summary>
    public static Task CallAsync(string destination, string path, string @interface, string member, string? signature, WriteBody? body) =>
        Session.CallMethodAsync(Build(destination, path, @interface, member, signature, body));

    /// <summary>Calls a method and reads its reply; an error reply throws <see cref="DBusErrorReplyException"/>.</summary>
    public static Task<T> CallAsync<T>(string destination, string path, string @interface, string member, string? signature,
        WriteBody? body, MessageValueReader<T> reader) =>
        Session.CallMethodAsync(Build(destination, path, @interface, member, signature, body), reader);

    static MessageBuffer Build(string destination, string path, string @interface, string member, string? signature, WriteBody? body)
    {
        var writer = Session.GetMessageWriter();
        try
        {
            writer.WriteMethodCallHeader(destination, path, @interface, member, signature);
            body?.Invoke(ref writer);
            return writer.CreateMessage();
        }
        finally { writer.Dispose(); }
    }

    /// <summary>Whether some connection owns the name right now.</summary>
    public static Task<bool> HasOwnerAsync(string name) =>
        CallAsync("org.freedesktop.DBus", "/org/freedesktop/DBus", "org.freedesktop.DBus", "NameHasOwner", "s",
            (ref MessageWriter w) => w.WriteString(name),
            (Message m, object? _) => m.GetBodyReader().ReadBool());

    /// <summary>
    /// An integer however it was sent: variants inside variants are unwrapped (the portal's Read
    /// answers v(v(u))), and any integer type is widened.  Anything else throws InvalidCastException.
    /// </summary>
    public static long AsInt64(VariantValue value)
    {
        while (value.Type == VariantValueType.Variant) value = value.GetVariantValue();
        return value.Type switch
        {
            VariantValueType.Byte => value.GetByte(),
            VariantValueType.Int16 => value.GetInt16(),
            VariantValueType.UInt16 => value.GetUInt16(),
            VariantValueType.Int32 => value.GetInt32(),
            VariantValueType.UInt32 => value.GetUInt32(),
            VariantValueType.Int64 => value.GetInt64(),
            VariantValueType.UInt64 => (long)value.GetUInt64(),
            _ => throw new InvalidCastException($"Expected an integer, not {value.Type}.")
        };
    }
}
