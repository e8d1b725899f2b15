/*
 * Binds the exports of a native RDP bridge library to unmanaged function pointers, then checks the
 * library's ABI version and struct sizes before reporting it usable. Create turns a config into
 * UTF-8 native strings and fills in the static callbacks. It passes them to the library with the
 * Connection's User value, then wipes and frees the strings once the call returns. A Connection
 * forwards input, resize and clipboard calls through the bound pointers to its handle, and Free
 * clears that handle so later calls see zero. Callbacks such as OnAuthenticate get their
 * Connection back from the user value through a GCHandle and ask its events.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace SolraZo.Core.Rdp;

internal sealed partial class RdpNative
{
    /// <summary>
    /// Binds every export of a loaded library. problem is null when all were found and the ABI
    /// matches, and otherwise says what is wrong, so Load can free the library and go on.
    /// </summary>
    private unsafe RdpNative(nint library, out string? problem)
    {
        // missing starts null and is passed by reference to every lookup, so all lookups run and
        // one check afterwards can tell whether any failed.
        string? missing = null;
        _abiVersion = (delegate* unmanaged[Cdecl]<uint>)Symbol(library, "rdpb_abi_version", ref missing);
        _freerdpVersion = (delegate* unmanaged[Cdecl]<byte*>)Symbol(library, "rdpb_freerdp_version", ref missing);
        _create = (delegate* unmanaged[Cdecl]<RdpbConfig*, RdpbCallbacks*, nint>)Symbol(library, "rdpb_create", ref missing);
        _start = (delegate* unmanaged[Cdecl]<nint, byte>)Symbol(library, "rdpb_start", ref missing);
        _stop = (delegate* unmanaged[Cdecl]<nint, void>)Symbol(library, "rdpb_stop", ref missing);
        _free = (delegate* unmanaged[Cdecl]<nint, void>)Symbol(library, "rdpb_free", ref missing);
        _credentialsSet = (delegate* unmanaged[Cdecl]<RdpbCredentials*, byte*, byte*, byte*, void>)Symbol(library, "rdpb_credentials_set", ref missing);
        _keyScancode = (delegate* unmanaged[Cdecl]<nint, byte, byte, byte, void>)Symbol(library, "rdpb_key_scancode", ref missing);
        _keyUnicode = (delegate* unmanaged[Cdecl]<nint, ushort, void>)Symbol(library, "rdpb_key_unicode", ref missing);
        _keyPause = (delegate* unmanaged[Cdecl]<nint, void>)Symbol(library, "rdpb_key_pause", ref missing);
        _mouseMove = (delegate* unmanaged[Cdecl]<nint, int, int, void>)Symbol(library, "rdpb_mouse_move", ref missing);
        _mouseButton = (delegate* unmanaged[Cdecl]<nint, int, byte, int, int, void>)Symbol(library, "rdpb_mouse_button", ref missing);
        _mouseWheel = (delegate* unmanaged[Cdecl]<nint, int, byte, int, int, void>)Symbol(library, "rdpb_mouse_wheel", ref missing);
        _focusIn = (delegate* unmanaged[Cdecl]<nint, byte, byte, void>)Symbol(library, "rdpb_focus_in", ref missing);
        _resize = (delegate* unmanaged[Cdecl]<nint, int, int, int, byte>)Symbol(library, "rdpb_resize", ref missing);
        _setClipboard = (delegate* unmanaged[Cdecl]<nint, byte*, byte*, void>)Symbol(library, "rdpb_set_clipboard", ref missing);
        // _freerdp gets a value before any early return, and gets the real version text only when
        // every check below passes.
        _freerdp = "";

        // Missing exports are reported before any bound pointer is called, the ABI query included.
        if (missing != null)
        {
            problem = "the export " + missing + " is missing";
            return;
        }
        // A library built for another ABI, or structs laid out differently here, would pass
        // pointers the other side misreads.
        uint abi = _abiVersion();
        if (abi != AbiVersion)
        {
            problem = "ABI version " + abi + " where " + AbiVersion + " is needed";
            return;
        }
        // Even a matching ABI number is refused if the struct sizes on this side differ from that
        // version's expected sizes.
        if (ActualCredentialsSize != CredentialsSize || ActualCallbacksSize != CallbacksSize || ActualConfigSize != ConfigSize)
        {
            problem = "struct sizes that differ from ABI version " + AbiVersion;
            return;
        }
        _freerdp = Text(_freerdpVersion());
        problem = null;
    }

    /// <summary>
    /// The library copies the config and the callbacks, so the strings are wiped and freed as soon
    /// as it returns. A library that refuses gives no connection, and the session reports it.
    /// </summary>
    public unsafe IRdpConnection Create(RdpEngineConfig config, IRdpEngineEvents events)
    {
        // The Connection is made first because its User value must go into the callbacks struct.
        Connection connection = new(this, events);
        // Each StringToUtf8 call is given this list, so the finally can release every allocation
        // whether _create succeeds, returns zero or throws.
        List<nint> strings = [];
        try
        {
            // native and callbacks are locals whose addresses are only used during the _create
            // call, which relies on the library copying them.
            RdpbConfig native = new()
            {
                RdpFile = StringToUtf8(config.RdpFilePath, strings),
                Host = StringToUtf8(config.Host, strings),
                Username = StringToUtf8(config.User, strings),
                Password = StringToUtf8(config.Password, strings),
                ConfigPath = StringToUtf8(config.ConfigFolder, strings),
                Width = config.Width,
                Height = config.Height,
                ScalePercent = config.ScalePercent,
                KeyboardLayout = config.KeyboardLayout,
                DynamicResolution = Flag(config.DynamicResolution),
                Clipboard = Flag(config.Clipboard),
                Audio = Flag(config.Sound),
                DriveName = StringToUtf8(config.DriveName, strings),
                DrivePath = StringToUtf8(config.DrivePath, strings),
                GatewayUsername = StringToUtf8(config.GatewayUser, strings),
                GatewayPassword = StringToUtf8(config.GatewayPassword, strings),
            };
            RdpbCallbacks callbacks = new()
            {
                User = connection.User,
                Connected = &OnConnected,
                Disconnected = &OnDisconnected,
                Resized = &OnResized,
                Painted = &OnPainted,
                Pointer = &OnPointer,
                ClipboardText = &OnClipboardText,
                ClipboardFiles = &OnClipboardFiles,
                Authenticate = &OnAuthenticate,
                VerifyCertificate = &OnVerifyCertificate,
            };
            nint handle = _create(&native, &callbacks);
            // A zero handle means the library refused, so the caller gets null despite the
            // non-nullable return type and must check for it.
            if (handle == 0)
            {
                connection.Release();
                return null!;
            }
            // The handle is attached only once it is known to be nonzero.
            connection.Attach(handle);
            return connection;
        }
        finally
        {
            FreeStrings(strings);
        }
    }

    /// <summary>
    /// Wipes and frees what StringToUtf8 allocated.
    /// </summary>
    private static void FreeStrings(List<nint> strings)
    {
        // Each string is wiped before it is freed, so passwords do not stay in released memory.
        foreach (nint pointer in strings)
        {
            Wipe(pointer);
            Marshal.FreeCoTaskMem(pointer);
        }
        // Clearing the list means a second FreeStrings on it frees nothing again.
        strings.Clear();
    }

    private sealed partial class Connection
    {
        /// <summary>
        /// The native side returns a byte, and any nonzero value counts as success.
        /// </summary>
        public unsafe bool Start() => Native._start(_handle) != 0;

        public unsafe void Stop() => Native._stop(_handle);

        /// <summary>
        /// The library joins its thread here, so no callback can use the handle once it is
        /// released. A second Free does nothing.
        /// </summary>
        public unsafe void Free()
        {
            nint handle;
            // The handle is taken and zeroed under _gate, so only one caller of Free ever gets the
            // nonzero handle and calls _free.
            lock (_gate)
            {
                handle = _handle;
                _handle = 0;
            }
            if (handle != 0)
            {
                Native._free(handle);
            }
            // Release runs even when the handle was already zero.
            Release();
        }

        /// <summary>
        /// Flag turns each bool into the byte the native function takes.
        /// </summary>
        public unsafe void KeyScancode(byte code, bool extended, bool down) =>
            Native._keyScancode(_handle, code, Flag(extended), Flag(down));

        public unsafe void KeyUnicode(ushort utf16Unit) => Native._keyUnicode(_handle, utf16Unit);

        public unsafe void KeyPause() => Native._keyPause(_handle);

        public unsafe void MouseMove(int x, int y) => Native._mouseMove(_handle, x, y);

        public unsafe void MouseButton(int button, bool down, int x, int y) =>
            Native._mouseButton(_handle, button, Flag(down), x, y);

        public unsafe void MouseWheel(int delta, bool horizontal, int x, int y) =>
            Native._mouseWheel(_handle, delta, Flag(horizontal), x, y);

        public unsafe void FocusIn(bool capsLock, bool numLock) => Native._focusIn(_handle, Flag(capsLock), Flag(numLock));

        public unsafe bool Resize(int width, int height, int scalePercent) =>
            Native._resize(_handle, width, height, scalePercent) != 0;

        /// <summary>
        /// Either may be null; the library copies what it is given.
        /// </summary>
        public unsafe void SetClipboard(string? text, string? uriList)
        {
            // The strings live only for the call, since the library copies what it is given.
            List<nint> strings = [];
            try
            {
                Native._setClipboard(_handle, (byte*)StringToUtf8(text, strings), (byte*)StringToUtf8(uriList, strings));
            }
            finally
            {
                FreeStrings(strings);
            }
        }
    }

    /// <summary>
    /// The answer is handed to the library through its own copy function, so the managed copies
    /// can be wiped at once. 0 means no credentials: cancelled, or no events to ask.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe byte OnAuthenticate(nint user, byte* username, byte* domain, byte gateway, RdpbCredentials* credentials)
    {
        // No exception may leave an UnmanagedCallersOnly method, so any failure, including one
        // thrown by the events, is answered as no credentials.
        try
        {
            // user is a GCHandle to the Connection, so a zero value, a null credentials pointer or
            // a freed or different target all give 0.
            if (user == 0 || credentials == null || GCHandle.FromIntPtr(user).Target is not Connection connection)
            {
                return 0;
            }
            // The gateway byte is read as true for any nonzero value.
            RdpCredentials? answer = connection.Events.Authenticate(Text(username), Text(domain), gateway != 0);
            if (answer is null)
            {
                return 0;
            }
            List<nint> strings = [];
            try
            {
                // The library's copy function fills its own credentials struct, so the UTF-8
                // copies made here can be wiped right after.
                connection.Native._credentialsSet(credentials,
                    (byte*)StringToUtf8(answer.User, strings),
                    (byte*)StringToUtf8(answer.Domain, strings),
                    (byte*)StringToUtf8(answer.Password, strings));
            }
            finally
            {
                FreeStrings(strings);
            }
            // 1 is returned only after the credentials were handed over without an exception.
            return 1;
        }
        catch
        {
            return 0;
        }
    }
}
