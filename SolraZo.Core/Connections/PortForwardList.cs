/*
 * Holds a list of port forwards as an immutable value. With, Add and RemoveAt each return a new
 * list and leave the original untouched. Equality and hashing compare the entries in order, so two
 * lists with the same entries in another order differ.
 */
namespace SolraZo.Core.Connections;

public enum PortForwardType
{
    Local,
    Remote,
    Dynamic,
}

public sealed class PortForwardList : IReadOnlyList<PortForward>, IEquatable<PortForwardList>
{
    public static readonly PortForwardList Empty = new([]);

    private readonly PortForward[] _items;

    /// <summary>
    /// ToArray takes a private copy, so later changes to the source sequence do not reach this
    /// list.
    /// </summary>
    public PortForwardList(IEnumerable<PortForward> items) => _items = items.ToArray();

    public PortForward this[int index] => _items[index];
    public int Count => _items.Length;
    public IEnumerator<PortForward> GetEnumerator() => ((IEnumerable<PortForward>)_items).GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => _items.GetEnumerator();

    public PortForwardList With(int index, PortForward forward)
    {
        // The clone keeps this instance unchanged. An index outside 0..Count-1 throws
        // IndexOutOfRangeException.
        var next = (PortForward[])_items.Clone();
        next[index] = forward;
        return new PortForwardList(next);
    }

    public PortForwardList Add(PortForward forward) => new([.. _items, forward]);

    /// <summary>
    /// An index that matches no position removes nothing and yields a list equal to this one.
    /// </summary>
    public PortForwardList RemoveAt(int index) => new(_items.Where((_, i) => i != index));

    /// <summary>
    /// Compares element by element using PortForward's own equality. Lists of different lengths are
    /// never equal.
    /// </summary>
    public bool Equals(PortForwardList? other) => other is not null && _items.AsSpan().SequenceEqual(other._items);

    public override bool Equals(object? obj) => Equals(obj as PortForwardList);

    public override int GetHashCode()
    {
        var hash = new HashCode();
        foreach (var item in _items)
            hash.Add(item);
        return hash.ToHashCode();
    }

    /// <summary>
    /// Two nulls are equal, and null never equals a list, even an empty one.
    /// </summary>
    public static bool operator ==(PortForwardList? a, PortForwardList? b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(PortForwardList? a, PortForwardList? b) => !(a == b);
}
