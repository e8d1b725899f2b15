/*
 * Runs two SettingsSyncEngine instances, each with its own settings folder and machine name,
 * against one shared folder in a temporary root. Computer holds the values its engine reads and
 * writes through getters and setters and counts Applied events. Its dispatch runs work inline, so
 * every sync finishes inside the call. Tests steer the engines with Answer, SyncNow and TurnOff,
 * then inspect values, status and the shared remote-settings.json directly. A new Computer on the
 * same folder acts as a restart.
 */
using System.Text.Json.Nodes;
using BelsaRel.SettingsSync;

namespace SolraZo.Core.Tests.SettingsSync;

/// <summary>Two computers, each with its own settings folder, syncing through one shared folder.</summary>
public sealed class SettingsSyncEngineTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own root, so the shared folder and both computers' folders start
    /// empty and are all deleted together in Dispose.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("settingssync-").FullName;
    private string Shared => Path.Combine(_root, "cloud");

    /// <summary>One computer's settings: a shared appearance and text size, and a per-computer language.</summary>
    private sealed class Computer : IDisposable
    {
        public string Appearance = "system";
        public string? Language;
        public double TextSize = 13;
        public int Applied;
        public readonly SettingsSyncEngine Engine;

        public Computer(string settingsFolder, string machine)
        {
            Engine = new SettingsSyncEngine("remote", "1.0", settingsFolder,
            [
                SyncSetting.String("appearance", "Appearance", () => Appearance, v =>
                {
                    // Throwing is how this setter refuses a value; the refused-value test expects
                    // this computer's value to win in that case.
                    if (v is not ("system" or "light" or "dark")) throw new ArgumentException(null, nameof(v));
                    Appearance = v;
                }),
                SyncSetting.Json("terminal.text_size", "TextSize", () => JsonValue.Create(TextSize),
                    node => node is JsonValue v && v.TryGetValue(out double size) && size is >= 9 and <= 24 && (TextSize = size) > 0),
                SyncSetting.String("general.language", "Language", () => Language, v => Language = v, "system", SyncScope.System),
            ], dispatch: a => a(), staleCutoff: null) { Machine = machine };
            Engine.Applied += () => Applied++;
        }

        public void Dispose() => Engine.Dispose();
    }

    private Computer NewComputer(string name) => new(Path.Combine(_root, name), name);

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public void SecondComputerTakesTheFoldersSettingsAndChangesFlowBothWays()
    {
        Directory.CreateDirectory(Shared);
        using var a = NewComputer("a");
        a.Appearance = "dark"; a.Language = "de"; a.TextSize = 16;
        // The folder is still empty, so choosing its settings keeps a's values and writes them
        // there for b to find.
        Assert.False(a.Engine.FolderHasFile(Shared));
        a.Engine.Answer(Shared, FolderAnswer.UseFolderSettings);
        Assert.True(a.Engine.Enabled);
        Assert.Equal(SyncStatusKind.Synced, a.Engine.Status.Kind);

        using var b = NewComputer("b");
        Assert.True(b.Engine.FolderHasFile(Shared));
        b.Engine.Answer(Shared, FolderAnswer.UseFolderSettings);
        Assert.Equal(("dark", 16.0), (b.Appearance, b.TextSize));
        // The language is kept per computer, so a's does not reach b.
        Assert.Null(b.Language);
        // Taking the folder's values raises exactly one Applied event.
        Assert.Equal(1, b.Applied);

        b.Appearance = "light";
        // b writes its change first and a then reads it, while a's own language stays untouched.
        b.Engine.SyncNow();
        a.Engine.SyncNow();
        Assert.Equal("light", a.Appearance);
        Assert.Equal("de", a.Language);

        // After a restart the engine is still on, with the same folder, and already in step.
        a.Dispose();
        // Disposing a and creating a Computer on the same folders acts as the restart; the
        // engine's choice is read back from disk.
        using var again = NewComputer("a");
        (again.Appearance, again.Language, again.TextSize) = ("light", "de", 16);
        Assert.True(again.Engine.Enabled);
        Assert.Equal(Shared, again.Engine.Folder);
        again.Engine.SyncNow();
        // The values already match the shared file, so no Applied event is raised.
        Assert.Equal(0, again.Applied);
    }

    [Fact]
    public void ThisComputersSettingsReplaceTheFolders()
    {
        Directory.CreateDirectory(Shared);
        using var a = NewComputer("a");
        a.Appearance = "dark";
        a.Engine.Answer(Shared, FolderAnswer.UseFolderSettings);

        using var b = NewComputer("b");
        // Neither leaves sync off and changes nothing on either side.
        b.Engine.Answer(Shared, FolderAnswer.Neither);
        Assert.False(b.Engine.Enabled);
        // b's defaults overwrite the folder, and a takes them on its next sync.
        b.Engine.Answer(Shared, FolderAnswer.UseThisComputersSettings);
        Assert.Equal("system", b.Appearance);
        a.Engine.SyncNow();
        Assert.Equal("system", a.Appearance);

        // Turned off, b's changes stay on b.
        b.Engine.TurnOff();
        // After TurnOff the status is Off, and b's later sync writes nothing to the folder.
        Assert.Equal(SyncStatusKind.Off, b.Engine.Status.Kind);
        b.Appearance = "light";
        b.Engine.SyncNow();
        a.Engine.SyncNow();
        Assert.Equal("system", a.Appearance);
    }

    [Fact]
    public void RefusedValueIsReplacedByThisComputers()
    {
        Directory.CreateDirectory(Shared);
        using var a = NewComputer("a");
        a.Engine.Answer(Shared, FolderAnswer.UseFolderSettings);
        var file = Path.Combine(Shared, "remote-settings.json");
        var changed = JsonNode.Parse(File.ReadAllText(file))!;
        // Both values fail their setters: purple is not an accepted appearance and 30 is above the
        // 9–24 range.
        changed["settings"]!["appearance"] = "purple";
        changed["settings"]!["terminal.text_size"] = 30;
        File.WriteAllText(file, changed.ToJsonString());

        a.Engine.SyncNow();
        // Neither refused value is applied, so a keeps its own.
        Assert.Equal(("system", 13.0), (a.Appearance, a.TextSize));
        // The next sync writes a's values back over the refused ones in the shared file.
        a.Engine.SyncNow();
        var settings = JsonNode.Parse(File.ReadAllText(file))!["settings"]!;
        Assert.Equal("system", (string?)settings["appearance"]);
        Assert.Equal(13, (double)settings["terminal.text_size"]!);
    }

    [Fact]
    public void UnreadableFileIsLeftAloneUntilThisComputersSettingsAreChosen()
    {
        using var a = NewComputer("a");
        a.Engine.Answer(Shared, FolderAnswer.UseFolderSettings);
        // The shared folder does not exist yet, so the engine waits instead of failing.
        Assert.Equal(SyncStatusKind.Waiting, a.Engine.Status.Kind);

        Directory.CreateDirectory(Shared);
        var file = Path.Combine(Shared, "remote-settings.json");
        // A file with a format the engine does not accept and no settings reads as Invalid and is
        // left exactly as it was.
        File.WriteAllText(file, "{\"app\":\"remote\",\"format\":2}");
        a.Engine.SyncNow();
        Assert.Equal(SyncStatusKind.Invalid, a.Engine.Status.Kind);
        Assert.Equal("{\"app\":\"remote\",\"format\":2}", File.ReadAllText(file));

        // Choosing this computer's settings replaces the file with a freshly written one at format
        // 1.
        a.Engine.Answer(Shared, FolderAnswer.UseThisComputersSettings);
        Assert.Equal(SyncStatusKind.Synced, a.Engine.Status.Kind);
        Assert.Equal(1, (int)JsonNode.Parse(File.ReadAllText(file))!["format"]!);
    }
}
