/*
 * Walks one connection through a ConnectionStore over a temporary location: create, save under a
 * new name, add a folder, move, duplicate and delete into a HomeTrash. Also checks how the trash
 * names an entry whose name is already taken in its files folder.
 */
using SolraZo.Core.Connections;

namespace SolraZo.Core.Tests.Connections;

public class ConnectionStoreTests
{
    [Fact]
    public void StoreCreatesRenamesMovesDuplicatesAndDeletesIntoTheTrash()
    {
        using var temp = new TempFolder();
        var root = Path.Combine(temp.Path, "location");
        Directory.CreateDirectory(root);
        using var store = new ConnectionStore([new Location("Test", root)], new HomeTrash(Path.Combine(temp.Path, "trash")));

        var id = store.CreateConnection("Test", ConnectionKind.Ssh);
        Assert.NotNull(id);
        var created = store.Connection(id!)!;
        Assert.Equal("New Connection", created.Name);

        // Saving under a new name renames the file to that name plus the kind's extension, so the
        // old path is gone.
        var renamed = store.Save(store.Draft(created)! with { Name = "switch", Host = "192.0.2.1" }, created);
        Assert.Equal(Path.Combine(root, "switch.sshconn"), renamed);
        Assert.False(File.Exists(id));

        var folder = store.AddFolder("Network", "Test");
        // AddFolder returns the location name and the folder joined with a slash.
        Assert.Equal("Test/Network", folder);
        store.Move([renamed!], folder!);
        var moved = Path.Combine(root, "Network", "switch.sshconn");
        Assert.True(File.Exists(moved));

        var copy = store.Duplicate(store.Connection(moved)!);
        Assert.NotNull(copy);
        Assert.Equal("192.0.2.1", store.Connection(copy!)!.Host);

        store.Delete([moved]);
        Assert.False(File.Exists(moved));
        // The deleted file lands in the trash's files folder under its own name.
        Assert.True(File.Exists(Path.Combine(temp.Path, "trash", "files", "switch.sshconn")));
        // Only the duplicate is left.
        Assert.Single(store.Connections);
    }

    /// <summary>An entry in files/ without a record keeps its name, and no record is left that describes it.</summary>
    [Fact]
    public void TheTrashLeavesNoRecordForAnEntryItDidNotPutThere()
    {
        using var temp = new TempFolder();
        var trash = Path.Combine(temp.Path, "trash");
        temp.File("trash/files/switch.rdp", "older");

        // files/ already holds a switch.rdp without a record, so this entry is the second of that
        // name.
        new HomeTrash(trash).Move(temp.File("switch.rdp", "newer"));

        // Only the moved entry gets a record, and both it and the file carry " 2" before the
        // extension.
        Assert.Equal(["switch 2.rdp.trashinfo"], Directory.GetFiles(Path.Combine(trash, "info")).Select(Path.GetFileName));
        Assert.Equal("newer", File.ReadAllText(Path.Combine(trash, "files", "switch 2.rdp")));
    }
}
