/*
 * Init-only session options: every flag defaults to true and SharedFolder to an empty string.
 */
namespace SolraZo.Core.Rdp;

/// <summary>
/// How a session behaves.
/// </summary>
public sealed record RdpSessionSettings
{
    public bool UnicodeInput { get; init; } = true;
    public bool ClientShortcuts { get; init; } = true;
    public bool FullResolution { get; init; } = true;
    public bool Sound { get; init; } = true;
    public string SharedFolder { get; init; } = "";
}
