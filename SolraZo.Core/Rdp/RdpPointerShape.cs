/*
 * Describes a pointer image: its kind, optional RGBA pixels, size and hotspot.
 */
namespace SolraZo.Core.Rdp;

public sealed record RdpPointerShape(RdpPointerKind Kind, byte[]? Rgba = null,
    int Width = 0, int Height = 0, int HotX = 0, int HotY = 0);
