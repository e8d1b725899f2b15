/*
 * Declares shared contracts in three namespaces: a command runner that returns an exit code and
 * captured output, a runner for file tools, and the categories of VNC failure.
 */
namespace SolraZo.Core
{
    public delegate (int Code, string Output) CommandRunner(string program, IReadOnlyList<string> arguments);
}

namespace SolraZo.Core.Files
{
    public interface IToolRunner
    {
        Task<ToolResult> RunAsync(ToolCommand command, CancellationToken cancel = default);

        /// <summary>Starts the command interactively: inherited terminal, nothing captured.</summary>
        IToolProcess Start(ToolCommand command);
    }
}

namespace SolraZo.Core.Vnc
{
    public enum VncFailure { Unreachable, SignIn, Unsupported, Lost, Stopped }
}
