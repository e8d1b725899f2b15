/*
 * Checks that an RdpFile writes back the exact bytes it read, and that Set changes only the named
 * values while keeping unknown lines. Checks that ConnectionFile writes JSON in a fixed layout.
 * Checks that every ConnectionKind maps to its file extension and back, whatever the case.
 */
using System.Text;
using SolraZo.Core.Connections;

namespace SolraZo.Core.Tests.Connections;

public class ConnectionFileTests
{
    [Fact]
    public void RdpFileKeepsUnknownLinesAndChangesOnlyTheValueSet()
    {
        var source = "full address:s:server1.example.com\r\nwinposstr:s:0,1,0,0,800,600\r\nusername:s:alex\r\n";
        var file = new RdpFile(Encoding.UTF8.GetBytes(source));
        // Unchanged, the file writes back byte for byte, including its line endings.
        Assert.Equal(source, Encoding.UTF8.GetString(file.ToBytes()));

        file.Set("username", "EXAMPLE\\kim");
        file.Set("screen mode id", 2);
        var again = new RdpFile(file.ToBytes());
        Assert.Equal("EXAMPLE\\kim", again.String("username"));
        Assert.Equal(2, again.Int("screen mode id"));
        Assert.Contains("winposstr:s:0,1,0,0,800,600", Encoding.UTF8.GetString(again.ToBytes()));
    }

    [Fact]
    public void JsonConnectionIsWrittenInTheSharedLayout()
    {
        var file = new ConnectionFile(Encoding.UTF8.GetBytes("{\"host\":\"a.example.com\",\"note\":\"x\",\"tags\":[1,\"b/c\"]}")) { User = "root" };
        // The layout uses two-space indents, " : " between key and value and \n line endings. Keys
        // keep their order, the added user comes last, and "b/c" is written without escaping the
        // slash.
        Assert.Equal("{\n  \"host\" : \"a.example.com\",\n  \"note\" : \"x\",\n  \"tags\" : [\n    1,\n    \"b/c\"\n  ],\n  \"user\" : \"root\"\n}",
            Encoding.UTF8.GetString(file.ToBytes()));
    }

    [Fact]
    public void KindsMapToTheirExtensionsAndBack()
    {
        foreach (var kind in Enum.GetValues<ConnectionKind>())
            Assert.Equal(kind, ConnectionKinds.FromExtension("." + ConnectionKinds.FileExtension(kind).ToUpperInvariant()));
        Assert.Equal("sshconn", ConnectionKinds.FileExtension(ConnectionKind.Ssh));
        Assert.Null(ConnectionKinds.FromExtension(".txt"));
    }
}
