/*
 * Chooses the engine by connection kind: FTP gets an FtpFileEngine, any other kind an
 * SshFileEngine, both sharing one runner.
 */
using System;
using SolraZo.Core.Connections;
using SolraZo.Core.Sessions;

namespace SolraZo.Core.Files;

/// <summary>
/// Picks the engine for a connection.
/// </summary>
public static class FileEngines
{
    public static IFileEngine Create(FileConnection connection, ISessionHost host, IToolRunner? runner = null, string? askpassExecutable = null)
    {
        runner ??= new ProcessToolRunner();
        // Askpass falls back to this process's own executable path.
        return connection.Kind == ConnectionKind.Ftp
            ? new FtpFileEngine(connection, host, runner, askpassExecutable ?? Environment.ProcessPath)
            : new SshFileEngine(connection, host, runner, askpassExecutable ?? Environment.ProcessPath);
    }
}
