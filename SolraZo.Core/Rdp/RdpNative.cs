/*
 * Loads the native RDP bridge library, binds its exported functions as unmanaged Cdecl function
 * pointers, and receives its events through static callbacks. A lazily built shared instance tries
 * the candidate paths in order. It keeps either the engine or a message saying why none loaded.
 * Each Connection keeps itself reachable through a GCHandle whose pointer value serves as the user
 * argument, and every callback turns that value back into the connection and forwards to its event
 * sink. Outgoing strings are UTF-8 copies collected in a list, and incoming ones are copied into
 * managed strings.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace SolraZo.Core.Rdp;

internal sealed partial class RdpNative : IRdpEngine
{
    /// <summary>
    /// Expected byte sizes of the native credential, callback and config structures; the
    /// Actual...Size properties below give sizeof of the managed declarations to compare against.
    /// </summary>
    public const uint AbiVersion = 1;
    public const int CredentialsSize = 24;
    public const int CallbacksSize = 80;
    public const int ConfigSize = 96;

    /// <summary>
    /// Built on the first read of Shared or Problem and then reused, so loading is attempted once
    /// per process and both properties report that same attempt.
    /// </summary>
    private static readonly Lazy<(RdpNative? Engine, string? Problem)> s_shared = new(() =>
    {
        string? problem;
        return (Load(DefaultCandidates(), out problem), problem);
    });
    /// <summary>
    /// Tried in this order, so the first name that exists, loads and binds wins.
    /// </summary>
    public static readonly string[] LinuxFileNames = ["librdpbridge-fuse4.so", "librdpbridge-fuse3.so", "librdpbridge.so"];

    private readonly string _freerdp;

    // Every entry point, loaded once.
    private unsafe delegate* unmanaged[Cdecl]<uint> _abiVersion;
    private unsafe delegate* unmanaged[Cdecl]<byte*> _freerdpVersion;
    private unsafe delegate* unmanaged[Cdecl]<RdpbConfig*, RdpbCallbacks*, nint> _create;
    private unsafe delegate* unmanaged[Cdecl]<nint, byte> _start;
    private unsafe delegate* unmanaged[Cdecl]<nint, void> _stop;
    private unsafe delegate* unmanaged[Cdecl]<nint, void> _free;
    private unsafe delegate* unmanaged[Cdecl]<RdpbCredentials*, byte*, byte*, byte*, void> _credentialsSet;
    private unsafe delegate* unmanaged[Cdecl]<nint, byte, byte, byte, void> _keyScancode;
    private unsafe delegate* unmanaged[Cdecl]<nint, ushort, void> _keyUnicode;
    private unsafe delegate* unmanaged[Cdecl]<nint, void> _keyPause;
    private unsafe delegate* unmanaged[Cdecl]<nint, int, int, void> _mouseMove;
    private unsafe delegate* unmanaged[Cdecl]<nint, int, byte, int, int, void> _mouseButton;
    private unsafe delegate* unmanaged[Cdecl]<nint, int, byte, int, int, void> _mouseWheel;
    private unsafe delegate* unmanaged[Cdecl]<nint, byte, byte, void> _focusIn;
    private unsafe delegate* unmanaged[Cdecl]<nint, int, int, int, byte> _resize;
    private unsafe delegate* unmanaged[Cdecl]<nint, byte*, byte*, void> _setClipboard;

    internal static unsafe int ActualCredentialsSize => sizeof(RdpbCredentials);
    internal static unsafe int ActualCallbacksSize => sizeof(RdpbCallbacks);
    internal static unsafe int ActualConfigSize => sizeof(RdpbConfig);

    /// <summary>
    /// The library shipped next to the application.
    /// Missing or wrong is `null`, and then `Problem` says what.
    /// </summary>
    public static RdpNative? Shared => s_shared.Value.Engine;
    public static string? Problem => s_shared.Value.Problem;

    /// <summary>
    /// On Linux this is the last of LinuxFileNames.
    /// </summary>
    public static string FileName => OperatingSystem.IsMacOS() ? "librdpbridge.dylib" : "librdpbridge.so";

    internal static IEnumerable<string> DefaultCandidates()
    {
        // A non-empty SOLRAZO_RDPBRIDGE path is tried first on every platform; macOS then adds
        // only the dylib next to the application, other systems the three Linux names.
        string? env = Environment.GetEnvironmentVariable("SOLRAZO_RDPBRIDGE");
        if (!string.IsNullOrEmpty(env))
        {
            yield return env;
        }
        if (OperatingSystem.IsMacOS())
        {
            yield return Path.Combine(AppContext.BaseDirectory, FileName);
            yield break;
        }
        foreach (string file in LinuxFileNames)
        {
            yield return Path.Combine(AppContext.BaseDirectory, file);
        }
    }

    public string FreeRdpVersion => _freerdp;

    internal static RdpNative? Load(IEnumerable<string> candidates, out string? problem)
    {
        problem = null;
        // A 32-bit process fails here before any path is examined.
        if (IntPtr.Size != 8)
        {
            problem = "the remote desktop engine needs a 64-bit system";
            return null;
        }

        foreach (string path in candidates)
        {
            if (!File.Exists(path))
            {
                // The ??= keeps only the first missing path, and any later load or bind failure
                // overwrites it; with three absent files the message names the first.
                problem ??= path + " does not exist";
                continue;
            }
            nint library;
            try
            {
                // A false result replaces any earlier message.
                if (!NativeLibrary.TryLoad(path, out library))
                {
                    problem = path + " could not be loaded (a library it needs may be missing: ldd shows which)";
                    continue;
                }
            }
            catch (Exception exception) when (exception is BadImageFormatException or DllNotFoundException or IOException)
            {
                problem = path + ": " + exception.Message;
                continue;
            }

            // bindProblem names what is missing; such a library is freed and the next path tried.
            RdpNative engine = new(library, out string? bindProblem);
            if (bindProblem == null)
            {
                return engine;
            }
            problem = path + ": " + bindProblem;
            NativeLibrary.Free(library);
        }
        // The problem is still null here only when the candidate list was empty.
        problem ??= "no library to look for";
        return null;
    }

    /// <summary>
    /// Returns 0 for an absent export and records only the first missing name, so binding can go
    /// through every name and still report one.
    /// </summary>
    private static nint Symbol(nint library, string name, ref string? missing)
    {
        if (NativeLibrary.TryGetExport(library, name, out nint address))
        {
            return address;
        }
        missing ??= name;
        return 0;
    }

    private static nint StringToUtf8(string? text, List<nint> strings)
    {
        // Null becomes a null pointer with no allocation; each allocated pointer goes into strings
        // and must later be released with Marshal.FreeCoTaskMem.
        if (text == null)
        {
            return 0;
        }
        nint pointer = Marshal.StringToCoTaskMemUTF8(text);
        strings.Add(pointer);
        return pointer;
    }

    /// <summary>
    /// Booleans cross to native code as a single byte, 1 or 0.
    /// </summary>
    private static byte Flag(bool value) => (byte)(value ? 1 : 0);

    /// <summary>
    /// Zeroes a NUL-terminated UTF-8 string in place.
    /// </summary>
    private static unsafe void Wipe(nint utf8)
    {
        if (utf8 == 0)
        {
            return;
        }
        // Clears only the bytes before the first zero byte, because the buffer length is not
        // known.
        byte* bytes = (byte*)utf8;
        while (*bytes != 0)
        {
            *bytes++ = 0;
        }
    }

    /// <summary>
    /// Text maps a null pointer to an empty string, while OptionalText keeps it null.
    /// </summary>
    private static unsafe string Text(byte* utf8) =>
        utf8 == null ? "" : (Marshal.PtrToStringUTF8((nint)utf8) ?? "");

    private static unsafe string? OptionalText(byte* utf8) =>
        utf8 == null ? null : Marshal.PtrToStringUTF8((nint)utf8);

    private static IRdpEngineEvents? Events(nint user)
    {
        // A zero user value, or a handle whose target is not a Connection, yields null, and the
        // callbacks then do nothing.
        if (user == 0 || GCHandle.FromIntPtr(user).Target is not Connection connection)
        {
            return null;
        }
        return connection.Events;
    }

    private sealed partial class Connection : IRdpConnection
    {
        /// <summary>
        /// A normal GCHandle keeps the connection alive while its pointer value is in use; User
        /// exposes that value.
        /// </summary>
        private GCHandle _self;
        private nint _handle;
        private readonly object _gate = new();

        public Connection(RdpNative native, IRdpEngineEvents events)
        {
            Native = native;
            Events = events;
            _self = GCHandle.Alloc(this);
        }

        public RdpNative Native { get; }
        public IRdpEngineEvents Events { get; }
        public nint User => GCHandle.ToIntPtr(_self);

        /// <summary>
        /// Stores the native handle without taking the lock.
        /// </summary>
        public void Attach(nint handle) => _handle = handle;

        public void Release()
        {
            lock (_gate)
            {
                // The IsAllocated check under the lock makes a second Release harmless.
                if (_self.IsAllocated)
                {
                    _self.Free();
                }
            }
        }
    }

    // An event arrives on FreeRDP's own thread, and an exception may not cross this boundary.

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void OnConnected(nint user, int width, int height)
    {
        try { Events(user)?.Connected(width, height); } catch { }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe void OnDisconnected(nint user, uint error, byte* name, uint info, byte* infoText)
    {
        // Null name or info strings arrive as empty strings.
        try { Events(user)?.Disconnected(error, Text(name), info, Text(infoText)); } catch { }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void OnResized(nint user, int width, int height)
    {
        try { Events(user)?.Resized(width, height); } catch { }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe void OnPainted(nint user, byte* buffer, int stride, int width, int height, int x, int y, int w, int h)
    {
        // Forwards the native pixel pointer with its stride, frame size and changed rectangle, in
        // the same order as the frame buffer's Update parameters.
        try { Events(user)?.Painted((nint)buffer, stride, width, height, x, y, w, h); } catch { }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe void OnPointer(nint user, byte* rgba, int width, int height, int hotX, int hotY)
    {
        try { Events(user)?.Pointer((nint)rgba, width, height, hotX, hotY); } catch { }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe void OnClipboardText(nint user, byte* utf8)
    {
        // A null pointer drops the event, where Text would have delivered an empty string.
        try { if (utf8 != null) { Events(user)?.ClipboardText(Text(utf8)); } } catch { }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe void OnClipboardFiles(nint user, byte* uriList)
    {
        try { if (uriList != null) { Events(user)?.ClipboardFiles(Text(uriList)); } } catch { }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe int OnVerifyCertificate(nint user, byte* host, int port, byte* commonName, byte* subject, byte* issuer, byte* fingerprint, byte changed, byte mismatch)
    {
        try
        {
            // The native flags are bytes, and any nonzero value counts as true; with no
            // connection, or after an exception, the answer is 0.
            return Events(user)?.VerifyCertificate(Text(host), port, Text(commonName), Text(subject), Text(issuer), Text(fingerprint), changed != 0, mismatch != 0) ?? 0;
        }
        catch
        {
            return 0;
        }
    }
}
