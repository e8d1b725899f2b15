/*
 * Names the connection-file formats an import reads and the kinds of problem an import can report.
 */
namespace SolraZo.Core.Import;

public enum ImportFormat
{
    RemoteDesktopManager, // .rdm
    MRemoteNG,            // confCons.xml
    RdpFile,              // .rdp
    SshConfig,            // ~/.ssh/config
}

public enum ImportProblemKind
{
    Unreadable,
    NotRecognized,
    Empty,
    CannotDecrypt,
}
