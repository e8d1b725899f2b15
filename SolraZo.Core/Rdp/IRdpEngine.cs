/*
 * Defines the managed side of a FreeRDP session. IRdpEngine.Create builds an IRdpConnection from a
 * config and an event sink. Input goes in through the connection's methods, and the session
 * reports back through IRdpEngineEvents. The internal structs use sequential layout, so their
 * field order has to match the native structures they are passed to. Strings cross as IntPtr or
 * byte* and flags as byte, because unmanaged function pointers accept only blittable types such as
 * these.
 */
using System.Runtime.InteropServices;

namespace SolraZo.Core.Rdp;

/// <summary>
/// One FreeRDP session.
/// </summary>
public interface IRdpConnection
{
    bool Start();
    void Stop();
    void Free();

    void KeyScancode(byte code, bool extended, bool down);
    void KeyUnicode(ushort utf16Unit);
    void KeyPause();
    void MouseMove(int x, int y);
    void MouseButton(int button, bool down, int x, int y);
    void MouseWheel(int delta, bool horizontal, int x, int y);
    void FocusIn(bool capsLock, bool numLock);
    bool Resize(int width, int height, int scalePercent);
    void SetClipboard(string text, string uriList);
}

public interface IRdpEngine
{
    IRdpConnection Create(RdpEngineConfig config, IRdpEngineEvents events);
}

public interface IRdpEngineEvents
{
    void Connected(int width, int height);
    void Disconnected(uint error, string errorName, uint info, string infoText);
    void Resized(int width, int height);
    void Painted(IntPtr buffer, int stride, int width, int height, int x, int y, int w, int h);
    void Pointer(IntPtr rgba, int width, int height, int hotX, int hotY);
    void ClipboardText(string text);
    void ClipboardFiles(string uriList);

    /// <summary>
    /// The gateway flag tells the sink whether the credentials asked for are for the gateway or for
    /// the session.
    /// </summary>
    RdpCredentials Authenticate(string user, string domain, bool gateway);

    int VerifyCertificate(string host, int port,
        string? name, string? subject, string? issuer, string? fingerprint,
        bool changed, bool mismatch);
}

public enum RdpCertificateState { Unknown, Trusted, Changed }
public enum RdpPointerKind { Hidden, Default, Image }

/// <summary>
/// Holds three string pointers in declaration order, to be filled in answer to the Authenticate
/// callback.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal unsafe struct RdpbCredentials
{
    public IntPtr Username;
    public IntPtr Domain;
    public IntPtr Password;
}

[StructLayout(LayoutKind.Sequential)]
internal unsafe struct RdpbCallbacks
{
    /// <summary>
    /// Every callback in this table takes an IntPtr as its first parameter, matching this field.
    /// </summary>
    public IntPtr User;
    public delegate* unmanaged[Cdecl]<IntPtr, int, int, void> Connected;
    /// <summary>
    /// These native counterparts of the event methods carry text as byte* and flags as byte, not
    /// string or bool.
    /// </summary>
    public delegate* unmanaged[Cdecl]<IntPtr, uint, byte*, uint, byte*, void> Disconnected;
    public delegate* unmanaged[Cdecl]<IntPtr, int, int, void> Resized;
    public delegate* unmanaged[Cdecl]<IntPtr, byte*, int, int, int, int, int, int, int, void> Painted;
    public delegate* unmanaged[Cdecl]<IntPtr, byte*, int, int, int, int, void> Pointer;
    public delegate* unmanaged[Cdecl]<IntPtr, byte*, void> ClipboardText;
    public delegate* unmanaged[Cdecl]<IntPtr, byte*, void> ClipboardFiles;
    /// <summary>
    /// Fills the credentials through the pointer and returns a byte flag in place of the bool-less
    /// RdpCredentials result.
    /// </summary>
    public delegate* unmanaged[Cdecl]<IntPtr, byte*, byte*, byte, RdpbCredentials*, byte> Authenticate;
    /// <summary>
    /// The two trailing byte flags correspond to changed and mismatch, and the int result
    /// corresponds to VerifyCertificate's return value.
    /// </summary>
    public delegate* unmanaged[Cdecl]<IntPtr, byte*, int, byte*, byte*, byte*, byte*, byte, byte, int> VerifyCertificate;
}

/// <summary>
/// Mirrors the session settings for the native side. Text fields are pointers, and the on/off
/// options are single bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal unsafe struct RdpbConfig
{
    public IntPtr RdpFile;
    public IntPtr Host;
    public IntPtr Username;
    public IntPtr Password;
    public IntPtr ConfigPath;
    public int Width;
    public int Height;
    public int ScalePercent;
    public uint KeyboardLayout;
    public byte DynamicResolution;
    public byte Clipboard;
    public byte Audio;
    public IntPtr DriveName;
    public IntPtr DrivePath;
    public IntPtr GatewayUsername;
    public IntPtr GatewayPassword;
}
