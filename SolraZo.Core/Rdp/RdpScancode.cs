namespace SolraZo.Core.Rdp;


/// A physical key: its Set 1 scancode, and whether it was prefixed with E0.
public readonly record struct RdpScancode(byte Code, bool Extended);
