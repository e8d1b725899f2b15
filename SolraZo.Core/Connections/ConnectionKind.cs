/*
 * Lists the protocols a saved connection can use.
 */
namespace SolraZo.Core.Connections;

public enum ConnectionKind
{
    Rdp,
    Ssh,
    Telnet,
    Vnc,
    Sftp,
    Scp,
    Ftp,
}
