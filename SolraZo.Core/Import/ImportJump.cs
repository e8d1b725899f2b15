using SolraZo.Core.Connections;

namespace SolraZo.Core.Import;

/// <summary>
/// Where one jump host of a proxy chain leads.
/// Name is the hop as it is written out: the name of the entry or connection
/// it resolved to, or the text as it was written.
/// Entry is another import entry being imported alongside this one.
/// Connection is a connection that is there already.
/// IsLinked is false when neither was found, and the jump stays as it was
/// written.
/// </summary>
public sealed record ImportJump(string Name, ImportEntry? Entry, Connection? Connection)
{
	/// Whether the hop resolved to an import entry or a saved connection.
	public bool IsLinked => Entry is not null || Connection is not null;
}
