/*
 * Checks ImportSet against four formats read in one call: an mRemoteNG file, a Remote Desktop
 * Manager export, an .rdp file and an SSH config. It then writes the entries into a
 * ConnectionStore with their passwords saved to a MemorySecretStore. It reads them again to check
 * that every entry is marked a duplicate of the store. A second test shows that a protected
 * mRemoteNG file keeps its passwords hidden until the right password unlocks it.
 */
using SolraZo.Core.Connections;
using SolraZo.Core.Import;
using SolraZo.Core.Secrets;

namespace SolraZo.Core.Tests.Import;

public class ImportTests
{
    /// <summary>
    /// Builds an mRemoteNG file whose passwords are encrypted with the given password. With
    /// protect, the root also carries the encrypted check text.
    /// </summary>
    static string MRemoteNg(string password, bool protect)
    {
        // Uses the same engine, mode and iteration count that the root's attributes declare.
        var cipher = MRemoteNgCipher.Aead("AES", "GCM", 1000)!;
        var locked = protect ? $" Protected=\"{cipher.Encrypt("ThisIsProtected", password)}\"" : "";
        return $"""
            <?xml version="1.0" encoding="utf-8"?>
            <mrng:Connections xmlns:mrng="http://mremoteng.org" Name="Connections" EncryptionEngine="AES" BlockCipherMode="GCM" KdfIterations="1000" FullFileEncryption="false"{locked} ConfVersion="2.7">
              <Node Name="Servers" Type="Container">
                <Node Name="dc01" Type="Connection" Protocol="RDP" Hostname="dc01.example.com" Port="3389" Username="alex" Domain="EXAMPLE" Password="{cipher.Encrypt("s3cret", password)}" />
                <Node Name="switch" Type="Connection" Protocol="SSH2" Hostname="192.0.2.2" Port="2222" Username="admin" Password="" />
              </Node>
            </mrng:Connections>
            """;
    }

    [Fact]
    public async Task EachFormatIsReadAndWrittenWithItsPasswords()
    {
        using var temp = new TempFolder();
        string[] files =
        [
            temp.File("confCons.xml", MRemoteNg(MRemoteNgCipher.DefaultPassword, false)),
            temp.File("export.rdm", """
                <?xml version="1.0"?>
                <RDMExport><Connections>
                  <Connection><ConnectionType>Group</ConnectionType><Name>Lab</Name><Group>Lab</Group></Connection>
                  <Connection><ConnectionType>SSHShell</ConnectionType><Name>runner</Name><Group>Lab</Group>
                    <Terminal><Host>runner.example.com</Host><Username>root</Username></Terminal></Connection>
                </Connections></RDMExport>
                """),
            temp.File("files.rdp", "full address:s:files.example.com\r\nusername:s:EXAMPLE\\alex\r\n"),
            temp.File("config", "Host web\n  HostName web.example.com\n  User deploy\n  Port 2200\nHost *\n  User nobody\n"),
        ];
        var set = ImportSet.Read(files, temp.Path);
        Assert.Empty(set.Problems);
        Assert.Equal([ImportFormat.MRemoteNG, ImportFormat.RemoteDesktopManager, ImportFormat.RdpFile, ImportFormat.SshConfig], set.Formats);
        // The Domain and Username attributes combine into one user with a backslash, and the
        // container becomes the folder.
        Assert.Contains(set.Entries, e => e is { Name: "dc01", Kind: ConnectionKind.Rdp, User: "EXAMPLE\\alex", Password: "s3cret", Folder: "Servers" });
        Assert.Contains(set.Entries, e => e is { Name: "switch", Kind: ConnectionKind.Ssh, Port: 2222 });
        Assert.Contains(set.Entries, e => e is { Name: "runner", Kind: ConnectionKind.Ssh, Host: "runner.example.com", Folder: "Lab" });
        Assert.Contains(set.Entries, e => e is { Name: "files", Kind: ConnectionKind.Rdp, Host: "files.example.com" });
        Assert.Contains(set.Entries, e => e is { Name: "web", Host: "web.example.com", User: "deploy", Port: 2200 });

        var root = Path.Combine(temp.Path, "location");
        Directory.CreateDirectory(root);
        using var store = new ConnectionStore([new Location("Imported", root)]);
        var secrets = new MemorySecretStore(true);
        set.SelectDefaults();
        var outcome = await set.WriteAsync(store, "Imported", secrets);
        Assert.Empty(outcome.Errors);
        // Five entries: dc01, switch, runner, files and web. The Servers container and the Lab
        // group become folders.
        Assert.Equal(5, outcome.Imported);
        Assert.True(File.Exists(Path.Combine(root, "Servers", "dc01.rdp")));
        Assert.True(File.Exists(Path.Combine(root, "Lab", "runner.sshconn")));
        // Only dc01 has a password; switch's is empty.
        Assert.Equal(1, outcome.PasswordsSaved);
        // The secret is found under the user name in lower case.
        Assert.Equal("s3cret", secrets.Get("example\\alex"));

        // Imported again, every entry is now a duplicate of what the store holds.
        set = ImportSet.Read(files, temp.Path);
        // Compared with what the store now holds.
        set.MarkDuplicates(store.Connections);
        Assert.All(set.Entries, e => Assert.Equal(ImportDuplicate.Existing, e.Duplicate));
    }

    [Fact]
    public void EncryptedMRemoteNgFileOpensOnlyWithItsPassword()
    {
        using var temp = new TempFolder();
        var set = ImportSet.Read([temp.File("confCons.xml", MRemoteNg("letmein", true))], temp.Path);
        Assert.True(set.IsLocked);
        // The password stays null while the file is locked.
        Assert.Null(set.Entries.Single(e => e.Name == "dc01").Password);
        // A wrong password leaves the file locked.
        Assert.False(set.Unlock("wrong"));
        Assert.True(set.Unlock("letmein"));
        Assert.Equal("s3cret", set.Entries.Single(e => e.Name == "dc01").Password);
    }
}
