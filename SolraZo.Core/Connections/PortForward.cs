/*
 * Describes one SSH port forward and builds the option and argument an ssh command line takes for
 * it. IsUsable checks ports and names first; a dynamic forward needs only a listen port and an
 * optional bind address.
 */
namespace SolraZo.Core.Connections;

public sealed record PortForward(
    PortForwardType Type,
    int ListenPort,
    string DestinationHost = "",
    int DestinationPort = 0,
    string BindAddress = "")
{
    /// <summary>
    /// Any type other than Remote or Dynamic is written as "local", the same fallback SshOption
    /// uses.
    /// </summary>
    public static string TypeName(PortForwardType type) => type switch
    {
        PortForwardType.Remote => "remote",
        PortForwardType.Dynamic => "dynamic",
        _ => "local",
    };

    /// <summary>
    /// Case and surrounding spaces are ignored; an unknown name gives null.
    /// </summary>
    public static PortForwardType? ParseType(string name) => name.Trim().ToLowerInvariant() switch
    {
        "local" => PortForwardType.Local,
        "remote" => PortForwardType.Remote,
        "dynamic" => PortForwardType.Dynamic,
        _ => null,
    };

    private static bool IsPort(int port) => port is > 0 and <= 65535;

    private static bool IsName(string name) =>
        name.Length > 0 && !name.StartsWith('-') &&
        !name.Any(c => char.IsWhiteSpace(c) || char.IsControl(c) || c is '/' or '@');

    public bool IsUsable => IsPort(ListenPort) &&
        (BindAddress.Trim().Length == 0 || IsName(BindAddress.Trim())) &&
        (Type == PortForwardType.Dynamic || (IsName(DestinationHost.Trim()) && IsPort(DestinationPort)));

    public string SshOption => Type switch
    {
        PortForwardType.Remote => "-R",
        PortForwardType.Dynamic => "-D",
        _ => "-L",
    };

    public string SshArgument
    {
        get
        {
            // An IPv6 address such as ::1 holds colons, so it becomes [::1] to stay apart from the
            // port.
            static string Address(string host) => host.Contains(':') && !host.StartsWith('[') ? "[" + host + "]" : host;

            var listen = ListenPort.ToString(System.Globalization.CultureInfo.InvariantCulture);
            var bind = BindAddress.Trim();
            var source = bind.Length > 0 ? Address(bind) + ":" + listen : listen;
            // Example: Local, listen 8080, destination db:5432 gives "8080:db:5432".
            return Type == PortForwardType.Dynamic
                ? source
                : source + ":" + Address(DestinationHost.Trim()) + ":" +
                  DestinationPort.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
