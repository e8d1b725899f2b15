using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Platform;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using SolraZo.Core.Connections;
using SolraZo.Core.Files;
using SolraZo.Core.Sessions;
using SolraZo.Foundation;
using SolraZo.Resources;
using SolraZo.Sessions.Files;
using SolraZo.Views;

namespace SolraZo.Tests.Files;

/// <summary>
/// The file session jobs through the main window: SFTP and SCP against .ci/servers/ssh.sh
/// (127.0.0.1:2222) and FTP against .ci/servers/ftp.sh (127.0.0.1:2121), as szuser / szpass.
/// The file and folder pickers answer with the paths the test chose.
/// </summary>
public class FileTests
{
    private const string Host = "127.0.0.1", User = "szuser", Password = "szpass";
    private static readonly string PasswordKey = ConnectionFile.PasswordKey(User, Host);

    /// <summary>
    /// The system's file and folder pickers, as a person would answer them: with <see cref="Next"/>.
    /// A proxy, since Avalonia keeps IStorageProvider for itself to implement.
    /// </summary>
    public class Picker : DispatchProxy, IStorageProviderFactory
    {
        public static readonly Picker Shared = new();
        public static string[] Next = [];

        static Picker() => ((dynamic)typeof(AvaloniaLocator).GetProperty("CurrentMutable")!.GetValue(null)!)
            .Bind<IStorageProviderFactory>().ToConstant<IStorageProviderFactory>(Shared);

        public IStorageProvider CreateProvider(TopLevel topLevel) => Create<IStorageProvider, Picker>();

        private static IReadOnlyList<T> Chosen<T>(string type, Func<string, FileSystemInfo> info) => [.. Next.Select(path =>
            (T)Activator.CreateInstance(typeof(IStorageProvider).Assembly.GetType("Avalonia.Platform.Storage.FileIO.Bcl" + type)!, info(path))!)];

        protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name switch
        {
            "get_CanOpen" or "get_CanPickFolder" => true,
            "OpenFilePickerAsync" => Task.FromResult(Chosen<IStorageFile>("StorageFile", path => new FileInfo(path))),
            "OpenFolderPickerAsync" => Task.FromResult(Chosen<IStorageFolder>("StorageFolder", path => new DirectoryInfo(path))),
            _ => throw new NotSupportedException(method.Name),
        };
    }

    /// <summary>
    /// Every listed action on one connection, in a new folder under the session's home: new folder,
    /// open it, upload files and a folder, rename, reload, download here and to a chosen folder,
    /// home, enclosing folder, and delete with its confirmation.
    /// </summary>
    /// <param name="serverHome">Where the session's home is on this machine, to change it behind the app's back.</param>
    private static async Task EveryAction(ConnectionKind kind, int port, string home, string serverHome, string saved = Password, Func<Task>? signIn = null)
    {
        var root = Harness.NewRoot();
        var local = Directory.CreateDirectory(Path.Combine(root, "local")).FullName;
        string tag = "sz-" + Guid.NewGuid().ToString("N")[..8], file = tag + ".txt", renamed = tag + "-renamed.txt";
        File.WriteAllText(Path.Combine(local, file), "hello");
        Directory.CreateDirectory(Path.Combine(local, "pics"));
        File.WriteAllText(Path.Combine(local, "pics", "one.txt"), "one");
        var path = Person.Save(root, "files." + ConnectionKinds.FileExtension(kind), Host, port, User);
        _ = Picker.Shared;
        var window = Harness.Window(root);
        await App.Secrets.SetAsync(PasswordKey, saved);
        var view = Person.Open<FileSessionView>(window, path);
        if (signIn is not null) await signIn();
        await Person.Until(view, SessionStatus.Connected);

        var panel = view.View;
        var list = panel.GetVisualDescendants().OfType<ListBox>().Single();
        var shown = panel.GetVisualDescendants().OfType<PathTextBlock>().Single();
        var busy = ((Panel)panel.GetVisualDescendants().OfType<ProgressBar>().Single().Parent!).Children.OfType<TextBlock>().Single();
        var progress = new List<string>();
        busy.PropertyChanged += (_, e) => { if (e.Property == TextBlock.TextProperty && busy.Text is { Length: > 0 } text) progress.Add(text); };
        IEnumerable<RemoteItem> Items() => list.ItemsSource as IEnumerable<RemoteItem> ?? [];
        RemoteItem? Item(string name) => Items().FirstOrDefault(i => i.Name == name);
        bool Says(string text) => panel.GetVisualDescendants().OfType<TextBlock>().Any(t => t.IsEffectivelyVisible && t.Text == text);
        Task In(string folder, string name) => Person.Until(() => shown.Path == folder && Item(name) is not null, name + " in " + folder);
        // A click on the row, which selects it and takes the keyboard; never where the last one
        // was, which would make it a double click.
        var clicks = 0;
        async Task Select(string name)
        {
            Control? row = null;
            await Person.Until(() => (row = list.ContainerFromItem(Item(name)!)) is { Bounds.Height: > 0 }, name + "'s row");
            var middle = row!.TranslatePoint(new Point(20 + 40 * (clicks++ % 2), row.Bounds.Height / 2), window)!.Value;
            window.MouseDown(middle, MouseButton.Left);
            window.MouseUp(middle, MouseButton.Left);
            Assert.Equal(name, Assert.Single(list.SelectedItems!.OfType<RemoteItem>()).Name);
        }
        async Task Enter(string name)
        {
            await Select(name);
            window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        }
        async Task Answer(string button, string? text = null)
        {
            var dialog = await Person.Dialog(button);
            if (text is not null) Person.Fill(dialog, text);
            Person.Press(dialog, button);
        }

        await Person.Until(() => shown.Path == home, "the home folder listed");
        Person.Press(panel, Strings.Files_NewFolder);
        await Answer(Strings.Files_OK, tag);
        await In(home, tag);
        Assert.True(Item(tag)!.IsFolder);
        string folder = RemotePaths.Join(home, tag);
        await Enter(tag);
        await Person.Until(() => shown.Path == folder && Says(Strings.Files_Empty), "the new folder, empty");

        Picker.Next = [Path.Combine(local, file)];
        Person.Press(panel, Strings.Files_Upload);
        await In(folder, file);
        Assert.Equal(5, Item(file)!.Size);
        Assert.True(Says(LocalFiles.Size(5)));
        Picker.Next = [Path.Combine(local, "pics")];
        Person.Press(panel, Strings.Files_UploadFolder);
        if (kind == ConnectionKind.Ftp) await Person.Until(() => Says(FileTexts.FilesOnly), "FTP's files only");
        else await In(folder, "pics");
        Assert.Contains(string.Format(Strings.Files_UploadingName, file), progress);

        await Select(file);
        Person.Press(panel, Strings.Files_Rename);
        await Answer(Strings.Files_Rename, renamed);
        await In(folder, renamed);
        File.WriteAllText(Path.Combine(serverHome, tag, "outside.txt"), "");
        Person.Press(panel, Strings.Files_Reload);
        await In(folder, "outside.txt");

        await Select(renamed);
        string here = Path.Combine(AppInfo.DownloadsFolder, renamed);
        Person.Press(panel, Strings.Files_DownloadHere);
        await Person.Until(() => File.Exists(here), "downloaded here");
        await Person.Until(() => File.ReadAllText(here) == "hello", "all of it");
        File.Delete(here);
        Assert.Contains(string.Format(Strings.Files_DownloadingName, renamed), progress);
        string chosen = Directory.CreateDirectory(Path.Combine(root, "chosen")).FullName;
        Picker.Next = [chosen];
        string copied = kind == ConnectionKind.Ftp ? renamed : "pics";
        await Select(copied);
        Person.Press(panel, Strings.Files_DownloadTo);
        await Person.Until(() => File.Exists(Path.Combine(chosen, kind == ConnectionKind.Ftp ? renamed : "pics/one.txt")), "downloaded to a chosen folder");

        Person.Press(panel, Strings.Files_Home);
        await In(home, tag);
        await Enter(tag);
        await In(folder, renamed);
        Person.Press(panel, Strings.Files_EnclosingFolder);
        await In(home, tag);

        await Select(tag);
        Person.Press(panel, Strings.Files_Delete);
        await Person.Dialog(Strings.Files_DeleteFolders);
        await Answer(Strings.Files_DeleteButton);
        await Person.Until(() => Item(tag) is null && !Directory.Exists(Path.Combine(serverHome, tag)), "the folder deleted");
        Picker.Next = [];
        view.Close();
        window.Close();
    }

    private static string SshHome => "/home/" + User;

    /// <summary>Without a runtime folder, each user's control sockets go in a temp folder of their own, whose mode is theirs to set.</summary>
    [Fact]
    public void EachUserHasAControlSocketFolderOfTheirOwn()
    {
        var temp = Harness.NewRoot();
        Assert.Equal(Path.Combine(temp, "solrazo-" + Environment.UserName), ControlSocket.ChooseFolder(null, temp, "/tmp/fallback", 15));
    }

    /// <summary>A tool cancelled while it is still being given its input is stopped, not left running.</summary>
    [Fact]
    public async Task AToolCancelledWhileTakingItsInputIsStopped()
    {
        var marker = Path.Combine(Harness.NewRoot(), "still running");
        using var cancel = new System.Threading.CancellationTokenSource(TimeSpan.FromMilliseconds(300));
        var command = new ToolCommand("sh", ["-c", $"sleep 2; touch '{marker}'"]) { Input = new string('x', 1 << 20) };
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new ProcessToolRunner().RunAsync(command, cancel.Token));
        await Task.Delay(3000);
        Assert.False(File.Exists(marker));
    }

    [Fact]
    public Task Sftp() => Harness.Run(() => EveryAction(ConnectionKind.Sftp, 2222, SshHome, SshHome));

    [Fact]
    public Task Scp() => Harness.Run(() => EveryAction(ConnectionKind.Scp, 2222, SshHome, SshHome));

    /// <summary>With a wrong saved password, the person is asked for the right one.</summary>
    [Fact]
    public Task FtpAfterAWrongPassword() => Harness.Run(() => EveryAction(ConnectionKind.Ftp, 2121, "/", "/var/lib/solrazo-ci/ftp/root", "wrong",
        async () =>
        {
            var dialog = await Person.Dialog(Strings.SignIn_Text);
            Person.Fill(dialog, Password, password: true);
            Person.Press(dialog, Strings.SignIn_Button);
        }));
}
