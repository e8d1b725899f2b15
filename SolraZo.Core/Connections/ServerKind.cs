/*
 * Categories for classifying a saved connection's host, each mapped to frame colours by
 * ServerKinds.Colors.
 */
namespace SolraZo.Core.Connections;

public enum ServerKind
{
    DomainController,
    File,
    Storage,
    Backup,
    Database,
    Print,
    Build,
    Management,
    Session,
    Desktop,
    Server,
    Terminal,
    Network,
    Hypervisor,
    Laptop,
    MacMini,
    Transfer,
}
