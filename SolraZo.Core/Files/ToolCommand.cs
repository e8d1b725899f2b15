/*
 * Describes one tool run: executable and arguments, environment variables to set or remove, and
 * optional standard input text.
 */
namespace SolraZo.Core.Files;

public sealed record ToolCommand(string Executable, IReadOnlyList<string> Arguments) {
    public IReadOnlyDictionary<string, string> Environment { get; init; } = new Dictionary<string, string>();
    public IReadOnlyList<string> RemoveEnvironment { get; init; } = [];
    public string? Input { get; init; }

    public override string ToString() => Executable + " " + string.Join(" ", Arguments);
}
