namespace SolraZo.Core.Import;

/// <summary>
/// How a found connection relates to saved ones, matched by address and protocol.
/// </summary>
public enum ImportDuplicate
{
    /// <summary>No connection with this address and this protocol is saved.</summary>
    None,

    /// <summary>Already saved — in the database, or by an earlier finding chosen to be imported.</summary>
    Existing,

    /// <summary>Another finding in this same file already represents this connection.</summary>
    InFile,
}
