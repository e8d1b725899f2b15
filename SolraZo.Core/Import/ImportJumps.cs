using SolraZo.Core.Connections;

namespace SolraZo.Core.Import;

public static class ImportJumps
{
	// --- whether two things are one hop ---

	/// Trims a name and brings it to NFC, so two spellings of one name compare
	/// equal.
	internal static string Nfc(string text) => JumpHosts.Nfc(text.Trim());

	/// <summary>
	/// Both sides are trimmed and NFC-normalised, then compared case-insensitively, so "Web" and "
	/// web " name one hop.
	/// </summary>
	internal static bool Same(string a, string b) =>
		string.Equals(Nfc(a), Nfc(b), StringComparison.OrdinalIgnoreCase);

	/// The port a hop that says none gets.
	internal static int SshPort(int port) => port <= 0 ? 22 : port;

	// The user fits when it is the same or the hop names none.

	/// The name means this host, as far as a hop's own port says.
	internal static bool FitsName(string user, int port, JumpHopText hop) =>
		(hop.User.Length == 0 || string.Equals(user.Trim(), hop.User, StringComparison.Ordinal)) &&
		(hop.Port == 0 || SshPort(port) == hop.Port);

	/// The endpoint is this host.
	internal static bool FitsServer(string user, int port, JumpHopText hop) =>
		(hop.User.Length == 0 || string.Equals(user.Trim(), hop.User, StringComparison.Ordinal)) &&
		SshPort(port) == SshPort(hop.Port);

	// --- the import's own hops ---

	/// The import's entry for what a proxy chain names, or null when there is
	/// none for <paramref name="text"/> to be. An entry whose name matches wins
	/// over one whose host matches.
	public static ImportEntry? Entry(string text, IEnumerable<ImportEntry> entries)
	{
		var hop = JumpHopText.Parse(text);
		// A hop with no host can match nothing, so no entry is returned.
		if (hop.Host.Length == 0) return null;

		var ssh = entries.Where(e => e.Kind == ConnectionKind.Ssh).ToList();
		// ssh_config names first, then the names of other entries, then hosts.
		return ssh.FirstOrDefault(e => e.Format is ImportFormat.SshConfig && Same(e.Name, hop.Host) && FitsName(e.User, e.Port, hop))
		       ?? ssh.FirstOrDefault(e => e.Format is not ImportFormat.SshConfig && Same(e.Name, hop.Host) && FitsName(e.User, e.Port, hop))
		       ?? ssh.FirstOrDefault(e => Same(e.Host, hop.Host) && FitsServer(e.User, e.Port, hop));
	}

	/// Each SSH entry with a ProxyJump, paired with its chain. When the last hop
	/// of a chain of two or more resolves to another selected entry, that entry
	/// is paired with the hops before it, and its own chain is followed in turn.
	public static Dictionary<ImportEntry, IReadOnlyList<string>> Chains(IReadOnlyList<ImportEntry> entries)
	{
		var ssh = entries.Where(e => e.Kind == ConnectionKind.Ssh).ToList();
		// Last hops link only to selected entries, but unselected entries still keep their own
		// ProxyJump chains.
		var selected = ssh.Where(e => e.Selected).ToList();
		// Keyed by reference, so two distinct entries that compare equal each keep their own
		// chain.
		var result = new Dictionary<ImportEntry, IReadOnlyList<string>>(ReferenceEqualityComparer.Instance);
		foreach (var e in ssh.Where(e => e.ProxyJump.Count > 0)) result[e] = e.ProxyJump;

		// The last hop of a longer chain, when it is an entry of its own, is
		// reached through the hops before it.
		var queue = new Queue<ImportEntry>(result.Keys);
		while (queue.TryDequeue(out var entry))
		{
			var chain = result[entry];
			// Skipping targets already in the result queues each entry at most once, so the loop
			// ends even on cyclic chains, and a target's own ProxyJump is never overwritten. For
			// [a, b, c] with c a selected entry, c gets [a, b]; if b is one too, b then gets [a].
			if (chain.Count >= 2 && Entry(chain[chain.Count - 1], selected) is { } target &&
			    !ReferenceEquals(target, entry) && !target.DirectOnly && !result.ContainsKey(target))
			{
				result[target] = [.. chain.Take(chain.Count - 1)];
				queue.Enqueue(target);
			}
		}
		return result;
	}

	/// What the hop <paramref name="text"/> of a chain through
	/// <paramref name="entry"/> resolves to.
	///
	/// <param name="entries">What the hop's host may resolve to being imported too.</param>
	/// <param name="existing">What a saved connection may already be.</param>
	/// <param name="portOf">The endpoint's port on that connection.</param>
	/// <param name="sameAs">The saved connections an import entry duplicates.</param>
	public static ImportJump Resolve(ImportEntry entry, string text, IReadOnlyList<ImportEntry> entries,
		IReadOnlyList<Connection> existing, Func<Connection, int> portOf,
		Func<ImportEntry, IEnumerable<Connection>> sameAs)
	{
		var hop = JumpHopText.Parse(text);
		if (hop.Host.Length > 0)
		{
			// A selected entry being imported first; a hop that names the entry
			// itself stays as it was written.
			var ssh = entries.Where(e => e.Kind == ConnectionKind.Ssh).ToList();
			if (Entry(text, ssh.Where(e => e.Selected)) is { } match)
			{
				// Linking a hop to the entry it belongs to would make that entry jump through
				// itself.
				return ReferenceEquals(match, entry)
					? new ImportJump(text, null, null)
					: new ImportJump(match.Name, match, null);
			}

			// An unselected ssh_config entry that duplicates a saved connection
			// is reached through that connection.
			if (ssh.FirstOrDefault(e => e is { Selected: false, Format: ImportFormat.SshConfig, Duplicate: ImportDuplicate.Existing } &&
			                            Same(e.Name, hop.Host) && FitsName(e.User, e.Port, hop)) is { } kept &&
			    sameAs(kept).FirstOrDefault(c => c.Kind == ConnectionKind.Ssh) is { } same)
			{
				return new ImportJump(same.Name, null, same);
			}

			// Then a saved connection, by name and then by host. A saved host is
			// reached through the port it is saved with.
			var saved = existing.Where(c => c.Kind == ConnectionKind.Ssh).ToList();
			if (saved.FirstOrDefault(c => Same(c.Name, hop.Host) && FitsName(c.User, portOf(c), hop)) is { } named)
				return new ImportJump(named.Name, null, named);
			// By host, a hop without a port means 22: "h" matches a host saved on port 22, while a
			// name match accepts any port.
			if (saved.FirstOrDefault(c => Same(c.Host, hop.Host) && FitsServer(c.User, portOf(c), hop)) is { } onHost)
				return new ImportJump(onHost.Name, null, onHost);
		}
		return new ImportJump(text, null, null);
	}
}
