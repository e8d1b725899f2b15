using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SolraZo.Core.Connections;

/// <summary>
/// A connection file: a flat JSON object of the settings the editor
/// knows, with unknown keys kept so a hand added one survives.
/// Never round tripped through a serializer: that would reorder the
/// file and throw the unknown entries away.
/// </summary>
public sealed class ConnectionFile
{
	JsonObject _values;

	public ConnectionFile() => _values = [];

	public ConnectionFile(byte[] data)
	{
		try
		{
			// JSON that is not an object, such as an array or null, also opens as an empty file.
			_values = JsonNode.Parse(data, documentOptions: new JsonDocumentOptions
			{
				AllowTrailingCommas = true,
				CommentHandling = JsonCommentHandling.Skip,
			}) as JsonObject ?? [];
		}
		catch (JsonException)
		{
			// An unreadable file opens as an empty one.
			_values = [];
		}
	}

	public static ConnectionFile Load(string path) => new(File.ReadAllBytes(path));

	/// <summary>
	/// A missing or non-string value, such as a number, reads as "".
	/// </summary>
	string Text(string key) => _values[key] is JsonValue value &&
		value.TryGetValue<string>(out var text) ? text : "";

	/// <summary>
	/// Null when missing or not a boolean, so each property chooses its own default.
	/// </summary>
	bool? Flag(string key) => _values[key] is JsonValue value && value.TryGetValue<bool>(out var flag)
		? flag
		: null;

	void SetOrRemove(string key, string value)
	{
		if (value.Length == 0)
			_values.Remove(key);
		else
			_values[key] = value;
	}

	public string Host { get => Text("host"); set => _values["host"] = value; }
	public string User { get => Text("user"); set => _values["user"] = value; }

	// An omitted port means the kind's default.
	public int Port(int fallback) => _values["port"] is JsonValue value &&
		value.TryGetValue<int>(out var port) ? port : fallback;

	/// <summary>
	/// Always stored, even when it equals the kind's default.
	/// </summary>
	public void SetPort(int port) => _values["port"] = port;

	public string IdentityFile { get => Text("identityFile"); set => SetOrRemove("identityFile", value); }

	// Only the non-default choice is stored, so an untouched file stays clean.
	public bool Legacy
	{
		get => Flag("legacy") ?? false;
		set
		{
			if (value)
				_values["legacy"] = true;
			else
				_values.Remove("legacy");
		}
	}

	public string RemotePath { get => Text("path"); set => SetOrRemove("path", value); }

	public bool Tls
	{
		get => Flag("tls") ?? false;
		set
		{
			if (value)
				_values["tls"] = true;
			else
				_values.Remove("tls");
		}
	}

	// Default on.
	public bool Passive
	{
		get => Flag("passive") ?? true;
		set
		{
			if (value)
				_values.Remove("passive");
			else
				_values["passive"] = false;
		}
	}

	public string JumpHost { get => Text("jumpHost"); set => SetOrRemove("jumpHost", value); }

	public PortForwardList Forwards
	{
		// Entries this build cannot read are left out here but stay in the file.
		get => new(ReadForwards().Where(f => f.Forward is not null).Select(f => f.Forward!));
		set
		{
			// Preserve unrecognised entries (newer builds, hand edits) by
			// re-emitting them after the ones this build understands.
			var current = ReadForwards();
			var known = current.Where(f => f.Forward is not null).ToList();
			// When the readable entries already equal the new list, nothing is rewritten and order
			// and extra fields stay as they were.
			if (known.Select(f => f.Forward!).SequenceEqual(value))
				return;

			var array = new JsonArray();
			for (var i = 0; i < value.Count; i++)
			{
				var forward = value[i];
				// Extra fields are matched by position, so reordering forwards leaves them with
				// the slot, not with the forward.
				var entry = i < known.Count ? (JsonObject)known[i].Node.DeepClone() : new JsonObject();
				entry["type"] = PortForward.TypeName(forward.Type);
				entry["listenPort"] = forward.ListenPort;
				if (forward.Type == PortForwardType.Dynamic)
				{
					entry.Remove("destinationHost");
					entry.Remove("destinationPort");
				}
				else
				{
					entry["destinationHost"] = forward.DestinationHost.Trim();
					entry["destinationPort"] = forward.DestinationPort;
				}
				if (forward.BindAddress.Trim().Length == 0)
					entry.Remove("bindAddress");
				else
					entry["bindAddress"] = forward.BindAddress.Trim();
				array.Add(entry);
			}
			// Unreadable entries keep their relative order but always end up after the readable
			// ones.
			foreach (var unknown in current.Where(f => f.Forward is null))
				array.Add(unknown.Node.DeepClone());

			// With no entries at all the key is removed rather than written as [].
			if (array.Count == 0)
				_values.Remove("forwards");
			else
				_values["forwards"] = array;
		}
	}

	List<(JsonNode Node, PortForward? Forward)> ReadForwards()
	{
		var list = new List<(JsonNode Node, PortForward? Forward)>();
		if (_values["forwards"] is not JsonArray entries)
			return list;
		foreach (var node in entries)
		{
			// Null elements are skipped, so any rewrite drops them.
			if (node is null)
				continue;
			list.Add((node, node is JsonObject obj ? ReadForward(obj) : null));
		}
		return list;
	}

	static PortForward? ReadForward(JsonObject entry)
	{
		string Str(JsonObject o, string key) => o[key] is JsonValue value &&
			value.TryGetValue<string>(out var text) ? text : "";

		// Numbers may legitimately appear as strings after hand editing.
		int Num(JsonObject o, string key)
		{
			if (o[key] is JsonValue value && value.TryGetValue<int>(out var number))
				return number;
			// NumberStyles.None takes plain digits only: "8080" parses, while " 8080", "-1" or a
			// missing key give 0.
			return int.TryParse(Str(o, key), NumberStyles.None, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;
		}

		var type = PortForward.ParseType(Str(entry, "type"));
		// An unknown type makes the entry unreadable, so it is carried over as is.
		if (type is not { } parsedType)
			return null;
		return new PortForward(
			parsedType,
			Num(entry, "listenPort"),
			parsedType == PortForwardType.Dynamic ? "" : Str(entry, "destinationHost"),
			parsedType == PortForwardType.Dynamic ? 0 : Num(entry, "destinationPort"),
			Str(entry, "bindAddress"));
	}

	public byte[] ToBytes() => new UTF8Encoding(false).GetBytes(AppleJson.Write(_values));

	public void Write(string path) => AtomicFile.Write(path, ToBytes());

	/// <summary>
	/// The key the stored password is kept under: user@host, trimmed and
	/// lower case.
	/// </summary>
	public static string PasswordKey(string user, string host) =>
		(user.Trim(' ', '\t') + "@" + host.Trim(' ', '\t')).ToLowerInvariant();

	/// <summary>
	/// Paths stored in a connection are preferably relative to the home
	/// directory: the same file opens on every machine then.
	/// </summary>
	public static string AbbreviateHome(string path, string home)
	{
		// With home "/Users/a/", "/Users/a/keys" becomes "~/keys" but "/Users/ab" stays, as the
		// match must end at a slash. An empty or "/" home leaves paths alone.
		home = home.TrimEnd('/');
		if (home.Length == 0)
			return path;
		if (path == home)
			return "~";
		return path.StartsWith(home + "/", StringComparison.Ordinal)
			? "~" + path[home.Length..]
			: path;
	}

	/// <summary>
	/// Only "~" and "~/..." expand: "~/keys" with home "/Users/a/" gives "/Users/a/keys", while
	/// "~x/keys" stays as is.
	/// </summary>
	public static string ExpandHome(string path, string home)
	{
		if (path == "~")
			return home;
		return path.StartsWith("~/", StringComparison.Ordinal)
			? home.TrimEnd('/') + path[1..]
			: path;
	}
}
