using System.IO;
using SolraZo.Core.Connections;
using SolraZo.Foundation;

namespace SolraZo.Shell;

/// <summary>
/// A location of its own to put in when a copy of the app has nothing else in it.
///
/// Without it a new copy opens to an empty window. This writes a few sample connections and adds
/// their folder as the only location, once.
/// </summary>
public static class SampleLocation
{
    /// <summary>
    /// Adds the sample location when no location is configured yet, and does nothing after that.
    /// </summary>
    public static void Ensure(string root, bool create = true)
    {
        // Any configured location means nothing is written and nothing changes.
        if (Preferences.Shared.Locations.Count > 0)
            return;
        // With create false, an empty list stays empty.
        if (!create)
            return;

        var folder = Path.Combine(root, "Connections");
        // This also creates the Connections and Office folders, and does nothing for folders that
        // already exist.
        Directory.CreateDirectory(Path.Combine(folder, "Office", "Network"));
        Directory.CreateDirectory(Path.Combine(folder, "Lab"));

        // RDP samples use the RDP file format; all others go through ConnectionFile with their
        // kind's default port.
        void saveRdp(string path, string host, string user)
        {
            var file = new RdpFile();
            new ConnectionDraft { Host = host, User = user }.ApplyTo(file);
            file.Write(Path.Combine(folder, path));
        }

        void save(string path, ConnectionKind kind, string host, string user = "")
        {
            var file = new ConnectionFile();
            new ConnectionDraft
            {
                Kind = kind,
                Host = host,
                User = user,
                Port = ConnectionKinds.DefaultPort(kind),
            }.ApplyTo(file);
            file.Write(Path.Combine(folder, path));
        }

        // Hosts are in the documentation ranges.
        saveRdp("Office/dc01.rdp", "dc01.example.com", "EXAMPLE\\alex");
        saveRdp("Office/file server.rdp", "files.example.com", "EXAMPLE\\alex");
        saveRdp("Office/sql 2.rdp", "192.0.2.20", "EXAMPLE\\alex");
        save("Office/Network/core switch.sshconn", ConnectionKind.Ssh, "192.0.2.2", user: "admin");
        save("Office/Network/old switch.telnetconn", ConnectionKind.Telnet, "192.0.2.3");
        save("Lab/build runner.sshconn", ConnectionKind.Ssh, "runner.example.com", user: "root");
        save("Lab/Mac mini.vncconn", ConnectionKind.Vnc, "mini.example.com", user: "alex");
        save("Lab/uploads.sftpconn", ConnectionKind.Sftp, "files.example.com", user: "alex");
        save("Lab/archive.ftpconn", ConnectionKind.Ftp, "ftp.example.com");

        // The location is set only after every file is written.
        Preferences.Shared.Locations = [new Location("Connections", folder)];
        // These paths start with the location's name, so they must match the name given above.
        Preferences.Shared.ExpandedFolders = ["Connections", "Connections/Office"];
    }
}
