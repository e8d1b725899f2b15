using System;
using System.Collections.Generic;
using System.Linq;
using SolraZo.Core.Connections;

namespace SolraZo.Foundation;

public static class Remote
{
    /// <summary>
    /// The file extensions of connection files, with the dot: ".rdp", ".sshconn" and so on.
    /// </summary>
    public static IEnumerable<string> ConnectionExtensions =>
        Enum.GetValues<ConnectionKind>().Select(kind => "." + ConnectionKinds.FileExtension(kind));
}
