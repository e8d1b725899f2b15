namespace SolraZo.Core.Connections;

/// <summary>One thing the machine can mount, whatever its name says about what it is.</summary>
/// <param name="Path">Where the description of the connection is.</param>
/// <param name="Kind">What kind of connection it is.</param>
/// <param name="Folder">The folder inside the mount that a plain open lands in.</param>
/// <param name="Name">What a listing or a menu shows.</param>
/// <param name="Host">The machine it connects to.</param>
/// <param name="User">Who it connects as.</param>
public sealed record Connection(string Path, ConnectionKind Kind, string Folder, string Name, string Host, string User);
