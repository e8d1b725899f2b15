using System.Text.Json;
using System.Text.Json.Nodes;

namespace BelsaRel.SettingsSync;

/// <summary>
/// One setting the engine keeps in step: its key in the sync file, the name of the property that
/// announces its changes, and how its value is read and written as JSON.
/// </summary>
public sealed class SyncSetting
{
    private readonly Func<JsonNode?> _get;
    private readonly Func<JsonNode?, bool> _set;

    private SyncSetting(string key, string property, SyncScope scope, Func<JsonNode?> get, Func<JsonNode?, bool> set)
    {
        Key = key;
        Property = property;
        Scope = scope;
        _get = get;
        _set = set;
    }

    public string Key { get; }

    /// <summary>The property whose PropertyChanged marks a change on this computer.</summary>
    public string Property { get; }

    /// <summary>Shared settings are the same on every computer; System ones are kept per computer.</summary>
    public SyncScope Scope { get; }

    /// <summary>
    /// A text setting. A null value is written as <paramref name="default"/>, and the default read
    /// back is handed to <paramref name="set"/> as null. Throwing from set rejects the value.
    /// </summary>
    public static SyncSetting String(string key, string property, Func<string?> get, Action<string?> set,
        string? @default = null, SyncScope scope = SyncScope.Shared) =>
        new(key, property, scope, () => JsonValue.Create(get() ?? @default), node =>
        {
            if (node is not null && node.GetValueKind() != JsonValueKind.String) return false;
            var value = node?.GetValue<string>();
            set(value == @default ? null : value);
            return true;
        });

    /// <summary>An on/off setting. Throwing from set rejects the value.</summary>
    public static SyncSetting Bool(string key, string property, Func<bool> get, Action<bool> set,
        SyncScope scope = SyncScope.Shared) =>
        new(key, property, scope, () => JsonValue.Create(get()), node =>
        {
            if (node?.GetValueKind() is not (JsonValueKind.True or JsonValueKind.False)) return false;
            set(node.GetValue<bool>());
            return true;
        });

    /// <summary>A setting given as JSON; set returns false to reject the value.</summary>
    public static SyncSetting Json(string key, string property, Func<JsonNode?> get, Func<JsonNode?, bool> set) =>
        new(key, property, SyncScope.Shared, get, set);

    internal JsonNode? Read() => _get();

    /// <summary>Applies a value from the sync file; false when the setting refused it.</summary>
    internal bool Write(JsonNode? value)
    {
        try { return _set(value?.DeepClone()); }
        // A setter throws to refuse a value, so the value on this computer stays.
        catch (Exception) { return false; }
    }
}

/// <summary>Where sync stands, and when the folder was last found in step.</summary>
public sealed record SyncStatus(SyncStatusKind Kind, DateTimeOffset? LastSynced);
