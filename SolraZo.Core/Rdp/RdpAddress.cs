namespace SolraZo.Core.Rdp;

using System.Globalization;

/// Splitting an RDP target into host and port - IPv6-aware, where a naive split at the last colon is not.
/// Takes host[:port], [ipv6][:port] and a bare IPv6.
public static class RdpAddress
{
    public const int DefaultPort = 3389;

    /// Host and port, split at a colon outside the [] brackets IPv6 requires - colons inside them belong to the host.
    /// A port that does not parse is ignored whole, rather than mangling the host.
    public static (string Host, int Port) Parse(string address, int fallback = DefaultPort)
    {
        var value = address.Trim([' ', '\t']);

        if (value.StartsWith('['))
        {
            // "[::1]:3390" gives "::1" and 3390. Anything after "]" that is not a valid ":port"
            // uses the fallback.
            if (value.IndexOf(']') is var bracket and > 0)
                return (value[1..bracket], value[(bracket + 1)..] is var rest && rest.StartsWith(':') && Port(rest[1..]) is { } bracketPort ? bracketPort : fallback);

            // With no closing bracket, the host is everything after "[".
            return (value[1..], fallback);
        }

        // Only a lone colon separates a port. "fe80::1" and "host:abc" are kept whole with the
        // fallback.
        return value.IndexOf(':') is var colon and >= 0 && colon == value.LastIndexOf(':') && Port(value[(colon + 1)..]) is { } port ? (value[..colon], port) : (value, fallback);
    }

    /// A target's host and port as one string, bracketing an IPv6 host.
    public static string Format(string host, int port) => (host.Contains(':') ? "[" + host + "]" : host) + ":" + port.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// NumberStyles.None rejects signs and spaces, so "+80" fails, and so do 0 and anything above
    /// 65535.
    /// </summary>
    static int? Port(string text) => int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var port) && port > 0 && port <= 65535 ? port : null;
}
