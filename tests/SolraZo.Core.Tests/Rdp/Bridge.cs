using System.Runtime.InteropServices;
using SolraZo.Core.Rdp;

namespace SolraZo.Core.Tests.Rdp;

/// <summary>
/// The stand-in bridge library of stubs/rdpbridge as the RDP tests of both projects use it: the one
/// password it accepts, set as its RDPBRIDGE_PASSWORD on first use, and the desktop it paints.
/// </summary>
internal static class Bridge
{
    public static readonly string Password = Set("szpass");

    [DllImport("libc", EntryPoint = "setenv")]
    private static extern int SetNativeEnvironment(string name, string value, int overwrite);

    // The native environment, which the library reads; Environment.SetEnvironmentVariable does not reach it.
    private static string Set(string password)
    {
        SetNativeEnvironment("RDPBRIDGE_PASSWORD", password, 1);
        return password;
    }

    /// <summary>One pixel of the desktop as B, G, R.</summary>
    public static unsafe (byte B, byte G, byte R) Pixel(RdpSession session, int x, int y)
    {
        (int width, int height) = session.Frames.Size;
        byte[] frame = new byte[width * height * 4];
        session.Frames.Invalidate();
        fixed (byte* bytes = frame)
        {
            session.Frames.Flush((nint)bytes, width * 4, width, height, []);
        }
        int at = (y * width + x) * 4;
        return (frame[at], frame[at + 1], frame[at + 2]);
    }
}
