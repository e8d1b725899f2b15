using System.Globalization;

namespace SolraZo.Core.Import;

/// <summary>Splits host:port out of a typed host, keeping bracketed IPv6 intact.</summary>
public static class HostPort
{
    /// <summary>The host and port; port 0 means the text carried none.</summary>
    public static (string Host, int Port) Split(string host)
    {
        host = host.Trim();
        // "[::1]:3389" gives ("::1", 3389) and "[::1]" gives ("::1", 0).
        if (host.StartsWith('['))
        {
            int close = host.IndexOf(']');
            if (close > 0)
            {
                string inside = host[1..close];
                string after = host[(close + 1)..];
                if (after.StartsWith(':') && int.TryParse(after[1..], NumberStyles.None,
                                                          CultureInfo.InvariantCulture, out int bracketed) &&
                    bracketed > 0 && bracketed < 65536)
                {
                    return (inside, bracketed);
                }
                // Text after the bracket that is not a valid port keeps the whole input as the
                // host, with port 0.
                return (after.Length == 0 ? inside : host, 0);
            }
        }
        int colon = host.LastIndexOf(':');
        // The split happens only when there is exactly one colon, so a bare "fe80::1" is left
        // whole. NumberStyles.None rejects signs and spaces, and the port must be between 1 and
        // 65535.
        if (colon > 0 && host.IndexOf(':') == colon &&
            int.TryParse(host[(colon + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out int explicitPort) &&
            explicitPort > 0 && explicitPort < 65536)
        {
            return (host[..colon], explicitPort);
        }
        return (host, 0);
    }

    /// <summary>The host as typed with a port put back, bracketed when it is an IPv6 address.</summary>
    public static string Join(string host, int port) =>
        host.Contains(':') && !host.StartsWith('[')
            ? $"[{host}]:{port.ToString(CultureInfo.InvariantCulture)}"
            : $"{host}:{port.ToString(CultureInfo.InvariantCulture)}";
}

/// <summary>One source that could not be read.</summary>
public sealed record ImportProblem(string Path, ImportProblemKind Kind);
