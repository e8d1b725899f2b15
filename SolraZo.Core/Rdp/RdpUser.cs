namespace SolraZo.Core.Rdp;

using System.Linq;

/// The Username line: what mstsc's [domain\]username form reduces to once it is opened.
public static class RdpUser
{
    /// The username and domain a login line reduces to.
    public static (string UserName, string? Domain) Split(string user)
    {
        // The split is at the first backslash, so "A\B\c" gives user "B\c" and domain "A".
        // "\alice" gives an empty domain, not null.
        if (user.IndexOf('\\') is var index and >= 0)
            return (user[(index + 1)..], user[..index]);

        return (user, null);
    }

    /// The login line for a username and domain, in the form Split reads; an empty part is left out.
    public static string Join(string user, string? domain)
    {
        // Join("alice", "DOM") gives "DOM\alice". A null or empty domain gives just "alice".
        return string.Join(@"\", new[] { domain, user }.Where(part => !string.IsNullOrEmpty(part)));
    }

    /// The key a saved login is stored under: its login line, case- and padding-insensitively.
    public static string PasswordKey(string user) => user.Trim([' ', '\t']).ToLowerInvariant();
}

/// The desktop size and scale a session is given for a window.
public static class RdpDesktopSize
{
    public const int MinimumResizeWidth = 320;
    public const int MinimumResizeHeight = 240;

    /// The desktop dimensions and scale for a window of pixelWidth by pixelHeight at a scale percentage, clamped to 100-500.
    /// At full resolution the pixels are kept and the scale passed on; otherwise the dimensions are divided by the scale and the scale given as 100.
    /// The width is kept even.
    public static (int Width, int Height, int Scale) For(int pixelWidth, int pixelHeight, int scalePercent, bool fullResolution)
    {
        // Clamping keeps the divisor at 100 or more, so a zero or negative percentage cannot
        // divide by zero.
        var scale = Math.Clamp(scalePercent, 100, 500);
        var width = fullResolution
            ? pixelWidth
            : pixelWidth * 100 / scale;
        var height = fullResolution
            ? pixelHeight
            : pixelHeight * 100 / scale;

        // Clearing the low bit evens the width: 1441 becomes 1440. The height may stay odd.
        return (width & ~1, height, fullResolution ? scale : 100);
    }

    /// The dimensions the session starts its desktop at - For, raised to at least 640 by 400.
    public static (int Width, int Height, int Scale) ForStart(int pixelWidth, int pixelHeight, int scalePercent, bool fullResolution)
    {
        var (width, height, scale) = For(pixelWidth, pixelHeight, scalePercent, fullResolution);

        // For example, 600 by 300 becomes 640 by 400. The scale is passed through unchanged.
        return (Math.Max(width, 640) & ~1, Math.Max(height, 400), scale);
    }
}
